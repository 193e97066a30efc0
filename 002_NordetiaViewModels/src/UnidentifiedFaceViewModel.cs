/*
 * Shows one unidentified face as a tile item and hands every user action on it to an
 * IUnidentifiedFaceParent, passing itself so the parent knows which tile it came from. The
 * constructor reads the tracked face, the license limits and the thumbnail-width setting once, and
 * derives the tile's layout sizes from them. Three flags record a pending action (assignment,
 * deletion, save for later), and IsMarkedWithIntendedAction combines them. The parent applies
 * these marks in CommitIntendedActions and resets them through ClearIntendedAction.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public class UnidentifiedFaceViewModel : CommonFaceItemViewModel
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved from the MvvmCross IoC container in the constructor and read only there, to
        /// decide CanAssignName.
        /// </summary>
        private readonly ILicenseManagerService? licenseManagerService;

        /// <summary>
        /// Owner of this item. It receives every action override below together with this instance.
        /// </summary>
        private IUnidentifiedFaceParent parent;

        // Thumbnail dimensions
        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }
        public int FaceThumbnailPanelSizeH { get; set; }
        public int ButtonHeight { get; set; }
        public int SourceDotSize { get; set; }

        private bool isSavedForLaterItem;
        public bool IsSavedForLaterItem
        {
            get => isSavedForLaterItem;
            set => SetProperty(ref isSavedForLaterItem, value);
        }

        public double? faceQuality;
        public double? FaceQuality
        {
            get => faceQuality;
            private set => SetProperty(ref faceQuality, value);
        }

        private bool isProcessingAction;
        public bool IsProcessingAction
        {
            get => isProcessingAction;
            set => SetProperty(ref isProcessingAction, value);
        }

        /// <summary>
        /// Each mark setter also raises IsMarkedWithIntendedAction, because that property is
        /// computed from the fields and has no setter of its own to notify bindings.
        /// </summary>
        private bool isMarkedForDeletion;
        public bool IsMarkedForDeletion
        {
            get => isMarkedForDeletion;
            set
            {
                SetProperty(ref isMarkedForDeletion, value);
                RaisePropertyChanged(nameof(IsMarkedWithIntendedAction));
            }
        }

        private bool isMarkedForSavingForLater;
        public bool IsMarkedForSavingForLater
        {
            get => isMarkedForSavingForLater;
            set
            {
                SetProperty(ref isMarkedForSavingForLater, value);
                RaisePropertyChanged(nameof(IsMarkedWithIntendedAction));
            }
        }

        private bool isMarkedForAssignment;
        public bool IsMarkedForAssignment
        {
            get => isMarkedForAssignment;
            set
            {
                SetProperty(ref isMarkedForAssignment, value);
                RaisePropertyChanged(nameof(IsMarkedWithIntendedAction));
            }
        }

        /// <summary>
        /// True when at least one pending action is marked. It reads the backing fields directly,
        /// so it is correct as soon as any mark setter has run.
        /// </summary>
        public bool IsMarkedWithIntendedAction => isMarkedForAssignment || isMarkedForDeletion || isMarkedForSavingForLater;

        private string? name;
        public string? Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        /// <summary>
        /// Resolved during field initialization, which runs before the constructor body, so the
        /// constructor can read the thumbnail settings from it.
        /// </summary>
        private ISettingsService settingsService { get; } = Mvx.IoCProvider!.Resolve<ISettingsService>()!;

        private bool canAssignName = true;
        public bool CanAssignName
        {
            get => canAssignName;
            set => SetProperty(ref canAssignName, value);
        }

        public TrackedFace Face { get; private set; }

        /// <summary>
        /// Face quality is rounded to two decimals, so 0.8765 becomes 0.88.
        /// </summary>
        public UnidentifiedFaceViewModel(IUnidentifiedFaceParent parent, TrackedFace face, Thumbnail thumbnail) : base(thumbnail)
        {
            this.Face = face;
            this.parent = parent;
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);

            licenseManagerService = Mvx.IoCProvider!.Resolve<ILicenseManagerService>()!;
            // Naming is turned off only when the count is strictly greater than the maximum. A
            // library exactly at the limit can still assign names.
            if (licenseManagerService.HasPeopleCountConstraint()
                && licenseManagerService.AmountOfIdPeople() > licenseManagerService.MaxIdPeopleAllowed)
            {
                logger.Warn($"Tag names are disabled due to max allowed limit reached with {licenseManagerService.AmountOfIdPeople()} people");
                CanAssignName = false;
            }

            FaceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is 1.5 times the width using integer division, so a width of 75 gives 75 + 37
            // = 112 and a panel height of 142.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);
            FaceThumbnailPanelSizeH = FaceThumbnailSizeH + 30;
            IsSavedForLaterItem = false;
            // Dot and button sizes are set only for widths under 100. Width 75 gives dot 12 and
            // button (int)(75 * .24) = 18. Another small width such as 50 gives dot 10 and button
            // (int)(50 * .32) = 16. At 100 or more this constructor leaves both at 0.
            if(FaceThumbnailSizeW < 100)
            {
                if(FaceThumbnailSizeW == 75)
                {
                    SourceDotSize = 12;
                    ButtonHeight = (int)(FaceThumbnailSizeW * .24);
                }
                else
                {
                    SourceDotSize = 10;
                    ButtonHeight = (int)(FaceThumbnailSizeW * .32);
                }
            }
        }

        /// <summary>
        /// Update the face and thumbnail images.
        /// This is used for when the user regenerates thumbnails.
        /// </summary>
        public void UpdateFaceAndThumbnail(TrackedFace face, Thumbnail thumbnail)
        {
            // A null face leaves the item untouched, including the thumbnail passed with it.
            if (face is null) return;

            Face = face;
            Thumbnail = thumbnail;
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);
        }

        /// <summary>
        /// Deletion is handed to the parent synchronously, so an already completed task is
        /// returned.
        /// </summary>
        protected override Task DeleteFacesAction()
        {
            parent.DeleteFaces(this);
            return Task.CompletedTask;
        }

        protected override async Task RegenerateFaceThumbnailsAction()
        {
            await parent.RegenerateFaceThumbnails(this);
        }

        protected override void SaveForLaterAction()
        {
            parent.SaveFacesForLater(this);
        }

        protected override void OpenInPhotoViewerAction()
        {
            parent.OpenSelectedInPhotoViewer(this);
        }

        protected override void ReplaceSelections()
        {
            parent.ReplaceSelections(this);
        }

        protected override void ToggleSelection()
        {
            parent.ToggleSelection(this);
        }

        protected override void RangeSelect()
        {
            parent.ShiftRangeSelect(this);
        }

        protected override void Reassign()
        {
            parent.ReassignSelectedFaces(this);
        }

        protected override async Task Commit()
        {
            await parent.CommitIntendedActions();
        }

        /// <summary>
        /// Each flag is reset only if it is set, so only real changes go through the setters and
        /// their IsMarkedWithIntendedAction notification.
        /// </summary>
        internal void ClearIntendedAction()
        {
            if(IsMarkedForAssignment)
            {
                IsMarkedForAssignment = false;
                // An assignment mark also carries a pending name, and clearing it drops that name
                // so the next assignment starts from an empty value.
                Name = string.Empty;
            }

            if (IsMarkedForDeletion)
                IsMarkedForDeletion = false;

            if (IsMarkedForSavingForLater)
                IsMarkedForSavingForLater = false;
        }
    }
}
