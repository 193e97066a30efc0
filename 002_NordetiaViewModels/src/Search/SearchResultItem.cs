/*
 * Wraps one image file record as a search results row. Path, name, type, size and date are derived
 * from the record on demand. People and keyword text come lazily through the parent search view
 * model. The open-in-viewer and rotate commands forward to that parent, passing this item or its
 * id. Explorer launching goes through the platform service.
 */
using NLog;
using System;
using System.IO;
using System.Linq;

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using MvvmCross;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Commands.Special;
using System.Threading.Tasks;

namespace Nordetia.ViewModels.Search;

public class SearchResultItem(SearchViewModel parent, ImageFile imageFile, int duplicateCount) : MvxNotifyPropertyChanged
{
    private ImageFile imageFile = imageFile;
    private SearchViewModel parent = parent;
    private int duplicateCount = duplicateCount;

    public ImageFile ImageFile => imageFile;
    public long ImageFileId => imageFile.Id;

    private string normalizedFilePath = null;
    public string FilePath
    {
        get
        {
            // The full path joins the library root with the file's relative path and is normalized
            // once, then cached for every later read.
            normalizedFilePath ??= IOUtilities.NormalizePath(Path.Combine(imageFile.Library.Path, imageFile.Path));
            return normalizedFilePath;
        }
    }

    public string FileName => imageFile.Name;
    public string FileType => imageFile.NordetiaImage.Type.ToString();

    private long fileSizeBytes = 0;
    public long FileSizeBytes
    {
        get
        {
            // A size of 0 means "not yet read", so a missing or empty file is retried on each
            // access.
            if (fileSizeBytes <= 0)
            {
                try
                {
                    // FileInfo.Length throws when the file does not exist; the catch leaves the
                    // size at 0.
                    fileSizeBytes = new FileInfo(FilePath).Length;
                }
                catch
                {
                    // unable to find the file
                }
            }
            return fileSizeBytes;
        }
    }

    /// <summary>
    /// Computed from the path on every read, independent of the cached FileSizeBytes.
    /// </summary>
    public string FileSizeReadable => IOUtilities.GetFileSizeBytesReadable(FilePath);

    private static readonly string DELIMITER = ", ";

    private string people = null;
    private string keywords = null;

    /// <summary>
    /// The view must call this for People and Keywords to become non-empty. Null marks each part as
    /// not loaded, and each part is fetched once. An image with no tagged people joins to "", which
    /// is non-null, so it is not queried again.
    /// </summary>
    public async Task LoadDisplayMetadataAsync()
    {
        // lazy load the people and keys
        if (people == null)
        {
            var peopleInImage = await parent.GetPeopleInImageAsync(imageFile.NordetiaImageId);

            // Only identified persons are listed, e.g. "Ann, Bob"; unidentified faces are dropped.
            people = string.Join(DELIMITER, peopleInImage
                .Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified)
                .Select(p => p.Name).ToList());
            await RaisePropertyChanged(() => People);
        }

        if (keywords == null)
        {
            var keywordsInImage = await parent.GetKeywordsInImageAsync(imageFile.NordetiaImageId);

            keywords = string.Join(DELIMITER, keywordsInImage.Select(k => k.Text).ToList());
            await RaisePropertyChanged(() => Keywords);
        }
    }

    public string People => people ?? string.Empty;
    public string Keywords => keywords ?? string.Empty;

    /// <summary>
    /// A default DateTime is treated the same as no date, so both yield null.
    /// </summary>
    public DateTime? DateCreated => (imageFile.NordetiaImage.ImageDate != null && imageFile.NordetiaImage.ImageDate != default(DateTime)) ? imageFile.NordetiaImage.ImageDate : null;
    public int DuplicateCount => duplicateCount;
    public DateTime? LastScannedDate => imageFile.LastScannedDate;
    public MvxCommand FilePathLeftClickCommand => filePathLeftClickCommand ??= new MvxCommand(() => FilePathLeftClick());
    public MvxCommand OpenNordetiaViewerCommand => openNordetiaViewerCommand ??= new MvxCommand(async () => await OpenInNordetiaViewerAction());
    public MvxCommand RotateLeftCommand => rotateLeftCommand ??= new MvxCommand(async () => await parent.RotateImage(RotationDirection.CCW90, this));
    public MvxCommand RotateRightCommand => rotateRightCommand ??= new MvxCommand(async () => await parent.RotateImage(RotationDirection.CW90, this));

    private MvxCommand filePathLeftClickCommand;
    private MvxCommand openNordetiaViewerCommand;
    private MvxCommand rotateLeftCommand;
    private MvxCommand rotateRightCommand;

    private void FilePathLeftClick()
    {
        var platformService = Mvx.IoCProvider.Resolve<IPlatformServices>();

        // launch Explorer like Windows Search results
        platformService.LaunchFileExplorerWithFile(FilePath);
    }

#pragma warning disable CS1998
    private async Task OpenInNordetiaViewerAction()
    {
        await parent.OpenInNordetiaPhotoViewer(ImageFileId);
    }
#pragma warning restore CS1998

    /// <summary>
    /// Raises a change for FilePath so bound views re-read it; the cached path string itself is
    /// kept.
    /// </summary>
    public void ImageContentChanged()
    {
        RaisePropertyChanged(() => FilePath);
    }
}
