namespace Nordetia.ViewModels;

/// <summary>
/// Keys of the parameters the people details face gallery passes over to the next workspace.
/// </summary>
public static class PeopleDetailsFaceGalleryViewModelOptions
{
    /// <summary>
    /// The photo ids of the selected faces. PeopleDetailsImageGalleryViewModel reads them under the
    /// name of its field trackedFaceIdsToUpdate, so the key is that name.
    /// </summary>
    public const string PhotoIdsForPhotoViewer = "trackedFaceIdsToUpdate";
}
