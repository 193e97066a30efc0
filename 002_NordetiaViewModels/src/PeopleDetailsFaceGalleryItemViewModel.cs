/*
 * Presents one tracked face of a person as a gallery tile: it holds the face, its rounded quality
 * score, the main-face and favorite flags the tile binds to, and tile sizes derived from the
 * thumbnail-width setting. Every user action (selection, tagging, reassigning, deleting,
 * exporting, converting) is forwarded to the parent gallery view model, which does the work and
 * later pushes fresh state back through SyncFavoriteState. Favorite state uses two flags:
 * IsTaggedForFaceRecognition mirrors the face's SuggestionCandidate, and
 * IsSuggestedForFaceRecognition says whether the star may be toggled. Both setters rebuild the
 * favorite tooltip.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using SysDrawImg = System.Drawing.Imaging;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsFaceGalleryItemViewModel : CommonFaceItemViewModel
    {
        private NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        private ISettingsService settingsService;
        private readonly ILicenseManagerService licenseManagerService;

        public double? faceQuality;

        protected TrackedFace face;

        public int FaceThumbnailSizeW { get; set; }

        public int FaceThumbnailSizeH { get; set; }

        public Thickness FavIconMargin { get; set; }

        public Thickness MainFaceIconMargin { get; set; }

        public int ButtonHeight { get; set; }

        public int IconHeight { get; set; }

        public int SourceDotSize { get; set; }

        public double? FaceQuality
        {
            get
            {
                return faceQuality;
            }
            private set
            {
                SetProperty(ref faceQuality, value);
            }
        }

        public TrackedFace Face { 
            get
            {
                return face;
            }

            private set
            {
                SetProperty(ref face, value);
            }
        }

        private bool isMainFace;

        public bool IsMainFace
        {
            get
            {
                return isMainFace;
            } 
            set
            {
                SetProperty(ref isMainFace, value);
                // The tooltip is only ever set here, so it stays null until IsMainFace is
                // assigned, which the constructor skips when the thumbnail is null.
                SetMainFaceThumbnailTooltip = IsMainFace
                    ? Strings.FaceGalleryItem_IsMainFaceTooltop
                    : Strings.FaceGalleryItem_SetMainFaceTooltop;
            }
        }

        private bool isTaggedForFaceRecognition;

        public bool IsTaggedForFaceRecognition {
            get
            {
                return isTaggedForFaceRecognition;
            } 
            set
            {
                SetProperty(ref isTaggedForFaceRecognition, value);
                // Re-run on every change so the tooltip always matches the current tagged/eligible
                // pair.
                UpdateFavFaceTooltip();
            }
        }

        private bool isSuggestedForFaceRecognition;

        public bool IsSuggestedForFaceRecognition {
            get
            {
                return isSuggestedForFaceRecognition;
            }
            set
            {
                SetProperty(ref isSuggestedForFaceRecognition, value);
                UpdateFavFaceTooltip();
            }
        }

        private string setMainFaceThumbnailTooltip;

        public string SetMainFaceThumbnailTooltip
        {
            get
            {
                return setMainFaceThumbnailTooltip;
            }
            set
            {
                SetProperty(ref setMainFaceThumbnailTooltip, value);
            }
        }

        private string setFavFaceThumbnailTooltip;

        public string SetFavFaceThumbnailTooltip
        {
            get
            {
                return setFavFaceThumbnailTooltip;
            }
            set
            {
                SetProperty(ref setFavFaceThumbnailTooltip, value);
            }
        }

        private bool canReassignName = true;
        public bool CanReassignName
        {
            get => canReassignName;
            set => SetProperty(ref canReassignName, value);
        }

        private bool canRejectName = true;
        public bool CanRejectName
        {
            get => canRejectName;
            set => SetProperty(ref canRejectName, value);
        }

        /// <summary>
        /// Cap on how many of the person's faces may be tagged at once, copied from
        /// FaceTemplateService in the constructor.
        /// </summary>
        private int maxTaggedSuggestion;

        PeopleDetailsFaceGalleryViewModel parent;

        private MvxCommand setAsMainFaceCommand;
        /// <summary>
        /// Created lazily on first read and then reused, so the view always binds the same command
        /// instance.
        /// </summary>
        public MvxCommand SetAsMainFaceCommand
        {
            get
            {
                if (setAsMainFaceCommand is null)
                    setAsMainFaceCommand = new MvxCommand(async () => await SetAsMainFace());

                return setAsMainFaceCommand;
            }
        }

        // Command that toggles the fav face status of an item
        // If it is not tagged for face recognition, it will be tagged
        private MvxCommand setUnsetAsFavForFaceRecognitionCommand;
        public MvxCommand SetUnsetAsFavForFaceRecognitionCommand
        {
            get
            {
                return setUnsetAsFavForFaceRecognitionCommand ?? (setUnsetAsFavForFaceRecognitionCommand = new MvxCommand(async () => await ToggleFavForFaceRecognition()));
            }
        }

        private MvxCommand showNotEligibleCommand;
        public MvxCommand ShowNotEligibleCommand
        {
            get
            {
                return showNotEligibleCommand ?? (showNotEligibleCommand = new MvxCommand(() => parent.ShowFaceNotEligibleMessage()));
            }
        }


        /// <summary>
        /// Services are resolved from the MvvmCross IoC container here rather than passed in, and
        /// the parent must already be populated because its suggestion-candidate count is read
        /// during construction.
        /// </summary>
        public PeopleDetailsFaceGalleryItemViewModel(TrackedPerson person, TrackedFace face, Thumbnail thumbnail, PeopleDetailsFaceGalleryViewModel parent) : base(thumbnail)
        {
            this.parent = parent;

            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            maxTaggedSuggestion = FaceTemplateService.MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE;

            Face = face;
            // Quality is converted to double and rounded to two places, e.g. 0.8765 becomes 0.88.
            FaceQuality = Math.Round(Convert.ToDouble(face.Quality), 2);
            // Tagged must be set before eligibility is applied, because eligibility treats an
            // already tagged face as allowed regardless of the cap.
            IsTaggedForFaceRecognition = face.SuggestionCandidate;
            ApplyFavoriteEligibility(parent.GetSuggestionCandidateCount());

            FaceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is width plus half the width with integer division, e.g. a width of 75 gives
            // 75 + 37 = 112.
            FaceThumbnailSizeH = FaceThumbnailSizeW + FaceThumbnailSizeW / 2;

            if (thumbnail is not null)
                IsMainFace = person.ThumbnailId.HasValue && person.ThumbnailId.Value == thumbnail.Id;

            // When the license limits the number of identified people and that limit is exceeded,
            // reassigning and rejecting are turned off for this tile by writing the backing fields
            // directly.
            if (licenseManagerService.HasPeopleCountConstraint() && licenseManagerService.AmountOfIdPeople() > licenseManagerService.MaxIdPeopleAllowed)
            {
                logger.Warn($"Reassign a name and Reject a face are disabled due to max allowed limit reached with {licenseManagerService.AmountOfIdPeople()} people");
                canReassignName = false;
                canRejectName = false;
            }

            // Only widths under 100 get compact sizes; for wider tiles the margins, icon height,
            // dot size and button height keep their default zero values.
            if (FaceThumbnailSizeW < 100)
            {
                MainFaceIconMargin = new Thickness(0, 3, 2, 0);
                FavIconMargin = new Thickness(0, 3, 0, 0);
                IconHeight = 16;
                if (FaceThumbnailSizeW == 75)
                {
                    SourceDotSize = 12;
                    // For width 75 this is (int)18.0 = 18; any other small width uses 0.32, e.g.
                    // 50 gives 16.
                    ButtonHeight = (int)(FaceThumbnailSizeW * .24);
                }
                else
                {
                    SourceDotSize = 10;
                    ButtonHeight = (int)(FaceThumbnailSizeW * .32);
                }

            }

            UpdateFavFaceTooltip();
        }

        private bool IsEligibleForFaceRecognition()
        {
            // Manual faces, and imported faces without an external id, can never be favorites; all
            // other faces must pass the face's own suitability check against the minimum submit
            // quality from settings.
            if (face.Source == FaceSource.Manual)
                return false;
            else if (face.Source == FaceSource.ImportedFace && string.IsNullOrEmpty(face.ExternalId))
                return false;

            return face.IsSuitableForRecognition(settingsService.GetSettings().MinimumSubmitFaceQualityScore);
        }

        private void UpdateFavFaceTooltip()
        {
            // Ineligible faces show the not-eligible message whether or not they are tagged;
            // eligible ones show either the "is favorite" or the "set favorite" text.
            if (!IsSuggestedForFaceRecognition)
                SetFavFaceThumbnailTooltip = Strings.FaceGalleryItem_NotEligibleMessage;
            else
                SetFavFaceThumbnailTooltip = IsTaggedForFaceRecognition
                    ? Strings.FaceGalleryItem_IsFavFaceTooltip
                    : Strings.FaceGalleryItem_SetFavFaceTooltip;
        }

        // Will Toggle the Face Tagging State from Tagged to Untagged and vice-versa
        private async Task ToggleFavForFaceRecognition()
        {
            // An unselected tile first becomes the only selection, so the parent's tag or untag
            // call acts on this face.
            if (!Selected) parent.ReplaceSelectedFaces(this);

            // A tagged face can still be untagged even if it is no longer eligible; only an
            // untagged ineligible face is refused with a message.
            if (!IsSuggestedForFaceRecognition && !IsTaggedForFaceRecognition)
            {
                parent.ShowFaceNotEligibleMessage();
                return;
            }

            if (!IsTaggedForFaceRecognition) await TagForFaceRecognitionAction();
            else await UntagForFaceRecognitionAction();
        }

        /// <summary>
        /// Called by the parent after a change so this tile reflects the stored face; a null
        /// latestFace keeps the current Face and only re-derives the flags.
        /// </summary>
        internal void SyncFavoriteState(TrackedFace latestFace, int suggestionCandidateCount)
        {
            if (latestFace is not null)
                Face = latestFace;

            IsTaggedForFaceRecognition = Face.SuggestionCandidate;
            ApplyFavoriteEligibility(suggestionCandidateCount);
        }

        private void ApplyFavoriteEligibility(int suggestionCandidateCount)
        {
            // With a cap of 10 and 10 faces already tagged, 10 < 10 is false, so untagged faces
            // lose eligibility while tagged ones keep it through the first condition.
            IsSuggestedForFaceRecognition = IsEligibleForFaceRecognition()
                && (IsTaggedForFaceRecognition || suggestionCandidateCount < maxTaggedSuggestion);
        }

        /// <summary>
        /// These overrides contain no logic of their own; each passes this tile to the matching
        /// method on the parent gallery view model.
        /// </summary>
        protected override void ToggleSelection()
        {
            parent.ToggleFaceSelection(this);
        }

        protected override async Task NegatoryAction() => await parent.DisassociateFaceAsync(this);

        protected override void RangeSelect()
        {
            parent.ApplyRangeSelection(this);
        }

        protected override void ReplaceSelections()
        {
            parent.ReplaceSelectedFaces(this);
        }

        protected override void Reassign()
        {
            parent.ReassignFaceAndAddToSelections(this);
        }

        protected override async Task DeleteFacesAction() => await parent.DeleteFaces(this);

        protected async Task SetAsMainFace() => await parent.ChangePersonThumbnailAsync(this);

        protected override async Task RegenerateFaceThumbnailsAction() => await parent.RegenerateFaceThumbnails(this);

        /// <summary>
        /// The parent's current name-edit text is passed along with the face for the export.
        /// </summary>
        protected override async Task ExportFaceThumbnailsAction() => await parent.ExportFaceThumbnails(this, parent.EditNameText);

        protected async override Task TagForFaceRecognitionAction() => await parent.TagForFaceRecognition(this);

        protected async override Task UntagForFaceRecognitionAction() => await parent.UntagForFaceRecognition(this);

        /// <summary>
        /// True only for an existing, non-deleted face that is not manual; CanEditManualFace below
        /// is its counterpart for manual faces.
        /// </summary>
        public bool CanConvertToManual
        {
            get
            {
                if (Face == null) return false;
                else return !Face.Deleted && Face.Source != FaceSource.Manual;
            }
        }

        public bool CanEditManualFace
        {
            get
            {
                if (Face == null) return false;
                else return !Face.Deleted && Face.Source == FaceSource.Manual;
            }
        }

        protected async override Task ConvertToManualAction() => await parent.ConvertFaceToManual(this);

        protected async override Task EditManualFaceAction() => await parent.EditManualFace(this);
    }
}
