/*
 * View model for one face in a photo viewer's face gallery. It holds the detected face, the person
 * it is linked to (if any) and the thumbnail size taken from settings. User actions are passed on
 * to the parent gallery view model along with this item. At construction, a license check can turn
 * off name reassignment.
 */
using MvvmCross;
using NLog;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class PhotoViewerFaceItemViewModel : CommonFaceItemViewModel
    {
        private readonly PhotoViewerFaceGalleryViewModel m_parent;
        private readonly ILogger               m_logger;
        private readonly ILicenseManagerService m_licenseManager;

        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }

        private readonly ISettingsService settings;
        private          TrackedPerson    person;

        /// <summary>
        /// Setting the person also raises a change for Name, because Name is computed from it.
        /// </summary>
        public TrackedPerson Person
        {
            get => person;
            private set
            {
                SetProperty(ref person, value);
                RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// A face with no linked person shows the localized unknown title.
        /// </summary>
        public string Name => person == null
            ? Nordetia.ViewModels.Resources.Strings.Unknown_Title
            : person.Name;

        protected TrackedFace face;

        public TrackedFace Face
        {
            get => face;
            private set => SetProperty(ref face, value);
        }

        private bool canReassignName = true;

        public bool CanReassignName
        {
            get => canReassignName;
            set => SetProperty(ref canReassignName, value);
        }

        public PhotoViewerFaceItemViewModel(TrackedFace face, Thumbnail thumbnail, TrackedPerson person, PhotoViewerFaceGalleryViewModel parent)
            : base(thumbnail)
        {
            m_logger = LogManager.GetCurrentClassLogger();
            settings = Mvx.IoCProvider.Resolve<ISettingsService>();

            Person   = person;
            m_parent = parent;
            Face     = face;

            // store our License Manager
            m_licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            // The comparison is strict: with a maximum of 10, a count of 10 still allows
            // reassignment, while 11 disables it.
            if (m_licenseManager.HasPeopleCountConstraint() &&
                m_licenseManager.AmountOfIdPeople() > (long)m_licenseManager.MaxIdPeopleAllowed)
            {
                m_logger.Warn($"License does not allow more than {m_licenseManager.AmountOfIdPeople()}. Cannot add or rename famous people.");
                // This assigns the backing field directly, so no change notification is raised.
                canReassignName = false;
            }

            FaceThumbnailSizeW = settings.GetSettings().FaceThumbnailWidthSetting;
            // Height is width plus half of it, using integer division: a width of 100 gives 150,
            // and 101 gives 151.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);

        }

        protected override Task NegatoryAction()
        {
            // The parent is told first, while Person still holds the old value; clearing it
            // afterwards makes Name fall back to the unknown title.
            m_parent.DisassociateFaceFromPerson(this);
            Person                  = null;
            var taskCompletionSource = Task.CompletedTask;
            return taskCompletionSource;
        }

        protected override void ReplaceSelections()
        {
            // Faces marked as deleted are skipped, so the parent never replaces or reassigns them.
            if (!Face.Deleted)
            {
                m_parent.ReplaceSelectedFace(this);
            }
        }

        protected override void Reassign()
        {
            if (!Face.Deleted)
            {
                m_parent.ReassignSelectedFace(this);
            }
        }

        protected override Task DeleteFacesAction()
        {
            // The parent's task is returned so callers can await the deletion.
            var task = m_parent.DeleteFaces(this);
            return task;
        }

        protected override void RestoreFacesAction()
        {
            m_parent.RestoreFaces(this);
        }

        protected override Task RegenerateFaceThumbnailsAction()
        {
            // The returned task is already complete, so it finishes as soon as the parent call
            // returns.
            m_parent.RegenerateFaceThumbnail(this);
            var taskItem = Task.CompletedTask;
            return taskItem;
        }
    }
}
