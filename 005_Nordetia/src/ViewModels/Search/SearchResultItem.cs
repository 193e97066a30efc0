using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.IO;
using System.Linq;
using Nordetia.Core;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Extensions;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Search
{
    /// <summary>
    /// One image search result (of which there may be multiple per NordetiaImage)
    /// </summary>
    public class SearchResultItem : MvxNotifyPropertyChanged
    {
        //
        // Private member variables.
        //

        private readonly ImageFile imageFile;
        private readonly SearchViewModel parent;

        private string? people;
        private string? keywords;
        private string? filePath;
        private long fileSizeBytes;

        //
        // Public properties
        //

        /// <summary>
        /// ImageFile associated wirh the search result.
        /// </summary>
        public ImageFile ImageFile => imageFile;

        /// <summary>
        /// Id of the imageFile associated witht eh search result.
        /// </summary>
        public long ImageFileId => imageFile.Id;

        /// <summary>
        /// Computed path of the image file (cached after the first access).
        /// </summary>
        public string FilePath
        {
            get
            {
                // Cached only once computed; library path and relative file path are joined, then
                // normalized.
                if (filePath == null)
                {
                    filePath = IOUtilities.NormalizePath(Path.Combine(imageFile.Library.Path, imageFile.Path));
                }
                return filePath;
            }
        }

        /// <summary>
        /// Name of the image file (not cached because the file could be renamed).
        /// </summary>
        public string FileName => imageFile.Name;

        /// <summary>
        /// Type of the image file (not cached because Type could conceivably be updated)
        /// </summary>
        public string FileType => imageFile.NordetiaImage.Type.ToString();

        /// <summary>
        /// Size of the image file (in bytes)
        /// </summary>
        public long FileSizeBytes
        {
            get
            {
                // Zero means not yet read, so a missing or unreadable file is retried on every
                // access instead of being cached.
                if (fileSizeBytes <= 0)
                {
                    try
                    {
                        // Any exception (missing file, access denied, bad path) is swallowed and
                        // the size stays 0.
                        fileSizeBytes = new FileInfo(FilePath).Length;
                    }
                    catch { }
                }
                return fileSizeBytes;
            }
        }

        /// <summary>
        /// Readable file size (computed from FilePath)
        /// </summary>
        public string FileSizeReadable => IOUtilities.GetFileSizeBytesReadable(FilePath);

        /// <summary>
        /// People recorded for the NordetiaImage for this file.
        /// </summary>
        public string People
        {
            get
            {
                // An empty result is not cached, so an image with no identified people queries the
                // parent again on every access.
                if (string.IsNullOrEmpty(people))
                {
                    // Only people whose status is Identified are listed, joined as "Ann, Bob".
                    people = string.Join(", ", parent.LoadPeople(imageFile.NordetiaImageId).Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified).Select(p => p.Name).ToList());
                }
                return people;
            }
        }

        /// <summary>
        /// Keywords recorded for the NordetiaImage for this file.
        /// </summary>
        public string Keywords
        {
            get
            {
                // As with People, an image with no keywords queries the parent again on each
                // access.
                if (string.IsNullOrEmpty(keywords))
                {
                    keywords = string.Join(", ", parent.GetKeywordsForImage(imageFile.NordetiaImageId).Select(kw => kw.Text).ToList());
                }
                return keywords;
            }
        }

        /// <summary>
        /// A default DateTime counts as no date, so the view shows nothing instead of 01/01/0001.
        /// </summary>
        public DateTime? DateCreated => imageFile.NordetiaImage.ImageDate != null && imageFile.NordetiaImage.ImageDate != default(DateTime) ? imageFile.NordetiaImage.ImageDate : null;

        public DateTime? LastScannedDate => imageFile.LastScannedDate;

        //
        // Left-mouse-down (double-click) on FilePath link shows file explorer with the associated file
        //

        private MvxCommand? _FilePathLeftClickCommand;
        /// <summary>
        /// Created on first access and reused, so bindings always see the same command instance.
        /// </summary>
        public MvxCommand FilePathLeftClickCommand =>
            _FilePathLeftClickCommand ?? (_FilePathLeftClickCommand = new MvxCommand(() => ShowFileExplorerForSearchResultFile()));

        private void ShowFileExplorerForSearchResultFile()
        {
            // The platform service is resolved from the IoC container on each click, not held by
            // the item.
            var platformSvc = Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformSvc.LaunchFileExplorerWithFile(FilePath);
        }

        //
        // Open NordetiaViewer action
        //

        private MvxCommand? _OpenNordetiaViewerCommand;
        public MvxCommand OpenNordetiaViewerCommand =>
            _OpenNordetiaViewerCommand ?? (_OpenNordetiaViewerCommand = new MvxCommand(async () => await parent.OpenInNordetiaPhotoViewer(ImageFileId)));

        //
        // Command used to RotateLeft or RotateRight the relevant file
        //

        private MvxCommand? _RotateLeftCommand;
        public MvxCommand RotateLeftCommand =>
            _RotateLeftCommand ?? (_RotateLeftCommand = new MvxCommand(async () => await parent.RotateImage(RotationDirection.CCW90, this)));

        private MvxCommand? _RotateRightCommand;
        public MvxCommand RotateRightCommand =>
            _RotateRightCommand ?? (_RotateRightCommand = new MvxCommand(async () => await parent.RotateImage(RotationDirection.CW90, this)));

        //
        // Method to force a full update
        //
        public void ImageContentChanged()
        {
            // Raises a change for "ImageContent" so bindings on that name refresh after the file
            // content changes; cached fields are left as they are.
            RaisePropertyChanged("ImageContent");
        }

        //
        // Constructor.
        //

        public SearchResultItem(SearchViewModel parent, ImageFile imageFile)
        {
            // null and 0 are the "not yet computed" markers the lazy getters test for.
            this.people = null;
            this.keywords = null;
            this.filePath = null;
            this.fileSizeBytes = 0;

            this.parent = parent;
            this.imageFile = imageFile;
        }
    }
}
