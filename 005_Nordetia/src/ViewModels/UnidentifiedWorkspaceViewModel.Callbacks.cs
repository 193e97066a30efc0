/*
 * Wraps the workspace's async operations in async void methods that each await exactly one call:
 * ApplyChangesAsync, ReloadViewAsync, BeginProcessing, CommitIntendedActions, RefreshFacesAsync or
 * LoadFacesAsync. Because none of them returns a Task, they fit delegate shapes that expect void.
 * The nested DelegateCache is a singleton that holds static delegate slots plus instance
 * predicates and selectors. These predicates classify TrackedPerson and TrackedFace records by
 * identification state, and the selectors pull face and image ids out of face view models.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Core.Models;
using Nordetia.ViewModels.Unidentified;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, 
        IUnidentifiedFaceParent, 
        IPhotoDetailsPaneParent
    {        
        /// <summary>
        /// The state argument is never read; it only lets the method match a one-object callback
        /// signature. Being async void, it hands control back at the first incomplete await, so its
        /// caller cannot observe when ApplyChangesAsync finishes or whether it throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void HandleState(object state)
        {
            await ApplyChangesAsync();
        }

        /// <summary>
        /// LoadClusters, OnClose, Discard and ReloadPersons all route to ReloadViewAsync, so a
        /// change to that method changes every one of these handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void LoadClusters(object state)
        {
            await ReloadViewAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OnClose(object state)
        {
            await ReloadViewAsync();
        }

        /// <summary>
        /// RefreshPersons, LoadFaces, LoadCommand and HandleState all end up in ApplyChangesAsync
        /// despite their different names.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void RefreshPersons(object state)
        {
            await ApplyChangesAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void Discard(object state)
        {
            await ReloadViewAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void LoadFaces(object state)
        {
            await ApplyChangesAsync();
        }

        /// <summary>
        /// The parameterless wrappers suit Action-style commands. This one starts BeginProcessing
        /// and does not wait for its result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ApplyFilter()
        {
            await BeginProcessing();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ApplyCommand()
        {
            await CommitIntendedActions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void LoadCommand()
        {
            await ApplyChangesAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ClearSelection()
        {
            await RefreshFacesAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ReloadPersons()
        {
            await ReloadViewAsync();
        }

        /// <summary>
        /// RefreshSummary reloads faces through LoadFacesAsync rather than a summary-specific call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void RefreshSummary()
        {
            await LoadFacesAsync();
        }

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Only Instance is assigned, by the static constructor, once per type. The delegate
            /// fields below start null and stay null until something assigns them.
            /// </summary>
            public static readonly DelegateCache Instance;
            public static Predicate<TrackedPerson> ClusterPersonFilter;

            public static Predicate<TrackedFace>            SingleFaceFilter;
            public static Predicate<TrackedFace>            SavedFaceFilter;
            public static Func<UnidentifiedFaceViewModel, bool>     SelectedFaceFilter;
            public static Func<UnidentifiedFaceViewModel, bool>     IntendedActionFaceFilter;
            public static Func<UnidentifiedFaceViewModel, long>     FaceIdSelector;
            public static Func<UnidentifiedFaceViewModel, long>     FaceIdKeySelector;
            public static Func<UnidentifiedFaceViewModel, long>     ImageIdSelector;
            public static Func<IGrouping<long, UnidentifiedFaceViewModel>, TrackedFace> ClusterRepresentativeSelector;
            public static Func<TrackedFace, long> TrackedFaceIdSelector;

            public static Func<UnidentifiedFaceViewModel, bool> MarkedFaceFilter;
            public static Func<UnidentifiedFaceViewModel, bool> CandidateFaceFilter;
            public static Func<UnidentifiedFaceViewModel, long> FaceIdOrderKey;
            public static Func<UnidentifiedFaceViewModel, bool> FaceFilterFlag;
            public static Func<UnidentifiedFaceViewModel, long> FaceIdGrouping;
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            static DelegateCache()
            {
                Instance = new DelegateCache();
            }

            /// <summary>
            /// All three conditions must hold. For example, an unidentified person with a non-empty
            /// cluster id and FacesCount 1 is rejected, while the same person with FacesCount 2 is
            /// accepted. A null or empty ExternalClusterId always rejects.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsClusterCandidate(TrackedPerson person)
            {
                if (person.IdentificationStatus != IdentificationStatus.Unidentified)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(person.ExternalClusterId))
                {
                    return false;
                }

                return person.FacesCount > 1;
            }

            /// <summary>
            /// Accepts only a live, unidentified, unsuggested face that is not saved for later and
            /// is alone in its cluster. Since IsSavedForLater requires SavedForLater to be true, no
            /// face passes both predicates.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSingleFaceInCluster(TrackedFace face)
            {
                if (face.IdentificationStatus != IdentificationStatus.Unidentified)
                {
                    return false;
                }

                if (face.SuggestionId.HasValue)
                {
                    return false;
                }

                if (face.Deleted)
                {
                    return false;
                }

                if (face.SavedForLater)
                {
                    return false;
                }

                return face.NumFacesInCluster == 1;
            }

            /// <summary>
            /// Uses the same first three exclusions as IsSingleFaceInCluster but ignores
            /// NumFacesInCluster. Saved faces from clusters of any size therefore qualify.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSavedForLater(TrackedFace face)
            {
                if (face.IdentificationStatus != IdentificationStatus.Unidentified)
                {
                    return false;
                }

                if (face.SuggestionId.HasValue)
                {
                    return false;
                }

                if (face.Deleted)
                {
                    return false;
                }

                return face.SavedForLater;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSelected(UnidentifiedFaceViewModel unidentifiedFaceVM)
            {
                return unidentifiedFaceVM.Selected;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMarkedForIntendedAction(UnidentifiedFaceViewModel unidentifiedFaceVM)
            {
                return unidentifiedFaceVM.IsMarkedWithIntendedAction;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal long GetFaceId(UnidentifiedFaceViewModel viewModel)
            {
                return viewModel.Face.Id;
            }

            /// <summary>
            /// Returns the same value as GetFaceId; the two exist as separate selectors over
            /// Face.Id.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal long GetFaceIdKey(UnidentifiedFaceViewModel viewModel)
            {
                return viewModel.Face.Id;
            }

            /// <summary>
            /// A missing NordetiaImageId yields 0. If this selector keys a grouping, every face
            /// without an image shares key 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal long GetImageIdOrDefault(UnidentifiedFaceViewModel viewModel)
            {
                return viewModel.Face.NordetiaImageId.GetValueOrDefault();
            }
        }
    }
}
