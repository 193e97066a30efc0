/*
 * Keeps an image panel's column width per subview in the current user's registry as a fraction of
 * the available width, along with the width that fraction was last measured against. When the
 * stored width differs from the current one, the saved fraction is scaled to the new width;
 * otherwise the panel's present size is saved, so the user's resizing persists. A column still at
 * a star size of 1 or less is only restored, never saved.
 */
using System;
using System.Windows.Controls;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    public class WorkspaceViewStateManagerService : IWorkspaceViewStateManagerService
    {
        public const string UNKNOWNVIEW_REGKEY = "UVIPS";
        public const string SUGGESTEDVIEW_REGKEY = "SVIPS";
        public const string PEOPLEFACEVIEW_REGKEY = "PFVIPS";
        public const string PEOPLEIMAGEVIEW_REGKEY = "PIVIPS";
        /// <summary>
        /// SW holds the last available width seen, which is the reference for detecting a resize.
        /// </summary>
        public const string SCREENWIDTH_REGKEY = "SW";
        
        private readonly IPlatformRegistryService _platformRegistryService;
        
        public WorkspaceViewStateManagerService(IPlatformRegistryService platformRegistryService)
        {
            _platformRegistryService = platformRegistryService;
        }

        public void SetImagePanelSize(ColumnDefinition imagePanel, string subview, double actualWidth)
        {
            if (imagePanel.Width.IsStar is false || imagePanel.Width.Value > 1)
            {
                // check if the screenwidth value exists in the register and compare against current
                if (_platformRegistryService.KeyExists(RegistryLocation.CurrentUser, SCREENWIDTH_REGKEY))
                {
                    if (Convert.ToDouble(_platformRegistryService.ReadString(RegistryLocation.CurrentUser, SCREENWIDTH_REGKEY)) != actualWidth) // screen width has changed
                    {
                        // try to set the width
                        if (_platformRegistryService.KeyExists(RegistryLocation.CurrentUser, subview))
                        {
                            var width = Convert.ToDouble(_platformRegistryService.ReadString(RegistryLocation.CurrentUser, subview));
                            // For example, a saved fraction of 0.25 with a new width of 1600 gives
                            // a fixed 400-pixel column.
                            imagePanel.Width = new System.Windows.GridLength((width * actualWidth));
                        }
                        else // write it with the new value
                        {
                            // A subview with no saved fraction yet records its present share; for
                            // example, 300 over 1200 stores 0.25.
                            var imagePanelWidthValue = imagePanel.Width.Value / actualWidth;
                            _platformRegistryService.WriteString(RegistryLocation.CurrentUser, subview, imagePanelWidthValue.ToString());
                        }
                        // now update the screen width
                        _platformRegistryService.WriteString(RegistryLocation.CurrentUser, SCREENWIDTH_REGKEY, actualWidth.ToString()); 
                    }
                    else // set the value based on the current width
                    {
                        var imagePanelWidthValue = imagePanel.Width.Value / actualWidth;
                        _platformRegistryService.WriteString(RegistryLocation.CurrentUser, subview, imagePanelWidthValue.ToString());
                    }
                }
                else
                {
                    // On first use no reference width exists yet, so both the fraction and the
                    // width are recorded.
                    var imagePanelWidthValue = imagePanel.Width.Value / actualWidth;
                    _platformRegistryService.WriteString(RegistryLocation.CurrentUser, subview, imagePanelWidthValue.ToString());
                    
                    // we need to write the screen width to the reg
                    _platformRegistryService.WriteString(RegistryLocation.CurrentUser, SCREENWIDTH_REGKEY, actualWidth.ToString());
                }               
            }
            else
            {
                // The default proportional layout is overridden only when a fraction was saved
                // earlier.
                if (_platformRegistryService.KeyExists(RegistryLocation.CurrentUser, subview))
                {
                    var width = Convert.ToDouble(_platformRegistryService.ReadString(RegistryLocation.CurrentUser, subview));
                    imagePanel.Width = new System.Windows.GridLength((width * actualWidth));
                }
            }
        }
    }
}
