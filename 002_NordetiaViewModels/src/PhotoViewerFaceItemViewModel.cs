/*
 * A view model for one face in a photo viewer's face gallery, pairing a tracked face and its
 * person with a thumbnail. Name, HasSuggestions and SuggestedPersonName are computed on every read
 * from the data provider's Suggestions and People collections, so setting Person raises change
 * notifications for them. The action overrides hand the work to the parent gallery view model,
 * passing this item. The constructor reads licensing and settings once to decide whether names may
 * be reassigned and to size the thumbnail.
 */
using MvvmCross;
using MvvmCross.Commands;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using NLog;
using Nordetia.Core.Services.Licensing;
using System.Threading.Tasks;
using Nordetia.Core.Services.DataStore;
using System.Linq;
using MvvmCross.Plugin.Messenger;

namespace Nordetia.ViewModels
{
    public class PhotoViewerFaceItemViewModel : CommonFaceItemViewModel
    {
        private readonly PhotoViewerFaceGalleryViewModel parent;
        private readonly ILicenseManagerService licenseManagerService;
        private TrackedPerson person;
        protected TrackedFace face;
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private ISettingsService settingsService { get; } = Mvx.IoCProvider.Resolve<ISettingsService>();
        private INordetiaDataProviderService NordetiaDataProvider { get; } = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
        private bool canReassignName = true;
        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }

        public TrackedPerson Person
        {
            get { return person; }
            private set 
            { 
                // The three derived properties hold no state, so they are raised here to make
                // bound views read them again.
                this.SetProperty(ref person, value);
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(HasSuggestions));
                RaisePropertyChanged(nameof(SuggestedPersonName));
            }
        }

        /// <summary>
        /// A suggested name takes precedence: with a matching suggestion whose person has a
        /// non-empty name, that name is shown. Otherwise, with no person the localized Unknown
        /// title is shown, else the person's own name.
        /// </summary>
        public string Name => HasSuggestions && !string.IsNullOrEmpty(SuggestedPersonName) ? SuggestedPersonName : person == null ? Resources.Strings.Unknown_Title : person.Name;

        public TrackedFace Face { get { return face; } private set => this.SetProperty(ref face, value); }
        public bool CanReassignName { get { return canReassignName; } set => this.SetProperty(ref canReassignName, value); }
        public bool HasSuggestions => Face != null && NordetiaDataProvider.Suggestions.Values.Any(s => s.FaceId == Face.Id);
        /// <summary>
        /// Takes the first suggestion for this face and looks up its PersonId in People. The result
        /// is null when Face is null, no suggestion matches or that person is not found.
        /// </summary>
        public string SuggestedPersonName => Face != null && NordetiaDataProvider.Suggestions.Values.FirstOrDefault(s => s.FaceId == Face.Id) is TrackedSuggestion faceSuggestion ? NordetiaDataProvider.People.Values.FirstOrDefault(p => p.Id == faceSuggestion.PersonId)?.Name : null;
        public bool CanConvertToManual => Face != null && !Face.Deleted && Face.Source != FaceSource.Manual;
        public bool CanEditManualFace => Face != null && !Face.Deleted && Face.Source == FaceSource.Manual;
        private MvxCommand confirmSuggestionsCommand;
        public MvxCommand ConfirmSuggestionsCommand => confirmSuggestionsCommand ??= new MvxCommand(() => ConfirmSuggestions());
        private MvxCommand rejectSuggestionsCommand;
        public MvxCommand RejectSuggestionsCommand => rejectSuggestionsCommand ??= new MvxCommand(() => RejectSuggestions());
        public PhotoViewerFaceItemViewModel(TrackedFace face, Thumbnail thumbnail, TrackedPerson person, PhotoViewerFaceGalleryViewModel parent) : base(thumbnail)
        {
            // Person is assigned before Face, so the notifications it raises are evaluated while
            // Face is still null.
            Person = person;
            this.parent = parent;
            Face = face;
            this.licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            // Reassignment is disabled only when the identified count strictly exceeds the
            // maximum, so being exactly at the limit still allows it. The backing field is written
            // directly, so no change notification is raised.
            if (licenseManagerService.HasPeopleCountConstraint() && licenseManagerService.AmountOfIdPeople() > licenseManagerService.MaxIdPeopleAllowed)
            {
                logger.Warn($"Reassign a name is disabled due to max allowed limit reached with {licenseManagerService.AmountOfIdPeople()} people");
                canReassignName = false;
            }
            FaceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is one and a half times the width using integer division, for example a width
            // of 101 gives 101 + 50 = 151.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);
        }

        protected override Task NegatoryAction()
        {
            parent.DisassociateFaceFromPerson(this);
            // Clearing Person raises Name, which then falls back to the Unknown title unless a
            // suggestion supplies a name.
            Person = null;
            return Task.CompletedTask;
        }

        protected override void ReplaceSelections()
        {
            // Deleted faces are skipped. Face must be non-null here because Deleted is read
            // without a null check.
            if(!Face.Deleted)
            parent.ReplaceSelectedFace(this);
        }

        protected override void Reassign()
        {
            if (!Face.Deleted)
                parent.ReassignSelectedFace(this);
        }

        protected override Task DeleteFacesAction()
        {
            return parent.DeleteFaces(this);
        }

        protected override void RestoreFacesAction()
        {
            parent.RestoreFaces(this);
        }

        protected override Task ConvertToManualAction()
        {
            return parent.ConvertFaceToManual(this);
        }

        protected override Task EditManualFaceAction()
        {
            return parent.EditManualFace(this);
        }

        protected override Task RegenerateFaceThumbnailsAction()
        {
            // The parent call is not awaited, and a completed task is returned immediately.
            parent.RegenerateFaceThumbnail(this);
            return Task.CompletedTask;
        }

        private void ConfirmSuggestions()
        {
            // The commands have no can-execute check, so suggestions are checked again at the
            // moment the command runs.
            if (HasSuggestions)
            {
                parent.ConfirmSuggestionsForFace(this);
            }
        }

        private void RejectSuggestions()
        {
            if (HasSuggestions)
            {
                parent.RejectSuggestionsForFace(this);
            }
        }
    }
}
