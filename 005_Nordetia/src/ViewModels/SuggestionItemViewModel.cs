using System;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model for one suggested face. It keeps the local marks (accept, reject, delete,
    /// alternative person) and hands every user action to the owning workspace, which applies it
    /// across the selection.
    /// </summary>
    public class SuggestionItemViewModel : CommonFaceItemViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The settings service.
        /// </summary>
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The owning workspace.
        /// </summary>
        private SuggestionsWorkspaceViewModel _parent;

        /// <summary>
        /// The model of the suggestion.
        /// </summary>
        public TrackedSuggestion Suggestion { get; private set; }
        
        //--- Presentation helpers

        /// <summary>
        /// Gets or sets the current width of the thumbnail.
        /// </summary>
        public int FaceThumbnailSizeW { get; set; }

        /// <summary>
        /// Gets or sets the current height of the thumbnail.
        /// </summary>
        public int FaceThumbnailSizeH { get; set; }

        /// <summary>
        /// Gets or sets the grid icon width.
        /// </summary>
        public int GridIconSizeW { get; set; }

        /// <summary>
        /// Gets or sets the grid icon height.
        /// </summary>
        public int GridIconSizeH { get; set; }

        /// <summary>
        /// Gets or sets the global width of the button panel.
        /// </summary>
        public int WrapPanelWidth { get; set; }

        /// <summary>
        /// Gets or sets the margin for action buttons.
        /// </summary>
        public Thickness ButtonMargin { get; set; }

        /// <summary>
        /// Gets or sets the length of the (square) sides of action buttons.
        /// </summary>
        public int ButtonHeight { get; set; }

        /// <summary>
        /// Gets or sets the length of the (square) sides of action buttons.
        /// </summary>
        public int ButtonWidth { get; set; }

        /// <summary>
        /// Gets or sets the size of the colored dot in the corner of the image
        /// indicating the source of the face.
        /// </summary>
        public int SourceDotSize { get; set; }

        /// <summary>
        /// Gets the numeric key for this suggestion.
        /// </summary>
        public long SuggestionId => Suggestion.Key;

        /// <summary>
        /// Gets the face source.
        /// </summary>
        public FaceSource FaceSource
        {
            get => faceSource;
            private set => SetProperty(ref faceSource, value);
        }
        /// <summary>
        /// Written directly in the constructor, so setting it there raises no change notification.
        /// </summary>
        public FaceSource faceSource;

        /// <summary>
        /// Gets the face quality rounded to two decimal places.
        /// </summary>
        public double? FaceQuality
        {
            get => faceQuality;
            private set => SetProperty(ref faceQuality, value);
        }
        public double? faceQuality;

        /// <summary>
        /// Gets or sets whether this is marked for rejection (not a face).
        /// </summary>
        public bool IsMarkedForRejection
        {
            get => _isMarkedForRejection;
            internal set
            {
                SetProperty(ref _isMarkedForRejection, value);
                RaisePropertyChanged(nameof(IsResponseProvided));
            }
        }
        private bool _isMarkedForRejection;

        /// <summary>
        /// Gets or sets whether this is marked for acceptance (a face).
        /// </summary>
        public bool IsMarkedForAcceptance
        {
            get => _isMarkedForAcceptance;
            internal set
            {
                SetProperty(ref _isMarkedForAcceptance, value);
                RaisePropertyChanged(nameof(IsResponseProvided));
            }
        }
        private bool _isMarkedForAcceptance;

        /// <summary>
        /// Gets or sets whether this is marked for deletion (not a face).
        /// </summary>
        public bool IsMarkedForDeletion
        {
            get => _isMarkedForDeletion;
            internal set
            {
                SetProperty(ref _isMarkedForDeletion, value);
                RaisePropertyChanged(nameof(IsResponseProvided));
            }
        }
        private bool _isMarkedForDeletion;

        /// <summary>
        /// Gets or sets whether the face is processing an action.
        /// </summary>
        public bool IsProcessingAction
        {
            get => _isProcessingAction;
            set => SetProperty(ref _isProcessingAction, value);
        }
        private bool _isProcessingAction = false;

        /// <summary>
        /// Gets or sets the new person name.
        /// </summary>
        public string NewPersonName
        {
            get => _newPersonName;
            set => SetProperty(ref _newPersonName, value);
        }
        private string _newPersonName;

        /// <summary>
        /// Gets or sets the person suggested to be this face.
        /// </summary>
        public string SuggestedPersonName
        {
            get => _suggestedPersonName;
            set
            {
                SetProperty(ref _suggestedPersonName, value);
                RaisePropertyChanged(nameof(IsSuggestedPersonNameProvided));
            }
        }
        private string _suggestedPersonName;

        /// <summary>
        /// Recomputed on each read, so the SuggestedPersonName setter must raise its change as
        /// well.
        /// </summary>
        public bool IsSuggestedPersonNameProvided => !string.IsNullOrEmpty(SuggestedPersonName);

        /// <summary>
        /// Gets or sets whether this is marked for an alternative person.
        /// </summary>
        public bool IsMarkedForAlternativePerson
        {
            get => _isMarkedForAlternativePerson;
            set
            {
                SetProperty(ref _isMarkedForAlternativePerson, value);
                RaisePropertyChanged(nameof(IsResponseProvided));
            }
        }
        private bool _isMarkedForAlternativePerson;

        /// <summary>
        /// Gets or sets whether this is marked to be saved for later.
        /// </summary>
        public bool IsMarkedForSavingForLater
        {
            get => _isMarkedForSavingForLater;
            internal set
            {
                SetProperty(ref _isMarkedForSavingForLater, value);
                RaisePropertyChanged(nameof(IsResponseProvided));
            }
        }
        private bool _isMarkedForSavingForLater;

        /// <summary>
        /// True when any of the five marks is set. Each mark's setter raises this property's
        /// change, because it is computed and never notified by itself.
        /// </summary>
        public bool IsResponseProvided =>
            IsMarkedForRejection ||
            IsMarkedForAcceptance ||
            IsMarkedForDeletion ||
            IsMarkedForAlternativePerson ||
            IsMarkedForSavingForLater;

        /// <summary>
        /// The thumbnail size setting is read once here. Changing the setting later does not resize
        /// items that already exist.
        /// </summary>
        public SuggestionItemViewModel(TrackedSuggestion suggestion,
            long? thumbnailId,
            SuggestionsWorkspaceViewModel parent,
            Face face)
            : base(thumbnailId, parent)
        {
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            Suggestion = suggestion;
            _parent = parent;

            // Rounded to two places to match the documented FaceQuality. For example, 0.8765
            // becomes 0.88. Math.Round uses banker's rounding, so an exact midpoint goes to the
            // even digit.
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);
            faceSource = face.Source;
            FaceThumbnailSizeW = _settingsService.GetSettings().FaceThumbnailWidthSetting;
            // The height is one and a half times the width, using integer division. A width of 100
            // gives 150, and 75 gives 75 + 37 = 112.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);

            // The grid cell adds fixed padding around the thumbnail. A width of 100 gives a 107 x
            // 205 cell.
            GridIconSizeW = FaceThumbnailSizeW + 7;
            GridIconSizeH = FaceThumbnailSizeH + 55;

            // Button margin, dot size, panel width and button sizes are set only below a width of
            // 100. At 100 and above they stay at their default values of 0 and an empty Thickness.
            if (FaceThumbnailSizeW < 100)
            {
                ButtonMargin = new Thickness(0, 2, 0, 2);
                SourceDotSize = 10;
                // A width of 75 has its own ratios. The panel is 72 wide, and the buttons are
                // (int)(75 * 0.253334) = 19 high and (int)22.5 = 22 wide.
                if (FaceThumbnailSizeW == 75)
                {
                    WrapPanelWidth = FaceThumbnailSizeW - 3;
                    ButtonHeight = (int)(FaceThumbnailSizeW * 0.253334);
                    ButtonWidth = (int)(FaceThumbnailSizeW * 0.30);
                }
                else
                {
                    // generic too small formatting
                    WrapPanelWidth = FaceThumbnailSizeW - 2;
                    // Narrower widths use larger ratios. For example, a width of 50 gives a panel
                    // of 48 and buttons 14 high and 16 wide.
                    ButtonHeight = (int)(FaceThumbnailSizeW * 0.28);
                    ButtonWidth = (int)(FaceThumbnailSizeW * 0.32);
                }
            }
        }

        /// <summary>
        /// Only marks the faces in the workspace, so nothing has been deleted yet when this
        /// completes.
        /// </summary>
        protected override Task DeleteFacesAction()
        {
            _parent.DeleteSelectedFaces(this);
            return Task.CompletedTask;
        }

        protected override async Task RegenerateFaceThumbnailsAction()
        {
            await _parent.RegenerateFaceThumbnails(this);
        }

        protected override void ToggleSelection()
        {
            _parent.ToggleSelection(this);
        }

        protected override void RangeSelect()
        {
            _parent.RangeSelect(this);
        }

        /// <summary>
        /// Rejection is only a mark. It takes effect when Commit runs the workspace's intended
        /// actions.
        /// </summary>
        protected override Task NegatoryAction()
        {
            _parent.RejectSelectedSuggestions(this);
            return Task.CompletedTask;
        }

        protected override void Reassign()
        {
            _parent.DisplayPersonChooser(this);
        }

        protected override void Confirm()
        {
            _parent.ConfirmSuggestion(this);
        }

        protected override void ReplaceSelections()
        {
            _parent.ReplaceSelectedSuggestions(this);
        }

        /// <summary>
        /// Resets every mark and the chosen new person name. Each flag is cleared only when it is
        /// set, so unchanged flags raise no extra IsResponseProvided notifications. Calling this on
        /// an item with no marks only clears NewPersonName.
        /// </summary>
        internal void ClearPreviousIntent()
        {
            if (IsMarkedForAcceptance) IsMarkedForAcceptance = false;
            if (IsMarkedForDeletion) IsMarkedForDeletion = false;
            if (IsMarkedForAlternativePerson) IsMarkedForAlternativePerson = false;
            if (IsMarkedForRejection) IsMarkedForRejection = false;
            if (IsMarkedForSavingForLater) IsMarkedForSavingForLater = false;
            NewPersonName = null;
        }

        /// <summary>
        /// Commits the intended actions of the whole workspace, not only this item.
        /// </summary>
        protected override async Task Commit()
        {
            await _parent.CommitIntendedActions();
        }
    }
}
