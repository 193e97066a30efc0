/*
 * Lets a photo details pane report that parts of an image's metadata changed back to the view
 * model that hosts it.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.PhotoDetails
{
    public interface IPhotoDetailsPaneParent
    {
        public void NotifyMetadataChanged(NordetiaImage image, Nordetia.Repository.Enums.MetadataSections sections);
    }
}
