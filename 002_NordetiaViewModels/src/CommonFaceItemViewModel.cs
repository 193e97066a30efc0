/*
 * Serves as the abstract base for gallery face items, holding an observable Thumbnail and a set of
 * lazily built commands. Each command calls a virtual hook that does nothing until a subclass
 * overrides it. An item either receives its Thumbnail directly or receives an id and a parent. In
 * the second case, Initialize or RefreshThumbnailAsync asks the parent for the thumbnail and
 * assigns it on the main thread, so one of them must run before the image appears.
 */
#region

using MvvmCross.Commands;
using System;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

#endregion

namespace Nordetia.ViewModels;

public abstract class CommonFaceItemViewModel : CommonGalleryItemViewModel
{
    private Thumbnail thumbnail;
    public Thumbnail Thumbnail
    {
        get => thumbnail;
        set => SetProperty(ref thumbnail, value);
    }

    private readonly ICommonFaceItemParentViewModel parent;

    /// <summary>
    /// Null means there is nothing to load: Initialize skips the lookup, and RefreshThumbnailAsync
    /// clears the Thumbnail.
    /// </summary>
    internal long? thumbnailId;

    public CommonFaceItemViewModel(Thumbnail thumbnail)
    {
        this.Thumbnail = thumbnail;
    }

    /// <summary>
    /// Leaves Thumbnail null until Initialize or RefreshThumbnailAsync fetches it from the parent.
    /// </summary>
    public CommonFaceItemViewModel(long? thumbnailId, ICommonFaceItemParentViewModel parent)
    {
        this.thumbnailId = thumbnailId;
        this.parent = parent;
    }

    private MvxCommand deleteFacesCommand;
    /// <summary>
    /// The command is built on first access and then cached. The async lambda becomes a
    /// void-returning action, so Execute returns before DeleteFacesAction finishes; the other async
    /// commands here behave the same way.
    /// </summary>
    public MvxCommand DeleteFacesCommand => deleteFacesCommand ??= new(async () => await DeleteFacesAction());
    protected virtual Task DeleteFacesAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand restoreFacesCommand;
    public MvxCommand RestoreFacesCommand => restoreFacesCommand ??= new(() => RestoreFacesAction());
    protected virtual void RestoreFacesAction()
    {
    }

    private MvxCommand commitCommand;
    public MvxCommand CommitCommand => commitCommand ??= new(async () => await Commit());

    private MvxCommand regenerateFaceThumbnailCommand;
    public MvxCommand RegenerateFaceThumbnailCommand => regenerateFaceThumbnailCommand ??= new(async () => await RegenerateFaceThumbnailsAction());
    protected virtual Task RegenerateFaceThumbnailsAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand exportFaceThumbnailsCommand;
    public MvxCommand ExportFaceThumbnailsCommand => exportFaceThumbnailsCommand ??= new(async () => await ExportFaceThumbnailsAction());
    protected virtual Task ExportFaceThumbnailsAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand tagForFaceRecognitionCommand;
    public MvxCommand TagForFaceRecognitionCommand => tagForFaceRecognitionCommand ??= new(async () => await TagForFaceRecognitionAction());
    protected virtual Task TagForFaceRecognitionAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand untagForFaceRecognitionCommand;
    public MvxCommand UntagForFaceRecognitionCommand => untagForFaceRecognitionCommand ??= new(async () => await UntagForFaceRecognitionAction());
    protected virtual Task UntagForFaceRecognitionAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand convertToManualCommand;
    public MvxCommand ConvertToManualCommand => convertToManualCommand ??= new(async () => await ConvertToManualAction());
    protected virtual Task ConvertToManualAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand editManualFaceCommand;
    public MvxCommand EditManualFaceCommand => editManualFaceCommand ??= new(async () => await EditManualFaceAction());
    protected virtual Task EditManualFaceAction()
    {
        return Task.CompletedTask;
    }

    private MvxCommand saveForLaterCommand;
    public MvxCommand SaveForLaterCommand => saveForLaterCommand ??= new(() => SaveForLaterAction());
    protected virtual void SaveForLaterAction()
    {
    }

    private MvxCommand openInPhotoViewerCommand;
    public MvxCommand OpenInPhotoViewerCommand => openInPhotoViewerCommand ??= new(() => OpenInPhotoViewerAction());
    protected virtual void OpenInPhotoViewerAction()
    {
    }

    protected virtual Task Commit()
    {
        return Task.CompletedTask;
    }

    public virtual async Task Initialize()
    {
        if (thumbnailId != null)
        {
            // Only the id is checked before this call, so an item built with an id also needs a
            // non-null parent.
            var newThumbnail = await parent.GetThumbnailAsync((long)thumbnailId);
            // The assignment is marshalled to the main thread so that the PropertyChanged event
            // raised by SetProperty reaches bindings there.
            InvokeOnMainThread(() => Thumbnail = newThumbnail);
        }
    }

    public async Task RefreshThumbnailAsync(long? newThumbnailId)
    {
        thumbnailId = newThumbnailId;
        // The new id is stored before the check, so a later Initialize uses it too. With no id or
        // no parent the thumbnail is cleared; for example, RefreshThumbnailAsync(null) leaves
        // Thumbnail null.
        if(thumbnailId == null || parent == null)
        {
            InvokeOnMainThread(() => Thumbnail = null);
            return;
        }
        var newThumbnail = await parent.GetThumbnailAsync((long)thumbnailId);
        InvokeOnMainThread(() => Thumbnail = newThumbnail);
    }
}
