/*
 * View model for one unidentified face tile: it sizes the tile from the thumbnail width setting,
 * turns off name assignment when the license people limit is exceeded, and tracks three "intended
 * action" flags. Every user action passed down from CommonFaceItemViewModel is forwarded to the
 * parent given at construction, which carries out the work across items. ClearIntendedActions
 * resets whichever flags are set, and clearing an assignment also empties Name.
 */
using MvvmCross;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public class UnidentifiedFaceViewModel
        : CommonFaceItemViewModel
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly ILicenseManagerService _licenseManagerService;

        /// <summary>
        /// Receives every forwarded action with this item as the argument, except Commit; it is set
        /// only in the constructor.
        /// </summary>
        private IUnidentifiedFaceParent _parent;

        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }
        public int FaceThumbnailPanelSizeH { get; set; }
        public int ButtonHeight { get; set; }
        public int SourceDotSize { get; set; }
        
        private readonly ISettingsService _settingsService;

        private bool _isSavedForLaterItem;
        public bool IsSavedForLaterItem
        {
            get => _isSavedForLaterItem;
            set => SetProperty(ref _isSavedForLaterItem, value);
        }

        public double? faceQuality;
        /// <summary>
        /// Set once in the constructor from the face's quality, rounded to two decimals, so 0.8765
        /// becomes 0.88.
        /// </summary>
        public double? FaceQuality
        {
            get => faceQuality;
            private set => SetProperty(ref faceQuality, value);
        }

        private bool _isProcessingAction;
        public bool IsProcessingAction
        {
            get => _isProcessingAction;
            set => SetProperty(ref _isProcessingAction, value);
        }

        private bool _isMarkedForDeletion;
        public bool IsMarkedForDeletion
        {
            get { return _isMarkedForDeletion; }
            set
            {
                SetProperty(ref _isMarkedForDeletion, value);
                // IsMarkedWithIntendedAction is computed and has no backing field, so each of the
                // three flag setters raises its change notice; without this, bindings to it would
                // not refresh.
                RaisePropertyChanged(() => IsMarkedWithIntendedAction);
            }
        }

        private bool _isMarkedForSavingForLater;
        public bool IsMarkedForSavingForLater
        {
            get => _isMarkedForSavingForLater;
            set
            {
                SetProperty(ref _isMarkedForSavingForLater, value);
                RaisePropertyChanged(() => IsMarkedWithIntendedAction);
            }
        }

        private bool _isMarkedForAssignment;
        public bool IsMarkedForAssignment
        {
            get => _isMarkedForAssignment;
            set
            {
                SetProperty(ref _isMarkedForAssignment, value);
                RaisePropertyChanged(() => IsMarkedWithIntendedAction);
            }
        }

        /// <summary>
        /// True when any of the assignment, deletion or save-for-later flags is set.
        /// </summary>
        public bool IsMarkedWithIntendedAction
        {
            get { return (IsMarkedForAssignment || IsMarkedForDeletion || IsMarkedForSavingForLater); }
        }

        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private bool _canAssignName;
        public bool CanAssignName
        {
            get => _canAssignName;
            set => SetProperty(ref _canAssignName, value);
        }

        private TrackedFace _face;
        public TrackedFace Face
        {
            get => _face;
            // This setter raises no change notice; the face is assigned only in the constructor.
            private set => _face = value;
        }

        public UnidentifiedFaceViewModel(
            IUnidentifiedFaceParent parent,
            TrackedFace face,
            Thumbnail thumbnail)
            : base(thumbnail)
        {
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            // Assignment is allowed by default and is turned off below only under a license limit;
            // the field is written directly because no binding exists yet.
            _canAssignName = true;

            Face = face;
            _parent = parent;
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);

            _licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            // The check is strict, so a count equal to MaxIdPeopleAllowed still allows naming;
            // only a count above it disables it.
            if (_licenseManagerService.HasPeopleCountConstraint())
            {
                if (_licenseManagerService.AmountOfIdPeople() > _licenseManagerService.MaxIdPeopleAllowed)
                {
                    _logger.Warn($"Over the number of IdPeople allowed in a Trial. Current count: {_licenseManagerService.AmountOfIdPeople()}");
                    CanAssignName = false;
                }
            }

            FaceThumbnailSizeW = _settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is width plus half the width by integer division: width 75 gives 75 + 37 =
            // 112, and the panel is 142.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);
            FaceThumbnailPanelSizeH = FaceThumbnailSizeH + 30;
            IsSavedForLaterItem = false;

            // Only widths below 100 set SourceDotSize and ButtonHeight here; for wider thumbnails
            // both keep whatever value they already had. Width 75 gives dot 12 and button
            // (int)18.0 = 18; width 50 gives dot 10 and button (int)16.0 = 16.
            if (FaceThumbnailSizeW < 100)
            {
                if (FaceThumbnailSizeW == 75)
                {
                    SourceDotSize = 12;
                    ButtonHeight = (int)(FaceThumbnailSizeW * 0.24);
                }
                else
                {
                    SourceDotSize = 10;
                    ButtonHeight = (int)(FaceThumbnailSizeW * 0.32);
                }
            }
        }

        protected override Task DeleteFacesAction()
        {
            // The parent's delete is called synchronously, so a completed task is returned to
            // satisfy the async override.
            _parent.DeleteFaces(this);
            return Task.CompletedTask;
        }

        protected override async Task RegenerateFaceThumbnailsAction()
        {
            await _parent.RegenerateFaceThumbnails(this);
        }

        protected override void SaveForLaterAction()
        {
            _parent.SaveFacesForLater(this);
        }

        protected override void ReplaceSelections()
        {
            _parent.ReplaceSelections(this);
        }

        protected override void ToggleSelection()
        {
            _parent.ToggleSelection(this);
        }

        protected override void RangeSelect()
        {
            _parent.ShiftRangeSelect(this);
        }

        protected override void Reassign()
        {
            _parent.ReassignSelectedFaces(this);
        }

        protected async override Task Commit()
        {
            // No item is passed; the parent commits the pending actions across items, not just
            // this one.
            await _parent.CommitIntendedActions();
        }

        internal void ClearIntendedActions()
        {
            // Each flag is cleared only when set, because every setter raises a notice for
            // IsMarkedWithIntendedAction even when the value does not change.
            if (IsMarkedForAssignment)
            {
                IsMarkedForAssignment = false;
                // A pending assignment is undone by also clearing the name that was typed for it.
                this.Name = string.Empty;
            }

            if (IsMarkedForDeletion)
            {
                IsMarkedForDeletion = false;
            }

            if (IsMarkedForSavingForLater)
            {
                IsMarkedForSavingForLater = false;
            }
        }
    }
}
