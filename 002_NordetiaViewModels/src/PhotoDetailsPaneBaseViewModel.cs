/*
 * Drives a photo details pane from the current selection. UpdateDisplayedImages picks a mode by
 * selection count and fills Image, FilePaths, PhotoDetailItems and the path of the file to
 * display. Setting Image disposes the previous filtered view over NordetiaDataProvider.Faces and
 * builds a new one, which rebuilds ImageFaces whenever it changes. Published entity changes and
 * the NotifyMetadataChanged overloads only raise notifications, so bindings re-read the derived
 * text. ImageSizeScalar is copied into every face item.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System.IO;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoDetails;
using Path = System.IO.Path;

namespace Nordetia.ViewModels;

public class PhotoDetailsPaneBaseViewModel : NordetiaViewModel<PhotoDetailsPaneParams>
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();

    protected readonly IMvxViewModelLoader mvxViewModelLoader;
    protected readonly ILibraryService libraryService;
    protected readonly IKeywordService keywordService;
    protected readonly IApplicationManagerService applicationManagerService;
    protected readonly IImageFileUtilities imageFileUtilities;

    public IPhotoDetailsPaneParent parent { private get; set; }

    private EntityCollectionView<TrackedFace> facesCollectionView;

    public PhotoDetailsPaneBaseViewModel(IMvxViewModelLoader mvxViewModelLoader, ILibraryService libraryService, IKeywordService keywordService,
        IApplicationManagerService applicationManagerService, IImageFileUtilities imageFileUtilities)
    {
        this.mvxViewModelLoader = mvxViewModelLoader;
        this.libraryService = libraryService;
        this.keywordService = keywordService;
        this.applicationManagerService = applicationManagerService;
        this.imageFileUtilities = imageFileUtilities;

        // Each published entity change re-raises the derived text properties through the handler
        // below.
        applicationManagerService.EntityChangesPublished += ApplicationManagerService_EntityChangesPublished;
    }

    private void ApplicationManagerService_EntityChangesPublished(object sender, EventArgs e)
    {
        // A TaskCanceledException thrown while raising is swallowed, and any notifications after
        // it in this list are skipped.
        try
        {
            RaisePropertyChanged(nameof(ImageDimensions));
            RaisePropertyChanged(nameof(FileSize));
            RaisePropertyChanged(nameof(CreatedDate));
            RaisePropertyChanged(nameof(ImageTitle));
            RaisePropertyChanged(nameof(ImageDescription));
            RaisePropertyChanged(nameof(ImageKeywords));
            RaisePropertyChanged(nameof(FilePaths));
        }
        catch (TaskCanceledException)
        {
            // Task canceled
        }
    }

    #region Image

    private NordetiaImage image;
    private double imageSizeScalar;

    public string CreatedDate => Image?.ImageDate.FormatWithTimeCondition("f", "D") ?? string.Empty;

    /// <summary>
    /// Single-image mode leaves at most one item in PhotoDetailItems and multi-image mode sets
    /// Image to null, so these flags separate the modes. After Prepare, Image is set while
    /// PhotoDetailItems is empty, so ExactlyOneImageSelected is true.
    /// </summary>
    public bool MoreThanOneImageSelected => PhotoDetailItems.Count > 1;
    public bool ExactlyOneImageSelected => PhotoDetailItems.Count < 2 && Image != null;
    public bool NoImageSelected => PhotoDetailItems.Count < 1 && Image == null;

    public NordetiaImage Image
    {
        get => image;
        // The old faces view is torn down before the field changes, and the new view is built
        // after it, so the new view's filter sees the new Image. The derived notifications are
        // raised even when SetProperty finds the value unchanged.
        set
        {
            ClearFacesCollectionView();

            SetProperty(ref image, value);

            RaisePropertyChanged(nameof(ImageDimensions));
            RaisePropertyChanged(nameof(CreatedDate));
            RaisePropertyChanged(nameof(ImageRotation));
            RaisePropertyChanged(nameof(ImageTitle));
            RaisePropertyChanged(nameof(ImageDescription));
            RaisePropertyChanged(nameof(ImageKeywords));

            SetupFacesCollectionView();
        }
    }

    /// <summary>
    /// With no image the rotation is 0.
    /// </summary>
    public double ImageRotation => image != null ? ((ExifOrientation)image.ExifOrientation).RotationDegrees : 0;

    public string ImageTitle => image?.Title ?? string.Empty;
    public string ImageDescription => image?.Description ?? string.Empty;

    public double ImageSizeScalar
    {
        get => imageSizeScalar;
        set
        {
            // The guard means face items are only touched when the value really changes.
            if (imageSizeScalar != value)
            {
                SetProperty(ref imageSizeScalar, value);

                foreach (var imageFace in ImageFaces)
                    imageFace.Scalar = imageSizeScalar;
            }
        }
    }

    #endregion

    public MvxObservableCollection<PhotoDetailsPaneItemViewModel> PhotoDetailItems { get; } = new();

    /// <summary>
    /// The text is built from NordetiaDataProvider.ImageKeywords matched by image Id; the image's
    /// own keyword collection only decides whether anything is shown.
    /// </summary>
    public string ImageKeywords => image?.NordetiaImageKeywords != null ? string.Join(", ", GetKeywords().ToArray()) : string.Empty;

    /// <summary>
    /// Scans every entry in NordetiaDataProvider.ImageKeywords and needs a non-null image;
    /// ImageKeywords only calls it after that check.
    /// </summary>
    private string[] GetKeywords()
    {
        return NordetiaDataProvider.ImageKeywords
            .Where(ik => ik.Value.NordetiaImageId == image.Id)
            .Select(ik => ik.Value.KeywordText)
            .ToArray();
    }

    public string ImageDimensions
    {
        get
        {
            if (Image == null)
                return string.Empty;

            // EXIF orientations 5 to 8 turn the image by 90 degrees, so width and height swap. For
            // example, 4000 by 3000 with orientation 6 shows "3000 x 4000".
            return Image.ExifOrientation < 5 ? $"{image.Width} x {image.Height}" : $"{image.Height} x {image.Width}";
        }
    }

    public MvxObservableCollection<PhotoDetailsPaneFilePathItem> FilePaths { get; } = new();

    /// <summary>
    /// Joins the bare file names of all paths. For example, two files give "a.jpg, b.jpg".
    /// </summary>
    public string FileName => FilePaths.Count > 0 ? string.Join(", ", FilePaths.Select(fp => Path.GetFileName(fp.FilePath)).ToList()) : "";

    /// <summary>
    /// The size comes from Image.FileSize, and FilePaths being non-empty only decides whether it is
    /// shown.
    /// </summary>
    public string FileSize => FilePaths.Count > 0 ? IOUtilities.GetFileSizeBytesReadable(Image.FileSize) : "";

    private string displayImageFilePath;
    public string DisplayImageFilePath
    {
        get => displayImageFilePath;
        set => SetProperty(ref displayImageFilePath, value);
    }

    private bool isImageRequiredAndNotAccessible;
    public bool IsImageRequiredAndNotAccessible
    {
        get => isImageRequiredAndNotAccessible;
        set => SetProperty(ref isImageRequiredAndNotAccessible, value);
    }

    private MvxCommand imageLeftClickCommand;
    /// <summary>
    /// Created once on first use. It relies on parent having been set before it executes.
    /// </summary>
    public MvxCommand ImageLeftClickCommand => imageLeftClickCommand ??= new MvxCommand(() => parent.DisplaySelectedInPhotoViewer());

    /// <summary>
    /// A null set marks the image as required and not accessible, while an empty set clears the
    /// same fields and leaves that flag false.
    /// </summary>
    public void UpdateDisplayedImages(ISet<NordetiaImage> images)
    {
        if (images == null)
        {
            Image = null;
            PhotoDetailItems.Clear();
            FilePaths.Clear();
            IsImageRequiredAndNotAccessible = true;
        }
        else
        {
            var selectionCount = images.Count;
            // A count of zero also reaches the else branch of the next test, which also nulls
            // DisplayImageFilePath and replaces PhotoDetailItems with an empty list.
            if (selectionCount == 0)
            {
                Image = null;
                PhotoDetailItems.Clear();
                FilePaths.Clear();
                IsImageRequiredAndNotAccessible = false;
            }

            // In single mode every file of the image is listed in FilePaths, and the first file
            // whose resolved path exists becomes DisplayImageFilePath.
            if (selectionCount == 1)
            {
                Image = images.FirstOrDefault();
                FilePaths.Clear();
                var assigned = false;
                if (image != null)
                {
                    foreach (var imageFile in image.ImageFiles)
                    {
                        Library library;

                        // The library is looked up for each file inside a read-only scope, because
                        // files of one image can belong to different libraries.
                        using (DbContextScopeFactory.CreateReadOnly())
                        {
                            library = libraryService.Find(imageFile.LibraryId);
                        }

                        var fp = Path.Combine(library.Path, imageFile.Path);

                        FilePaths.Add(new PhotoDetailsPaneFilePathItem(fp));

                        //Libraries can be anywhere in the file system, so must always adjust the NORDETIA path
                        var libraryPath = PathAdapter.GetAdjustedPath(fp);

                        //If the file format is not natively supported, we must resolve the image to a jpeg/png.
                        if (!imageFileUtilities.IsNativelySupportedFileType(image.Type))
                        {
                            libraryPath = imageFileUtilities.ResolveNativelySupportedFile(libraryPath);
                            // A null or empty result is kept as is, and File.Exists then returns
                            // false for it.
                            if (!string.IsNullOrEmpty(libraryPath))
                                libraryPath = PathAdapter.GetAdjustedPath(libraryPath); // May fail to resolve, and be assigned a null path
                        }

                        if (File.Exists(libraryPath))
                        {
                            // Later files still go into FilePaths but cannot replace the first
                            // existing path.
                            if (!assigned)
                            {
                                DisplayImageFilePath = libraryPath;
                                assigned = true;
                            }
                        }
                    }
                }

                // When no file exists the path becomes null, and the flag below then becomes true.
                if (!assigned)
                    DisplayImageFilePath = null;

                PhotoDetailItems.Clear();
                if (FilePaths.Any())
                    PhotoDetailItems.Add(new PhotoDetailsPaneItemViewModel(Image, FilePaths.FirstOrDefault().FilePath, image.ImageFiles.FirstOrDefault()));

                IsImageRequiredAndNotAccessible = string.IsNullOrEmpty(DisplayImageFilePath);
            }
            else
            {
                // In multi mode Image becomes null, which also detaches the faces view. Each image
                // is represented by its first file, and images with no files are skipped.
                Image = null;
                FilePaths.Clear();
                DisplayImageFilePath = null;
                IsImageRequiredAndNotAccessible = false;
                var imageHolders = new MvxObservableCollection<PhotoDetailsPaneItemViewModel>();
                foreach (var nordetiaImage in images)
                {
                    var nordetiaImageFile = nordetiaImage.ImageFiles.FirstOrDefault();
                    if (nordetiaImageFile == null) continue;
                    var library = libraryService.GetLibrary(nordetiaImageFile.LibraryId);
                    imageHolders.Add(new PhotoDetailsPaneItemViewModel(nordetiaImage, Path.Combine(library.Path, nordetiaImageFile.Path), nordetiaImageFile));
                }

                // ReplaceWith swaps the whole contents at once instead of adding items one by one.
                PhotoDetailItems.ReplaceWith(imageHolders);
            }
        }

        // These properties derive from collection counts or from Image, so every branch ends by
        // raising them here.
        RaisePropertyChanged(nameof(NoImageSelected));
        RaisePropertyChanged(nameof(MoreThanOneImageSelected));
        RaisePropertyChanged(nameof(ExactlyOneImageSelected));
        RaisePropertyChanged(nameof(FileName));
        RaisePropertyChanged(nameof(FileSize));
        RaisePropertyChanged(nameof(ImageFaces));
    }

    public void Clear()
    {
        PhotoDetailItems.Clear();
        Image = null;
        FilePaths.Clear();
        ImageFaces.Clear();
        DisplayImageFilePath = null;
        IsImageRequiredAndNotAccessible = false;

        RaisePropertyChanged(nameof(MoreThanOneImageSelected));
        RaisePropertyChanged(nameof(ExactlyOneImageSelected));
        RaisePropertyChanged(nameof(DisplayImageFilePath));
        RaisePropertyChanged(nameof(FileSize));
        RaisePropertyChanged(nameof(FileName));
        RaisePropertyChanged(nameof(NoImageSelected));
    }

    public override Task Initialize()
    {
        // Prepare fills FilePaths before the view binds, so the values derived from it are
        // re-announced here.
        RaisePropertyChanged(nameof(FileName));
        RaisePropertyChanged(nameof(FileSize));
        RaisePropertyChanged(nameof(DisplayImageFilePath));
        return base.Initialize();
    }

    public override void Prepare(PhotoDetailsPaneParams parameters)
    {
        // Appends to FilePaths without clearing it. The Image setter then builds the faces view
        // for the given image.
        FilePaths.Add(new PhotoDetailsPaneFilePathItem(parameters.FilePath));

        Image = parameters.Image;
    }

    public override void ViewDisappearing()
    {
        // Only the live view is detached here; ImageFaces keeps its items until the next rebuild.
        ClearFacesCollectionView();
    }

    #region ImageFaces

    public MvxObservableCollection<PhotoDetailsFaceItemViewModel> ImageFaces { get; } = new();

    public void ClearSelectedFaces()
    {
        foreach (var face in ImageFaces)
            face.IsSelected = false;
    }

    private void SetupFacesCollectionView()
    {
        ImageFaces.Clear();

        if (Image != null)
        {
            // The filter reads the Image property each time it runs, so it re-checks for null. The
            // view is subscribed first and then read once straight away.
            facesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => Image != null && f.NordetiaImageId == Image.Id);
            facesCollectionView.CollectionChanged += FacesCollectionView_CollectionChanged;

            SetupImageFacesList();
        }
    }

    private void SetupImageFacesList()
    {
        // Rebuilds the list from scratch on any change and skips deleted faces. Each item gets the
        // current scalar and the image's size and orientation.
        ImageFaces.Clear();

        foreach (var tf in facesCollectionView)
        {
            if (!tf.Deleted)
            {
                ImageFaces.Add(new PhotoDetailsFaceItemViewModel(tf, ImageSizeScalar, false,
                    Image.Width, Image.Height, Image.ExifOrientation));
            }
        }
    }

    private void FacesCollectionView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        SetupImageFacesList();
    }

    private void ClearFacesCollectionView()
    {
        if (facesCollectionView != null)
        {
            // The handler is removed before Dispose, and the field is nulled so that repeated
            // calls do nothing.
            facesCollectionView.CollectionChanged -= FacesCollectionView_CollectionChanged;
            facesCollectionView.Dispose();
            facesCollectionView = null;
        }
    }

    public void ToggleFaceSelected(TrackedFace face, bool isSelected)
    {
        // Matches by Id rather than by reference, and does nothing if the face is not shown.
        var imageFace = ImageFaces.FirstOrDefault(f => f.TrackedFace.Id == face.Id);

        if (imageFace != null)
            imageFace.IsSelected = isSelected;
    }

    #endregion ImageFaces

    #region Refresh Methods

    internal void NotifyMetadataChanged()
    {
        RaisePropertyChanged(nameof(ImageTitle));
        RaisePropertyChanged(nameof(ImageDescription));
        RaisePropertyChanged(nameof(CreatedDate));
    }

    internal void NotifyMetadataChanged(NordetiaImage image)
    {
        // Compares references, so an equal image held in another instance raises nothing.
        if (image == this.image)
        {
            NotifyMetadataChanged();
        }
    }

    internal void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections)
    {
        // Does nothing if no image is shown. On an Id match, the new instance replaces the field without
        // going through the setter, so the faces view is kept.
        if (this.image != null && image.Id == this.image.Id)
        {
            this.image = image;

            // The flags combine. For example, Title | Description raises two notifications. The
            // image argument must be non-null once an image is shown, because its Id is read.
            if (sections.HasFlag(MetadataSections.Title))
            {
                RaisePropertyChanged(nameof(ImageTitle));
            }
            if (sections.HasFlag(MetadataSections.Description))
            {
                RaisePropertyChanged(nameof(ImageDescription));
            }
            if (sections.HasFlag(MetadataSections.DateTimeTaken))
            {
                RaisePropertyChanged(nameof(CreatedDate));
            }
        }
    }

    #endregion Refresh Methods
}
