/*
 * Represents one tracked person's face thumbnail as an item in the people gallery, and relays
 * every user action to the owning PeopleViewModel. The constructor copies the thumbnail sizes from
 * that parent once and keeps a reference to it. Each command and each selection override calls a
 * parent method, passing this item so the parent knows which entry was acted on. The context-menu
 * flags are worked out from the parent's selection state only when the menu opens.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MvvmCross.Commands;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PeopleFaceGalleryItemViewModel : CommonFaceItemViewModel
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _faceItemThumbnailSizeW;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _faceThumbnailSizeW;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _faceThumbnailSizeH;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The three size setters raise no change notification, so a binding sees only the value
        /// present when it reads the property.
        /// </summary>
        public double FaceItemThumbnailSizeW
        {
            get { return _faceItemThumbnailSizeW; }
            set { _faceItemThumbnailSizeW = value; }
        }

        public double FaceThumbnailSizeW
        {
            get { return _faceThumbnailSizeW; }
            set { _faceThumbnailSizeW = value; }
        }

        public double FaceThumbnailSizeH
        {
            get { return _faceThumbnailSizeH; }
            set { _faceThumbnailSizeH = value; }
        }

        private ISettingsService SettingsService => _settingsService;

        public TrackedPerson Person
        {
            get => _person;
            set
            {
                // ConfirmedFacesCount is derived from Person, so its change must be announced
                // along with the new person.
                SetProperty(ref _person, value);
                RaisePropertyChanged(nameof(ConfirmedFacesCount));
            }
        }

        public bool MultiplePeopleSelected
        {
            get { return _multiplePeopleSelected; }
            private set { SetProperty(ref _multiplePeopleSelected, value); }
        }

        public bool OtherPeopleSelected
        {
            get { return _otherPeopleSelected; }
            private set { SetProperty(ref _otherPeopleSelected, value); }
        }

        public bool DisplayShellMenu
        {
            get { return _displayShellMenu; }
            set { SetProperty(ref _displayShellMenu, value); }
        }

        /// <summary>
        /// Needs Person to be non-null, because it reads FacesCount straight from it.
        /// </summary>
        public long ConfirmedFacesCount => Person.FacesCount;

        private TrackedPerson _person;
        private bool _multiplePeopleSelected;
        private bool _otherPeopleSelected;
        private bool _displayShellMenu;
        private PeopleViewModel _parent;
        private MvxCommand _displayContextMenuCommand;
        private MvxCommand _mergePeopleCommand;
        private MvxCommand _exportAllFaceThumbnailsCommand;
        private MvxCommand _exportFaceIdentifyingThumbnailsCommand;
        private MvxCommand _displayPersonDetailsCommand;

        /// <summary>
        /// Each command is built on first read and then cached, so bindings always get the same
        /// instance.
        /// </summary>
        public MvxCommand DisplayContextMenuCommand => _displayContextMenuCommand ??
                (_displayContextMenuCommand = new MvxCommand(() => DisplayContextMenu()));

        /// <summary>
        /// The parent receives this item as the target and works out the rest from its own
        /// selection.
        /// </summary>
        public MvxCommand MergePeopleCommand => _mergePeopleCommand ??
                (_mergePeopleCommand = new MvxCommand(async () =>
                {
                    await _parent.MergeSelectedItemsIntoPerson(this);

                }));

        public MvxCommand ExportAllFaceThumbnailsCommand => _exportAllFaceThumbnailsCommand ??
                (_exportAllFaceThumbnailsCommand = new MvxCommand(async () =>
                    {
                        await _parent.ExportAllFaceThumbnails(this);
                    }));

        public MvxCommand ExportFaceIdentifyingThumbnailsCommand => _exportFaceIdentifyingThumbnailsCommand ??
                (_exportFaceIdentifyingThumbnailsCommand = new MvxCommand(async () =>
                {
                    await _parent.ExportFaceIdentifyingThumbnails(this);
                }));

        public MvxCommand DisplayPersonDetailsCommand => _displayPersonDetailsCommand ??
                (_displayPersonDetailsCommand = new MvxCommand(() => DisplayPersonDetails()));

        public PeopleFaceGalleryItemViewModel(
                TrackedPerson person,
                Thumbnail thumbnail,
                PeopleViewModel parent)
                : base(thumbnail)
        {
            // Resolved from the MvvmCross IoC container at construction, so ISettingsService must
            // be registered before any item is created.
            _settingsService = MvvmCross.Mvx.IoCProvider.Resolve<ISettingsService>();
            Person = person;
            Thumbnail = thumbnail;
            _parent = parent;
            FaceThumbnailSizeW = parent.FaceThumbnailSizeW;
            FaceThumbnailSizeH = parent.FaceThumbnailSizeH;
            // The item is 2 units wider than the face image, for example a 96 face width gives 98.
            FaceItemThumbnailSizeW = FaceThumbnailSizeW + 2;
        }

        private void DisplayContextMenu()
        {
            // The flags are computed only when the menu is hidden, so repeated requests while it
            // is open change nothing.
            if (!DisplayShellMenu)
            {
                DisplayShellMenu = true;
                // The two queries differ only in their argument: with null the count must exceed
                // 1, with this item any count above 0 sets the flag.
                MultiplePeopleSelected = _parent.CountOtherSelectedFaces(null) > 1;
                OtherPeopleSelected = _parent.CountOtherSelectedFaces(this) > 0;
            }
        }

        private void DisplayPersonDetails()
        {
            _parent.DisplayPersonDetailsView(Person);
        }

        /// <summary>
        /// The parent's delete call is synchronous, so an already completed task satisfies the
        /// async base contract.
        /// </summary>
        protected override Task DeleteFacesAction()
        {
            _parent.DeleteSelectedPeople(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each selection override passes this item to the parent, which owns the selection state
        /// for the whole gallery.
        /// </summary>
        protected override void ReplaceSelections()
        {
            _parent.ReplaceSelectedPeople(this);
        }

        protected override void ToggleSelection()
        {
            _parent.ToggleSelectionOfPerson(this);
        }

        protected override void RangeSelect()
        {
            _parent.RangeSelection(this);
        }
    }
}
