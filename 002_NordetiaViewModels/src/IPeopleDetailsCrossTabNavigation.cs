using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels {
    /// <summary>
    /// Indirect many to many relationship bridge
    /// </summary>
    public interface IPeopleDetailsCrossTabNavigation {

        /// <summary>
        /// In situations with a one-to-many or indirect many-to-many cross-tab setup for navigation, the incoming viewmodel can directly set a reference to
        /// the clickthrough they need to display. These classes implementing this interface should implement at least one pair of set/get functions
        /// for each category of link they need to support.
        /// </summary>
        void SetSelectedFaceForPhotoNavigation(TrackedFace selectedFace);

        /// <summary>
        /// In situations with a one-to-many or indirect many-to-many cross-tab setup for navigation, the incoming viewmodel can directly set a reference to
        /// the clickthrough they need to display. These classes implementing this interface should implement at least one pair of set/get functions
        /// for each category of link they need to support.
        /// </summary>
        void SetSelectedPhotoForFaceNavigation(NordetiaImage selectedPhoto);

        /// <summary>
        /// To be called by view models on render or by the personal library window to resolve the subview's current requirements.
        /// </summary>
        TrackedFace GetFaceForPhotoNavigation();

        /// <summary>
        /// To be called by view models on render or by the personal library window to resolve the subview's current requirements.
        /// </summary>
        NordetiaImage GetPhotoForFaceNavigation();

        /// <summary>
        /// Called with a post navigation action. Meant to flush navigation requests so that they don't accidently persist when the user
        /// selects a new face or photo for navigation.
        /// </summary>
        void ClearNavigationTargets();
    }
}
