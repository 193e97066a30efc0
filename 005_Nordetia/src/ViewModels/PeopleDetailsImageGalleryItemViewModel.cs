/*
 * Wraps one image file of a person's gallery as a selectable gallery item, holding its path and a
 * square thumbnail size read from the settings service. The range, replace, toggle and focus
 * actions from the base item are forwarded to the parent gallery view model, which holds the
 * selection state shared across items.
 */
using Nordetia.Core.Services.Entities;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Commands;
using MvvmCross;
using MvvmCross.ViewModels;
using Nordetia.Repository.Models;
using System.IO;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsImageGalleryItemViewModel : CommonGalleryItemViewModel
    {
        public ImageFile ImageFile { get; private set; }

        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            private set
            {
                // IsFilePathAccessible and FileName are derived from the path, so their change
                // notices are raised here along with the path's own.
                SetProperty(ref filePath, value);
                RaisePropertyChanged(nameof(IsFilePathAccessible));
                RaisePropertyChanged(nameof(FileName));
            }
        }

        public bool IsFilePathAccessible
        {
            get
            {
                // Checks the disk on every read, so the result can change while FilePath stays the
                // same, and bindings are only notified when the path is set.
                return (!(string.IsNullOrEmpty(filePath)) && File.Exists(filePath));
            }
        }

        public string FileName
        {
            get
            {
                return string.IsNullOrEmpty(FilePath) ? "" : Path.GetFileName(FilePath);
            }
        }

        private int thumbnailSizeW;
        public int ThumbnailSizeW
        {
            get { return thumbnailSizeW; }
            private set
            {
                thumbnailSizeW = value;
            }
        }

        private int thumbnailSizeH;
        public int ThumbnailSizeH
        {
            get { return thumbnailSizeH; }
            private set
            {
                thumbnailSizeH = value;
            }
        }

        private PeopleDetailsImageGalleryViewModel _parent;

        public PeopleDetailsImageGalleryItemViewModel(ImageFile imageFile, string filePath,
            PeopleDetailsImageGalleryViewModel parent)
        {
            _parent = parent;

            ImageFile = imageFile;
            FilePath = filePath;
            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            // Only the width setting is read and it is used for both dimensions, so thumbnails are
            // always square.
            int thumbnailWidth = settingsService.GetSettings().FaceThumbnailWidthSetting;
            ThumbnailSizeW = thumbnailWidth;
            ThumbnailSizeH = thumbnailWidth;
        }

        /// <summary>
        /// Passes this item to the parent, which owns selection across all gallery items; the other
        /// selection and focus overrides below follow the same pattern.
        /// </summary>
        protected override void RangeSelect()
        {
            _parent.SelectBetweenAnchor(this);
        }

        protected override void ReplaceSelections()
        {
            _parent.ReplaceSelections(this);
        }

        protected override void ToggleSelection()
        {
            _parent.ToggleSelection(this);
        }

        internal override void Focus()
        {
            _parent.FocusedImage(this);
        }
    }
}
