using Nordetia.Core.Models;
using Nordetia.Core.Collections;
using Nordetia.Core.Services.DataStore;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    // Simple singleton service to act as a location to store target faces for cross
    // tab swapping. Since both view models are currently still in scope, could also use the parameter
    // fields if we wanted to do so -- but this way we can preserve some of the NordetiaNavigation functionality
    // that normally clears all memory of MvxViewModel classes
    public class PeopleDetailsCrossTabNavigationService : IPeopleDetailsCrossTabNavigation
    {
        /// <summary>
        /// Created lazily on first access to Instance; there is no public constructor, so every
        /// caller shares this one store.
        /// </summary>
        private static PeopleDetailsCrossTabNavigationService _instance;
        private static readonly object _lock = new object();
        private TrackedFace _targetFace;
        private NordetiaImage _targetPhoto;

        public static PeopleDetailsCrossTabNavigationService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new PeopleDetailsCrossTabNavigationService();
                    }
                }
                return _instance;
            }
        }

        private PeopleDetailsCrossTabNavigationService()
        {
        }

        // Sets the target face and clears the target photo before cross-tab navigation
        public void SetSelectedFaceForPhotoNavigation(TrackedFace selectedFace)
        {
            // Only one target is held at a time, so setting a face drops any photo left over from
            // an earlier switch.
            _targetPhoto = null;
            _targetFace = selectedFace;
        }

        // Sets the target photo and clears the target face before cross-tab navigation
        public void SetSelectedPhotoForFaceNavigation(NordetiaImage selectedPhoto)
        {
            // Mirrors the face setter, so the receiving tab never sees a stale face alongside the
            // new photo.
            _targetFace = null;
            _targetPhoto = selectedPhoto;
        }

        // Returns the face stored for cross-tab navigation
        public TrackedFace GetFaceForPhotoNavigation()
        {
            return _targetFace;
        }

        // Returns the photo stored for cross-tab navigation
        public NordetiaImage GetPhotoForFaceNavigation()
        {
            return _targetPhoto;
        }

        // Clears the targets after they have been consumed
        public void ClearNavigationTargets()
        {
            // Targets are not cleared on read, so the consumer calls this once it has used them or
            // the next tab switch would reuse them.
            _targetFace = null;
            _targetPhoto = null;
        }
    }
}
