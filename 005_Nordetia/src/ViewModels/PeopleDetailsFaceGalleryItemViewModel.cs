/*
 * Builds the state and commands for one face tile in a single person's face gallery. The
 * constructor resolves the face, settings and license services from the MvvmCross container. It
 * then copies the face's quality and tagging flags and works out whether the face can be suggested
 * for recognition. It also sets thumbnail size, the main-face flag, license-based limits on
 * renaming and rejecting, and icon sizes for small thumbnails. Each action the tile exposes passes
 * this item to the parent gallery view model, which holds the shared selection and performs the
 * work.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MsgBox;
using Telerik.Windows.Controls;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.People;
using Nordetia.Core.Services.Shutdown;
using Nordetia.Repository.Exceptions;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Messages;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsFaceGalleryItemViewModel : CommonFaceItemViewModel
    {
        #region Fields

        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        private PeopleDetailsFaceGalleryViewModel _parent;
        private ISettingsService _settingsService;
        private readonly IFaceService _faceRepo;
        private readonly ILicenseManagerService _licenseManager;

        /// <summary>
        /// Per-person cap on suggestion-candidate faces, taken from a FaceTemplateService constant
        /// in the constructor.
        /// </summary>
        private int SuggestionCandidateFacesCount;

        /// <summary>
        /// These layout fields are written only in the constructor, and their setters assign
        /// directly without SetProperty, so later assignments raise no change notification.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _FaceThumbnailSizeW;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _FaceThumbnailSizeH;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Thickness _FavIconMargin;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Thickness _MainFaceIconMargin;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _ButtonHeight;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _IconHeight;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _SourceDotSize;

        /// <summary>
        /// Public backing field of FaceQuality, holding the face quality rounded to two decimals.
        /// </summary>
        public double? faceQuality;

        protected TrackedFace face;

        private bool _IsMainFace;
        private bool _IsTaggedForFaceRecognition;
        private bool _IsSuggestedForFaceRecognition;
        private string _SetMainFaceThumbnailTooltip;
        private string _SetFavFaceThumbnailTooltip;

        /// <summary>
        /// Both flags start true and are cleared in the constructor when the license's
        /// identified-people limit is exceeded; _CanDelete backs CanRejectName.
        /// </summary>
        private bool _CanReassignName = true;

        private bool _CanDelete = true;
        
        private MvxCommand _setAsMainFaceCommand;

        private MvxCommand _setUnsetAsFavForFaceRecognitionCommand;

        #endregion

        #region Properties

        public int FaceThumbnailSizeW
        {
            get { return _FaceThumbnailSizeW; }
            set { _FaceThumbnailSizeW = value; }
        }

        public int FaceThumbnailSizeH
        {
            get { return _FaceThumbnailSizeH; }
            set { _FaceThumbnailSizeH = value; }
        }

        public Thickness FavIconMargin
        {
            get { return _FavIconMargin; }
            set { _FavIconMargin = value; }
        }

        public Thickness MainFaceIconMargin
        {
            get { return _MainFaceIconMargin; }
            set { _MainFaceIconMargin = value; }
        }

        public int ButtonHeight
        {
            get { return _ButtonHeight; }
            set { _ButtonHeight = value; }
        }

        public int IconHeight
        {
            get { return _IconHeight; }
            set { _IconHeight = value; }
        }

        public int SourceDotSize
        {
            get { return _SourceDotSize; }
            set { _SourceDotSize = value; }
        }
        
        public double? FaceQuality
        {
            get { return faceQuality; }
            private set { SetProperty(ref faceQuality, value); }
        }

        public TrackedFace Face
        {
            get { return face; }
            private set { SetProperty(ref face, value); }
        }

        public bool IsMainFace
        {
            get { return _IsMainFace; }
            set
            {
                SetProperty(ref _IsMainFace, value);
                // The tooltip is refreshed on every assignment, choosing the "is main face" text
                // when true and the "set as main face" text otherwise.
                SetMainFaceThumbnailTooltip = IsMainFace ? Resources.Strings.FaceGalleryItem_IsMainFaceTooltop : Resources.Strings.FaceGalleryItem_SetMainFaceTooltop;
            }
        }

        public bool IsTaggedForFaceRecognition
        {
            get { return _IsTaggedForFaceRecognition; }
            set
            {
                SetProperty(ref _IsTaggedForFaceRecognition, value);
            }
        }

        public bool IsSuggestedForFaceRecognition
        {
            // The getter does not read _IsSuggestedForFaceRecognition; each read recomputes the
            // value from the settings and a repository count. For example, if the person already
            // has as many candidates as the cap, an untagged face reads false while a tagged one
            // can still read true.
            get => face.IsSuitableForRecognition(_settingsService.GetSettings().MinimumSubmitFaceQualityScore)
                   && (IsTaggedForFaceRecognition || _faceRepo.GetCountOfSuggestionCandidateFacesByPerson(face.PersonId) < SuggestionCandidateFacesCount);
            set
            {
                SetProperty(ref _IsSuggestedForFaceRecognition, value);
                // The tooltip follows IsTaggedForFaceRecognition, not the suggested value, so that
                // flag must already be set before this setter runs.
                SetFavFaceThumbnailTooltip = IsTaggedForFaceRecognition ? Resources.Strings.FaceGalleryItem_IsFavFaceTooltip : Resources.Strings.FaceGalleryItem_SetFavFaceTooltip;
            }
        }

        public string SetMainFaceThumbnailTooltip
        {
            get { return _SetMainFaceThumbnailTooltip; }
            set { SetProperty(ref _SetMainFaceThumbnailTooltip, value); }
        }

        public string SetFavFaceThumbnailTooltip
        {
            get { return _SetFavFaceThumbnailTooltip; }
            set { SetProperty(ref _SetFavFaceThumbnailTooltip, value); }
        }

        public bool CanReassignName
        {
            get { return _CanReassignName; }
            set { SetProperty(ref _CanReassignName, value); }
        }

        /// <summary>
        /// Exposed as CanRejectName but backed by _CanDelete.
        /// </summary>
        public bool CanRejectName
        {
            get { return _CanDelete; }
            set { SetProperty(ref _CanDelete, value); }
        }

        public MvxCommand SetAsMainFaceCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                if (_setAsMainFaceCommand == null)
                    _setAsMainFaceCommand = new MvxCommand(async () => await SetAsMainFace());
                return _setAsMainFaceCommand;
            }
        }

        public MvxCommand SetUnsetAsFavForFaceRecognitionCommand { get
            {
                // Each read builds a new command, choosing tag or untag from the tagged state at
                // that moment, so the binding must read the property again to switch actions.
                if (!IsTaggedForFaceRecognition)
                    _setUnsetAsFavForFaceRecognitionCommand = new MvxCommand(async () =>
                        await TagForFaceRecognitionAction());
                else
                    _setUnsetAsFavForFaceRecognitionCommand = new MvxCommand(async () =>
                        await UntagForFaceRecognitionAction());
                return _setUnsetAsFavForFaceRecognitionCommand;
            }
        }
        #endregion

        /// <summary>
        /// Take a known person, one of the face records for that person,
        /// the related thumbnail for this face, and put together what is needed
        /// to have the tile appear in a collection of faces for an individual person
        /// </summary>
        public PeopleDetailsFaceGalleryItemViewModel(TrackedPerson person, TrackedFace face, Thumbnail thumbnail, PeopleDetailsFaceGalleryViewModel parent)
            : base(thumbnail)
        {
            // The services are resolved here rather than injected, so they must be registered with
            // Mvx.IoCProvider before any tile is built.
            _parent = parent;
            _faceRepo = Mvx.IoCProvider.Resolve<IFaceService>();
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            _licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            SuggestionCandidateFacesCount = FaceTemplateService.MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE;

            Face = face;
            // The quality is converted to double and rounded to two places, so a quality of 0.8765
            // becomes 0.88.
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);
            // This must come before the suggestion check, because both the check and the favourite
            // tooltip read IsTaggedForFaceRecognition.
            IsTaggedForFaceRecognition = face.SuggestionCandidate;

            // The count here is queried by person.Id, while the IsSuggestedForFaceRecognition
            // getter queries by face.PersonId.
            int countOfSuggestionCandidateFacesByPerson = _faceRepo.GetCountOfSuggestionCandidateFacesByPerson(person.Id);
            IsSuggestedForFaceRecognition =
                face.IsSuitableForRecognition(_settingsService.GetSettings().MinimumSubmitFaceQualityScore)
                && (IsTaggedForFaceRecognition || countOfSuggestionCandidateFacesByPerson < SuggestionCandidateFacesCount);
            
            //Determine face thumbnail size
            FaceThumbnailSizeW = _settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is 1.5 times the width using integer division, so a width of 75 gives 75 + 37
            // = 112.
            FaceThumbnailSizeH = FaceThumbnailSizeW + FaceThumbnailSizeW / 2;

            //Check if this face belongs to this person's main face
            if (thumbnail != null)
                IsMainFace = (person.ThumbnailId.HasValue && person.ThumbnailId.Value == thumbnail.Id);

            //Check if people tagging allowed for this type of license free trial
            if (_licenseManager.HasPeopleCountConstraint() && _licenseManager.AmountOfIdPeople() > _licenseManager.MaxIdPeopleAllowed)
            {
                // The warning is logged with the current identified-people count, and both
                // reassign and reject are then disabled for this tile.
                _logger.Warn(string.Format(Resources.Strings.LicenseManagerService_MaxIdPeopleExceeded___, _licenseManager.AmountOfIdPeople()));

                // The backing fields are written directly; the tile is still being built, so no
                // change notification is needed.
                _CanReassignName = false;
                _CanDelete = false;
            }            

            //Adjust sizes/dimensions/margins for smaller face images
            if (FaceThumbnailSizeW < 100)
            {
                // These settings apply only to widths under 100; wider thumbnails keep zero
                // margins and zero sizes. A width of 75 gives a button height of (int)18.0 = 18,
                // and 90 gives (int)28.8 = 28.
                MainFaceIconMargin = new Thickness(0, 3, 2, 0);
                FavIconMargin = new Thickness(0, 3, 0, 0);
                IconHeight = 16;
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

        protected override void ToggleSelection()
        {
            // Selection state belongs to the parent, which receives this tile.
            _parent.ToggleFaceSelection(this);            
        }

        protected override Task NegatoryAction()
        {
            // The base class's negative action here detaches the face from the person through the
            // parent.
            return _parent.DisassociateFaceAsync(this);
        }

        protected override void RangeSelect()
        {
            // The parent resolves the range against its own list of tiles.
            _parent.ApplyRangeSelection(this);
        }

        protected override void ReplaceSelections()
        {
            _parent.ReplaceSelectedFaces(this);
        }

        protected override void Reassign()
        {
            // The parent reassigns the face and adds this tile to its selections.
            _parent.ReassignFaceAndAddToSelections(this);
        }

        protected override Task DeleteFacesAction()
        {
            return _parent.DeleteFaces(this);
        }

        /// <summary>
        /// This method is not an override; only SetAsMainFaceCommand calls it, and the parent
        /// changes the person's thumbnail.
        /// </summary>
        protected Task SetAsMainFace()
        {
            return _parent.ChangePersonThumbnailAsync(this);
        }

        protected override Task RegenerateFaceThumbnailsAction()
        {
            return _parent.RegenerateFaceThumbnails(this);
        }

        protected override Task ExportFaceThumbnailsAction()
        {
            // The parent's current name text is passed along with this tile for the export.
            return _parent.ExportFaceThumbnails(this, _parent.EditNameText);
        }

        protected override Task TagForFaceRecognitionAction()
        {
            // The parent tags the face; SetUnsetAsFavForFaceRecognitionCommand selects this action
            // only while the face is untagged.
            return _parent.TagForFaceRecognition(this);
        }

        protected override Task UntagForFaceRecognitionAction()
        {
            // Selected by SetUnsetAsFavForFaceRecognitionCommand when the face is already tagged.
            return _parent.UntagForFaceRecognition(this);
        }

    }
}
