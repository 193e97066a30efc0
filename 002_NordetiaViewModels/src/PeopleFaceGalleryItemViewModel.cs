/*
 * Represents one person tile in the people gallery. It exposes the person's confirmed face count,
 * whether any suggestion refers to that person, and the context menu state. Almost every action,
 * including selection, delete, merge, export, group membership, drag and details, is forwarded to
 * the parent PeopleViewModel with this item as the argument, so the parent decides which people
 * are affected. Thumbnail sizes are copied from the parent once at construction, so later size
 * changes on the parent do not reach existing items. Services are resolved from the MvvmCross IoC
 * container for each instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PeopleFaceGalleryItemViewModel : CommonFaceItemViewModel
    {
        private TrackedPerson person;
        private bool multiplePeopleSelected;
        private bool otherPeopleSelected;
        private bool displayShellMenu;
        /// <summary>
        /// Resolved separately for every tile when it is constructed.
        /// </summary>
        private ISettingsService settingsService { get; } = Mvx.IoCProvider.Resolve<ISettingsService>();
        private INordetiaDataProviderService NordetiaDataProvider { get; } = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();

        PeopleViewModel parent;
        public double FaceItemThumbnailSizeW { get; set; }
        public double FaceThumbnailSizeW { get; set; }
        public double FaceThumbnailSizeH { get; set; }

        public TrackedPerson Person
        {
            get { return person; }
            set
            {
                SetProperty(ref person, value); // <-- handles INPC
                // ConfirmedFacesCount is read from Person, so it is announced after every
                // assignment, even when SetProperty saw no change.
                RaisePropertyChanged("ConfirmedFacesCount");
            }
        }

        public bool MultiplePeopleSelected
        {
            get { return multiplePeopleSelected; }
            private set { SetProperty(ref multiplePeopleSelected, value); }
        }

        public bool OtherPeopleSelected
        {
            get { return otherPeopleSelected; }
            private set { SetProperty(ref otherPeopleSelected, value); }
        }

        public bool DisplayShellMenu
        {
            get { return displayShellMenu; }
            set { SetProperty(ref displayShellMenu, value); }
        }

        public long ConfirmedFacesCount
        {
            // Requires Person to be non-null, or this read throws.
            get { return Person.FacesCount; }
        }

        public bool HasSuggestions
        {
            get
            {
                // Scans every suggestion in the data provider on each read, matching on the
                // person's Id.
                return NordetiaDataProvider.Suggestions.Values.Any(s => s.PersonId == Person.Id);
            }
        }

        public PeopleFaceGalleryItemViewModel(TrackedPerson person, Thumbnail thumbnail, PeopleViewModel parent) : base(thumbnail)
        {
            Person = person;
            // The same thumbnail is already given to the base constructor; this assigns it again
            // through the property.
            Thumbnail = thumbnail;
            this.parent = parent;

            FaceThumbnailSizeW = parent.FaceThumbnailSizeW;
            FaceThumbnailSizeH = parent.FaceThumbnailSizeH;

            // The item is two units wider than its thumbnail. For example, a thumbnail width of
            // 120 gives 122.
            FaceItemThumbnailSizeW = FaceThumbnailSizeW + 2;
        }

        private MvxCommand displayContextMenuCommand;
        public MvxCommand DisplayContextMenuCommand
        {
            // This and the other commands backed by fields are created once and cached. The group
            // commands below build a new command on every read.
            get { return displayContextMenuCommand ?? (displayContextMenuCommand = new MvxCommand(() => DisplayContextMenu())); }
        }

        private MvxCommand mergePeopleCommand;
        public MvxCommand MergePeopleCommand
        {
            get { return mergePeopleCommand ?? (mergePeopleCommand = new MvxCommand(async () => await MergePeople())); }
        }

        private MvxCommand exportAllFaceThumbnailsCommand;
        public MvxCommand ExportAllFaceThumbnailsCommand
        {
            get { return exportAllFaceThumbnailsCommand ?? (exportAllFaceThumbnailsCommand = new MvxCommand(async () => await ExportAllFaceThumbnails())); }
        }

        private MvxCommand exportFaceIdentifyingThumbnailsCommand;
        public MvxCommand ExportFaceIdentifyingThumbnailsCommand
        {
            get { return exportFaceIdentifyingThumbnailsCommand ?? (exportFaceIdentifyingThumbnailsCommand = new MvxCommand(async () => await ExportFaceIdentifyingThumbnails())); }
        }

        private MvxCommand displayPersonDetailsCommand;

        public MvxCommand DisplayPersonDetailsCommand
        {
            get { return displayPersonDetailsCommand ?? (displayPersonDetailsCommand = new MvxCommand(() => DisplayPersonDetails())); }
        }

        private MvxCommand viewSuggestionsCommand;
        public MvxCommand ViewSuggestionsCommand
        {
            get {   return viewSuggestionsCommand ?? ( viewSuggestionsCommand = new MvxCommand(() => ViewSuggestions()));}
        }

        // ------------- Group-related surface (presenter) -------------
        public bool ParentHasSelectedGroup => parent?.HasSelectedGroup ?? false;

        public MvxCommand AddToSelectedGroupCommand
        {
            // Whether a group is selected is checked when the command runs, so a null
            // SelectedGroup does nothing.
            get { return new MvxCommand(async () => { if (parent.SelectedGroup != null) await parent.AddSelectedPeopleToGroup(parent.SelectedGroup); }); }
        }

        public MvxCommand RemoveFromSelectedGroupCommand
        {
            get { return new MvxCommand(async () => await parent.RemoveSelectedPeopleFromSelectedGroup()); }
        }

        /// <summary>
        /// The parent builds the drag payload of person ids from this item.
        /// </summary>
        public long[] GetPersonIdsForDrag() => parent.GetPersonIdsForDrag(this);

        private void DisplayContextMenu()
        {
            // Runs only while the menu is closed, so the selection flags are captured once for
            // each opening.
            if (!DisplayShellMenu)
            {
                DisplayShellMenu = true;
                // The count taken with a null item must exceed one for MultiplePeopleSelected. The
                // count taken with this item must be at least one for OtherPeopleSelected.
                MultiplePeopleSelected = parent.SelectedPeopleCount((PeopleFaceGalleryItemViewModel)null) > 1;
                OtherPeopleSelected = parent.SelectedPeopleCount(this) > 0;
                // Refresh the group-related commands each time the context menu opens.
                RaisePropertyChanged("ParentHasSelectedGroup");
            }
        }

        private void DisplayPersonDetails()
        {
            parent.DisplayPersonDetailsView(Person);
        }

        private void ViewSuggestions()
        {
            parent.ViewSuggestionsForPerson(Person);
        }

        protected override Task DeleteFacesAction()
        {
            // The parent's delete is called synchronously, and a completed task is returned to the
            // base class.
            parent.DeleteSelectedPeople(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replacing the selection, toggling it and range selection are all settled by the parent,
        /// which uses this item as the anchor.
        /// </summary>
        protected override void ReplaceSelections()
        {
            parent.ReplaceSelectedPeople(this);
        }

        protected override void ToggleSelection()
        {
            parent.ToggleSelectionOfPerson(this);
        }

        private async Task MergePeople()
        {
            await parent.MergeSelectedItemsIntoPerson(this);
        }

        private async Task ExportAllFaceThumbnails()
        {
            await parent.ExportAllFaceThumbnails(this);
        }

        private async Task ExportFaceIdentifyingThumbnails()
        {
            await parent.ExportFaceIdentifyingThumbnails(this);
        }

        protected override void RangeSelect()
        {
            parent.RangeSelection(this);
        }
    }
}
