/*
 * View model for a photo details pane that shows either one selected image (dimensions, date,
 * title, description, keywords, file paths, faces and a displayable file) or a list of item view
 * models when several images are selected. UpdateDisplayedImages is the main entry point: it
 * assigns Image, and that setter releases the previous face subscription, raises notifications for
 * the computed properties and rebuilds ImageFaces. Faces come from a filtered EntityCollectionView
 * over NordetiaDataProvider.Faces. Its CollectionChanged event rebuilds ImageFaces, and CleanUp
 * must release the view before it is replaced or when the view disappears. Entity-change events
 * and the metadata callbacks re-raise notifications so bindings re-read the computed text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Imaging;
using Nordetia.Core.Messages;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Utility;
using Nordetia.Core.Windows.Api.MicrosoftWindowsDesktop.Properties;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoDetails;

namespace Nordetia.ViewModels
{
    public class PhotoDetailsPaneBaseViewModel : NordetiaViewModel<PhotoDetailsPaneParams>
    {
        protected readonly IMvxViewModelLoader mvxViewModelLoader;
        protected readonly ILibraryService libraryService;
        protected readonly IKeywordService keywordService;
        protected readonly IApplicationManagerService applicationManagerService;
        protected readonly IImageFileUtilities imageFileUtilities;

        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private NordetiaImage _image;
        private double _imageSizeScalar;
        private string _displayImageFilePath;
        private bool _isImageRequiredAndNotAccessible;

        /// <summary>
        /// Readable only inside this class. It must be assigned before ImageLeftClickCommand
        /// executes, because the command calls it without a null check.
        /// </summary>
        public IPhotoDetailsPaneParent parent { private get; set; }

        public MvxObservableCollection<PhotoDetailsPaneItemViewModel> PhotoDetailItems { get; } = new MvxObservableCollection<PhotoDetailsPaneItemViewModel>();

        public MvxObservableCollection<PhotoDetailsPaneFilePathItem> FilePaths { get; } = new MvxObservableCollection<PhotoDetailsPaneFilePathItem>();

        public string CreatedDate => Image?.ImageDate.FormatWithTimeCondition(Core.Properties.Resources.Message_Created_XX_XX_XX, Resources.Message_Created_XX_XX_XX) ?? string.Empty;

        /// <summary>
        /// The three flags are computed and only notify when raised explicitly. With three images
        /// selected, Image is null and there are 3 items, so MoreThanOne is true and the other two
        /// are false.
        /// </summary>
        public bool MoreThanOneImageSelected => PhotoDetailItems.Count > 1;
        public bool ExactlyOneImageSelected => PhotoDetailItems.Count < 2 && Image != null;
        public bool NoImageSelected => PhotoDetailItems.Count < 1 && Image == null;

        /// <summary>
        /// The selected image.
        /// </summary>
        public NordetiaImage Image
        {
            get => _image;
            set
            {
                // Runs before the new value is stored, even when the same image is assigned again,
                // so events from the previous image's face view can no longer rebuild ImageFaces.
                CleanUp();

                SetProperty(ref _image, value);
                // These computed properties read _image but raise nothing themselves, so each one
                // is announced here.
                RaisePropertyChanged(() => ImageDimensions);
                RaisePropertyChanged(() => CreatedDate);
                RaisePropertyChanged(() => ImageRotation);
                RaisePropertyChanged(() => ImageTitle);
                RaisePropertyChanged(() => ImageDescription);
                RaisePropertyChanged(() => ImageKeywords);

                Repopulate();
            }
        }

        /// <summary>
        /// Casts the stored orientation number to the ExifOrientation type to get its rotation, and
        /// returns 0 when no image is set.
        /// </summary>
        public double ImageRotation => _image != null ? ((ExifOrientation)_image.ExifOrientation).RotationDegrees : 0;
        public string ImageTitle => _image?.Title ?? string.Empty;
        public string ImageDescription => _image?.Description ?? string.Empty;

        /// <summary>
        /// Use this to scale the face rectangle to the image's displayed size
        /// </summary>
        public double ImageSizeScalar
        {
            get => _imageSizeScalar;
            set
            {
                // Skips the loop when the value is unchanged. Face items built later take the
                // current scalar from Repopulate_ImageFaces.
                if (_imageSizeScalar != value)
                {
                    SetProperty(ref _imageSizeScalar, value);
                    foreach (var faceItem in ImageFaces)
                        faceItem.Scalar = _imageSizeScalar;
                }
            }
        }

        /// <summary>
        /// The null check on NordetiaImageKeywords only gates the result. The text itself comes
        /// from scanning the global ImageKeywords dictionary for entries with this image's id, in
        /// enumeration order, so keywords "beach" and "sunset" give "beach, sunset".
        /// </summary>
        public string ImageKeywords => _image?.NordetiaImageKeywords != null ? string.Join(", ", NordetiaDataProvider.ImageKeywords.Where(kvp => kvp.Value.NordetiaImageId == _image.Id).Select(kvp => kvp.Value.KeywordText).ToArray()) : string.Empty;

        public string ImageDimensions
        {
            get
            {
                if (Image == null) return string.Empty;
                // EXIF orientations 5 to 8 turn the image by 90 or 270 degrees, so width and
                // height are swapped. A 4000x3000 image with orientation 6 shows "3000 x 4000".
                return Image.ExifOrientation >= 5 ? $"{_image.Height} x {_image.Width}" : $"{_image.Width} x {_image.Height}";
            }
        }

        /// <summary>
        /// Joins the names of all listed files, so an image stored as a JPEG and a raw file gives
        /// two names separated by ", ".
        /// </summary>
        public string FileName => FilePaths.Count > 0 ? string.Join(", ", FilePaths.Select(item => Path.GetFileName(item.FilePath)).ToList()) : "";
        public string FileSize => FilePaths.Count > 0 ? _image.FileSize.GetFileSizeBytesReadable() : "";

        public string DisplayImageFilePath
        {
            get => _displayImageFilePath;
            set => SetProperty(ref _displayImageFilePath, value);
        }

        public bool IsImageRequiredAndNotAccessible
        {
            get => _isImageRequiredAndNotAccessible;
            set => SetProperty(ref _isImageRequiredAndNotAccessible, value);
        }

        public MvxObservableCollection<PhotoDetailsFaceItemViewModel> ImageFaces { get; } = new MvxObservableCollection<PhotoDetailsFaceItemViewModel>();

        public PhotoDetailsPaneBaseViewModel(IMvxViewModelLoader mvxViewModelLoader, 
            ILibraryService libraryService,
            IKeywordService keywordService,
            IApplicationManagerService applicationManagerService,
            IImageFileUtilities imageFileUtilities)
        {
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.libraryService = libraryService;
            this.keywordService = keywordService;
            this.applicationManagerService = applicationManagerService;
            this.imageFileUtilities = imageFileUtilities;

            // Refreshes the text bindings whenever entity changes are published. Only
            // TaskCanceledException is swallowed; any other exception from the notifications
            // reaches the code raising the event.
            applicationManagerService.EntityChangesPublished += (a, b) =>
            {
                try
                {
                    RaisePropertyChanged(() => ImageDimensions);
                    RaisePropertyChanged(() => FileName);
                    RaisePropertyChanged(() => CreatedDate);
                    RaisePropertyChanged(() => ImageTitle);
                    RaisePropertyChanged(() => ImageDescription);
                    RaisePropertyChanged(() => ImageKeywords);
                    RaisePropertyChanged(() => ImageFaces);
                }
                catch (TaskCanceledException)
                {
                    // We don't need to do anything here, we just want to consume the event.
                }
            };
        }

        private MvxCommand _imageLeftClickCommand;

        public MvxCommand ImageLeftClickCommand
        {
            get
            {
                // Created on first access and cached, so every binding gets the same command
                // instance.
                _imageLeftClickCommand = _imageLeftClickCommand ??
                                         new MvxCommand(() =>
                                         {
                                             parent.DisplaySelectedInPhotoViewer();
                                         });
                return _imageLeftClickCommand;
            }
        }

        public void UpdateDisplayedImages(ISet<NordetiaImage> images)
        {
            // A null set marks the image as required but not accessible, while an empty set leaves
            // that flag false.
            if (images == null)
            {
                Image = null;
                PhotoDetailItems.Clear();
                FilePaths.Clear();
                IsImageRequiredAndNotAccessible = true;
            }
            else
            {
                var count = images.Count;

                // An empty set also falls through to the multi-image branch below, which ends in
                // the same empty state.
                if (count == 0)
                {
                    Image = null;
                    PhotoDetailItems.Clear();
                    FilePaths.Clear();
                    IsImageRequiredAndNotAccessible = false;
                }

                if (count == 1)
                {
                    // Assigning Image here also rebuilds the face list for this image.
                    Image = images.FirstOrDefault();
                    FilePaths.Clear();

                    var foundValidFile = false;
                    if (_image != null)
                    {
                        foreach (var imageFile in _image.ImageFiles)
                        {
                            Library library;
                            // The library lookup runs inside its own read-only scope, which is
                            // disposed straight after Find returns.
                            using (DbContextScopeFactory.CreateReadOnly())
                            {
                                library = libraryService.Find(imageFile.LibraryId);
                            }

                            var filePath = Path.Combine(library.Path, imageFile.Path);
                            // The listed path is the stored file, recorded before any resolution,
                            // so the list shows the original file even for types that are not
                            // natively supported.
                            FilePaths.Add(new PhotoDetailsPaneFilePathItem(filePath));

                            if (!imageFileUtilities.IsNativelySupportedFileType(_image.Type))
                            {
                                // For types the viewer cannot show directly, the existence check
                                // and display use a resolved, natively supported file instead.
                                filePath = imageFileUtilities.ResolveNativelySupportedFile(filePath);
                            }

                            if (File.Exists(filePath))
                            {
                                // The first file that exists wins, but later files are still added
                                // to FilePaths. If the first file is missing on disk and the
                                // second exists, the second one is displayed.
                                if (!foundValidFile)
                                {
                                    DisplayImageFilePath = filePath;
                                    foundValidFile = true;
                                }
                            }
                        }
                    }

                    // With no existing file, DisplayImageFilePath becomes null, which sets
                    // IsImageRequiredAndNotAccessible to true below.
                    if (!foundValidFile)
                    {
                        DisplayImageFilePath = null;
                    }

                    // Add an `PhotoDetailsPaneItemViewModel` to `PhotoDetailItems`
                    PhotoDetailItems.Clear();
                    if (FilePaths.Any())
                    {
                        // Only one item is created, built from the first listed path and first
                        // image file, whichever file was actually displayed.
                        PhotoDetailItems.Add(new PhotoDetailsPaneItemViewModel(Image, FilePaths.FirstOrDefault().FilePath, _image.ImageFiles.FirstOrDefault()));
                    }

                    IsImageRequiredAndNotAccessible = string.IsNullOrEmpty(DisplayImageFilePath);
                }
                else
                {
                    // Setting Image to null also clears the face list and its subscription. The
                    // items are collected separately and swapped in with a single ReplaceWith call
                    // instead of being added one by one.
                    Image = null;
                    FilePaths.Clear();
                    DisplayImageFilePath = null;
                    IsImageRequiredAndNotAccessible = false;
                    var newItems = new MvxObservableCollection<PhotoDetailsPaneItemViewModel>();

                    foreach (var image in images)
                    {
                        // Holds the image's first file. Images with no files are skipped, and the
                        // library comes from GetLibrary without the read-only scope used in the
                        // single-image branch.
                        var nordetiaImage = image.ImageFiles.FirstOrDefault();
                        Library library;
                        
                        {
                            if (nordetiaImage == null) continue;

                            library = libraryService.GetLibrary(nordetiaImage.LibraryId);
                            newItems.Add(new PhotoDetailsPaneItemViewModel(image, Path.Combine(library.Path, nordetiaImage.Path), nordetiaImage));
                        }
                    }

                    PhotoDetailItems.ReplaceWith(newItems);
                }
            }

            RaisePropertyChanged(() => NoImageSelected);
            RaisePropertyChanged(() => MoreThanOneImageSelected);
            RaisePropertyChanged(() => ExactlyOneImageSelected);
            RaisePropertyChanged(() => FileSize);
            RaisePropertyChanged(() => FileName);
            RaisePropertyChanged("IsImageVisibleAndReal");
        }

        /// <summary>
        /// Resets every collection and flag, including faces, and leaves
        /// IsImageRequiredAndNotAccessible false, like the empty-set case.
        /// </summary>
        public void Clear()
        {
            PhotoDetailItems.Clear();
            Image = null;
            FilePaths.Clear();
            ImageFaces.Clear();
            DisplayImageFilePath = null;
            IsImageRequiredAndNotAccessible = false;

            RaisePropertyChanged(() => MoreThanOneImageSelected);
            RaisePropertyChanged(() => ExactlyOneImageSelected);
            RaisePropertyChanged(() => DisplayImageFilePath);
            RaisePropertyChanged(() => FileName);
            RaisePropertyChanged(() => FileSize);
            RaisePropertyChanged(() => NoImageSelected);
        }

        /// <summary>
        /// In MvvmCross, Prepare runs before Initialize, so these raises let bindings pick up the
        /// file values set in Prepare.
        /// </summary>
        public override Task Initialize()
        {
            RaisePropertyChanged(() => FileSize);
            RaisePropertyChanged(() => FileName);
            RaisePropertyChanged(() => DisplayImageFilePath);

            return base.Initialize();
        }

        public override void Prepare(PhotoDetailsPaneParams parameters)
        {
            // The path is added before Image is set. This is safe because the Image setter does
            // not touch FilePaths, so the path is kept.
            FilePaths.Add(new PhotoDetailsPaneFilePathItem(parameters.FilePath));
            Image = parameters.Image;
        }

        public override void ViewDisappearing()
        {
            // Drops the face-view subscription but leaves ImageFaces as it is. A later Image
            // assignment builds a new view.
            CleanUp();
        }

        #region Faces

        public void ClearSelectedFaces()
        {
            foreach (var faceItem in ImageFaces)
                faceItem.IsSelected = false;
        }

        private EntityCollectionView<TrackedFace> _imageFaces;

        private void Repopulate()
        {

            ImageFaces.Clear();
            if (Image != null)
            {
                // The filter reads the Image property each time it is evaluated rather than
                // capturing the id, which is why it guards against null.
                _imageFaces = new EntityCollectionView<TrackedFace>(
                    NordetiaDataProvider.Faces,
                    a => Image != null && a.NordetiaImageId == Image.Id);
                _imageFaces.CollectionChanged += _imageFacesOnCollectionChanged;

                Repopulate_ImageFaces();
            }
        }

        private void Repopulate_ImageFaces()
        {
            ImageFaces.Clear();
            // Deleted faces are left out, and each item starts with the current ImageSizeScalar.
            foreach (var face in _imageFaces)
            {
                if (!face.Deleted)
                {
                    ImageFaces.Add(new PhotoDetailsFaceItemViewModel(face, ImageSizeScalar));
                }
            }
        }

        private void _imageFacesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Every change, whatever its action, rebuilds the whole list rather than applying the
            // delta.
            Repopulate_ImageFaces();
        }

        private void CleanUp()
        {
            // The null check lets CleanUp run any number of times, for example from both the Image
            // setter and ViewDisappearing.
            if (_imageFaces != null)
            {
                _imageFaces.CollectionChanged -= _imageFacesOnCollectionChanged;
                _imageFaces.Dispose();
                _imageFaces = null;
            }
        }

        public void ToggleFaceSelected(TrackedFace face, bool isSelected)
        {
            // Matches by id because the face passed in may be a different instance. Nothing
            // happens if that face is not shown.
            var originalFace = ImageFaces.FirstOrDefault(a => a.TrackedFace.Id == face.Id);
            if (originalFace != null)
            {
                originalFace.IsSelected = isSelected;
            }
        }

        #endregion

        internal void RaiseMetadataPropertiesChanged()
        {
            RaisePropertyChanged(() => ImageTitle);
            RaisePropertyChanged(() => ImageDescription);
            RaisePropertyChanged(() => CreatedDate);
        }

        internal void OnImageUpdated(NordetiaImage image)
        {
            // Uses reference equality, so an updated copy of the same image with a different
            // instance raises nothing.
            if (image == _image)
            {
                RaiseMetadataPropertiesChanged();
            }
        }

        internal void OnImageMetadataUpdated(NordetiaImage image, MetadataSections sections)
        {
            // Matches by id and stores the new instance directly, bypassing the setter, so faces
            // are not rebuilt. Only properties whose section flag is set are raised: IPTC_Core |
            // EXIF raises ImageTitle and CreatedDate but not ImageDescription.
            if (_image != null && image.Id == _image.Id)
            {
                _image = image;
                if (((int)sections & (int)MetadataSections.IPTC_Core) > 0)
                {
                    RaisePropertyChanged(() => ImageTitle);
                }
                if (((int)sections & (int)MetadataSections.XMP_dc) > 0)
                {
                    RaisePropertyChanged(() => ImageDescription);
                }
                if (((int)sections & (int)MetadataSections.EXIF) > 0)
                {
                    RaisePropertyChanged(() => CreatedDate);
                }
            }
        }


    }
}
