/*
 * Holds the view state of the unidentified-faces workspace: display flags, button texts and
 * tooltips, lazily built commands, and navigation between face sources. All of these are computed
 * from four collection views (unidentified clusters, faces in the selected cluster, lone faces
 * without a cluster, and saved-for-later faces), plus the current selection and the queue of
 * intended face actions. Navigation runs through a single carousel order. Clusters come first,
 * then one slot for lone faces if any exist, then saved-for-later. JumpToCluster switches between
 * them by updating the mode flags, selectedClusterInfo and the page number. Most derived flags
 * return false until isInitialized is true. Setters that change a mode raise change notifications
 * for every getter that reads them.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel
        : WorkspaceViewModel,
            IUnidentifiedFaceParent,
            IPhotoDetailsPaneParent
    {
        /// <summary>
        /// While false, most derived display flags below return false whatever the views hold, and
        /// MaxFaceDisplayed ignores new values.
        /// </summary>
        private bool isInitialized = false;

        private int TotalUnknownFaces;

        private readonly ILicenseManagerService licenseManagerService;
        private readonly IMvxMessenger mvxMessenger;

        // Subscription to navigation messages.

        private MvxSubscriptionToken subscriptionNavigateToSavedForLaterToken;

        // Child view models
        private UnidentifiedPeopleCountPaneViewModel peopleCountPane;

        /// <summary>
        /// The child pane that is to the right of the Unidentified pane and is shown when a selected subject has saved person details.
        /// </summary>
        public PersonChooserViewModel PersonChooserPane
        {
            get => personChooserPane;
            private set => SetProperty(ref personChooserPane, value);
        }
        private PersonChooserViewModel personChooserPane;

        /// <summary>
        /// Whether or not the Person Chooser Pane is shown within the UI.
        /// </summary>
        public bool PersonChooserVisible
        {
            get => personChooserVisible;
            private set
            {
                SetProperty(ref personChooserVisible, value);
                // IsDisplayingResetAndCommitButtons reads PersonChooserVisible, so its binding has
                // to be told to refresh whenever this value is set.
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButtons));
            }
        }
        private bool personChooserVisible;

        // Misc View Model State Properties:
        public bool IsDisplayingResetAndCommitButtons
        {
            get
            {
                if (isInitialized)
                {
                    // The reset and commit buttons appear only when the person chooser is hidden,
                    // at least one face view model exists, and the settings prompt is not shown.
                    return !PersonChooserVisible 
                        && UnidentifiedFaceViewModels.Count >= 1
                        && !IsNavigateToSettingsPromptDisplayed;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Property used to communicate to the UI that while a lone face has been displayed within the Unidentified pane,
        /// and the user has made changes, we should not yet replace this face with a different one, as we would have to do
        /// after committing the changes to a lone face. Doing so would mean replacing the lone face that is being animated
        /// with complex push and fade transitions and create quite a poor UX.
        /// </summary>
        public bool IsReplacingDisplayedLoneFaces
        {
            get => isReplacingDisplayedLoneFaces;
            private set => SetProperty(ref isReplacingDisplayedLoneFaces, value);
        }
        private bool isReplacingDisplayedLoneFaces;

        public bool IsAtLeastOneUnidentifiedFaceAvailable
        {
            get
            {
                if (isInitialized)
                {
                    // A null view counts as empty here, because a lifted comparison such as null >
                    // 0 is false. The cluster list itself is not checked; only the three face
                    // views are.
                    return unidentifiedFacesInCurrentClusterView?.Count > 0 
                        || unidentifiedFacesWithoutClusterView?.Count > 0
                        || unidentifiedSavedForLaterFacesView?.Count > 0;
                }
                else
                {
                    return false;
                }
            }
        }
        private bool AtLeastOneFace
        {
            get
            {
                if (isInitialized)
                {
                    // Unlike the other checks, this one reads the face count of the whole data
                    // provider rather than the filtered views. It is also false while the settings
                    // prompt is displayed.
                    return NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
                }
                else
                {
                    return false;
                }
            }
        }
        public bool IsEmptyFacesMessageDisplayed
        {
            get
            {
                if (isInitialized)
                {
                    // With the prompt hidden, this is true only when the data provider holds no
                    // faces at all. With the prompt shown, the second term makes it false.
                    return !AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsDisplayingDefaultEmptyMessage
        {
            get
            {
                if (isInitialized)
                {
                    // If we are displaying the Saved For Later faces, there is no default empty message, as
                    // is the case for All Unidentified/Clustered Faces/Lone Faces as well.
                    if (IsDisplayingSavedForLaterFaces)
                    {
                        return false;
                    }

                    // This check includes the cluster list but leaves out the saved-for-later
                    // view, which was already excluded by the early return above.
                    bool isAtLeastOneFaceAvailable = unidentifiedClustersView?.Count > 0
                            || unidentifiedFacesInCurrentClusterView?.Count > 0
                            || unidentifiedFacesWithoutClusterView?.Count > 0;

                    // The default empty message shows only when no other message applies and
                    // nothing is available. For example, with the prompt hidden, faces present in
                    // the provider, and all three views empty, the result is true.
                    return !(IsEmptyFacesMessageDisplayed || IsNavigateToSettingsPromptDisplayed || isAtLeastOneFaceAvailable);
                }
                else
                {
                    return false;
                }
            }
        }
        public bool IsSavedForLaterEmptyMessageDisplayed 
        {
            // This flag is not gated by isInitialized. A null saved-for-later view is treated as
            // empty, so the message can show as soon as that mode is active.
            get => IsDisplayingSavedForLaterFaces
            && !IsNavigateToSettingsPromptDisplayed
            && (unidentifiedSavedForLaterFacesView == null || unidentifiedSavedForLaterFacesView.Count == 0);
        }

        public bool IsDisplayingClusteredFaceTitle
        {
            get
            {
                if (isInitialized)
                {
                    // The title needs cluster mode (neither lone nor saved-for-later), a non-null
                    // current-cluster view, and a selected cluster index of 0 or more. The final
                    // Index test applies whatever the view's count is.
                    return !IsDisplayingLoneFaces
                        && !IsDisplayingSavedForLaterFaces
                        && unidentifiedFacesInCurrentClusterView != null
                        && (unidentifiedFacesInCurrentClusterView?.Count >= 1
                            || selectedClusterInfo.Index >= 0)
                        && selectedClusterInfo.Index >= 0;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsDisplayingMoreButton
        {
            get
            {
                if (isInitialized)
                {
                    // Lone Faces: More Button will display lone faces
                    if (IsDisplayingLoneFaces)
                    {
                        // The More button appears when the active source holds more faces than one
                        // window can show. For example, with MaxFaceDisplayed at 12, thirteen lone
                        // faces give true.
                        if (unidentifiedFacesWithoutClusterView?.Count > MaxFaceDisplayed)
                            return true;
                    }

                    // Saved for later faces: More Button will display saved-for-later faces
                    else if (IsDisplayingSavedForLaterFaces)
                    {
                        // maxFaceDisplayed is the backing field of MaxFaceDisplayed, so this
                        // compares against the same limit as the other branches.
                        if (unidentifiedSavedForLaterFacesView?.Count > maxFaceDisplayed)
                            return true;
                    }

                    // Clustered persons: More Button will display faces for the current selected cluster
                    else if (unidentifiedFacesInCurrentClusterView != null && unidentifiedFacesInCurrentClusterView?.Count > MaxFaceDisplayed)
                        return true;
                }

                return false;
            }
        }

        public bool IsDisplayingCarouselNavigationArrows 
        {
            get
            {
                if (isInitialized)
                {
                    // Saved For Later does not use the carousel
                    if (IsDisplayingSavedForLaterFaces)
                    {
                        return false;
                    }

                    // Count the number of existing navigation options:
                    int carouselNavigationOptions = unidentifiedFacesInCurrentClusterView?.Count > 0 ? 1 : 0;
                    // Each non-empty source adds one option. A single cluster whose faces are
                    // loaded already counts twice, once for its faces and once for the cluster
                    // list, which gives 2 and shows the arrows.
                    carouselNavigationOptions += unidentifiedClustersView?.Count > 0 ? 1 : 0;
                    carouselNavigationOptions += unidentifiedFacesWithoutClusterView?.Count > 0 ? 1 : 0;
                    carouselNavigationOptions += unidentifiedSavedForLaterFacesView?.Count > 0 ? 1 : 0;

                    // Only display arrows when multiple options are available.
                    return carouselNavigationOptions > 1;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsDisplayingAnyFaces
        {
            get
            {
                if (isInitialized)
                {
                    // Faces are considered on screen when none of the three placeholder states
                    // (default empty message, settings prompt, no remaining suggestions) is
                    // active.
                    return !IsDisplayingDefaultEmptyMessage && !IsNavigateToSettingsPromptDisplayed && !IsNoRemainingSuggestionsForCluster;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsRemoveButtonEnabled
        {
            get {

                // In saved-for-later mode, removing also needs at least one face view model on
                // screen. In other modes, only CanDeleteName decides.
                if(IsDisplayingSavedForLaterFaces)
                {
                    return UnidentifiedFaceViewModels.Count > 0 && CanDeleteName;
                }
                else
                {
                    return CanDeleteName;
                }
            }
        }
        public bool CanDeleteName
        {
            get => canDeleteName;
            set => SetProperty(ref canDeleteName, value);
        }

        public bool CanSaveForLater
        {
            get => canSaveForLater;
            set => SetProperty(ref canSaveForLater, value);
        }

        public bool CanAssignName
        {
            get => canAssignName;
            set => SetProperty(ref canAssignName, value);
        }

        public PhotoDetailsPaneBaseViewModel PhotoDetailsPane
        {
            get => photoDetailsPane;
            set => SetProperty(ref photoDetailsPane, value);
        }
        PhotoDetailsPaneBaseViewModel photoDetailsPane;

        public TrackedPerson DisplayedCluster
        {
            get => displayedCluster;
            set => SetProperty(ref displayedCluster, value);
        }
        TrackedPerson displayedCluster = null;

        public int SelectedFacesCount
        {
            get => SelectedFaces.Count;
        }

        public bool IsSelectionActive
        {
            get => SelectedFaces.Count > 0; 
        }

        public bool IsNameButtonEnabled
        {
            get
            {
                // In saved-for-later mode, naming needs an active selection. Elsewhere, the whole
                // cluster can be named without one.
                if (IsDisplayingSavedForLaterFaces)
                {
                    return IsSelectionActive && CanAssignName;
                }
                else
                {
                    return CanAssignName;
                }
            }
        }
        
        public string NameButtonText
        {
            get
            {
                // Texts follow a fixed order. A selection wins first (3 selected faces formats the
                // string with 3). Next comes the "remaining" text, when actions are queued and at
                // least one face is still unmarked. Otherwise a default text is chosen by mode.
                if(SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_NameSelected_Format, SelectedFaces.Count);
                }
                else if (IsAtLeastOneIntendedFaceActionQueued && UnidentifiedFaceViewModels.Any(vm => !vm.IsMarkedWithIntendedAction))
                {
                    return Resources.Strings.Unidentified_NameRemaining;
                }
                else
                {
                    return IsDisplayingSavedForLaterFaces ? Resources.Strings.Unidentified_NameSelected : Resources.Strings.Unidentified_NameThisCluster;
                }
            }
        }

        public string RemoveButtonText
        {
            get
            {
                if(SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_RemoveSelected_Format, SelectedFaces.Count);
                }
                else if (IsAtLeastOneIntendedFaceActionQueued && UnidentifiedFaceViewModels.Any(vm => !vm.IsMarkedWithIntendedAction))
                {
                    return Resources.Strings.Unidentified_RemoveRemaining;
                }
                else
                {
                    return IsDisplayingSavedForLaterFaces? Resources.Strings.Unidentified_RemoveAll : Resources.Strings.Unidentified_RemoveCluster;
                }
            }
        }

        public string NameClusterButtonText
        {
            get
            {
                // This variant has no "remaining" case and always falls back to the cluster text.
                if(SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_NameSelected_Format, SelectedFaces.Count);
                }
                else
                {
                    return Resources.Strings.Unidentified_NameThisCluster;
                }
            }
        }
        public string SaveClusterButtonText
        {
            get
            {
                // This uses the same precedence as NameButtonText: selection count, then remaining
                // unmarked faces, then the plain text.
                if (SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_SaveSelectedForLater_Format, SelectedFaces.Count);
                }
                else if (IsAtLeastOneIntendedFaceActionQueued && UnidentifiedFaceViewModels.Any(vm => !vm.IsMarkedWithIntendedAction))
                {
                    return Resources.Strings.Unidentified_SaveRemainingForLater;
                }
                else
                {
                    return Resources.Strings.Unidentified_SaveForLater;
                }
            }
        }

        public string DeleteClusterButtonText
        {
            get
            {
                // Like NameClusterButtonText, this offers only the selection-count text or the
                // cluster text, whatever the mode.
                if (SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_RemoveSelected_Format, SelectedFaces.Count);
                }
                else
                {
                    return Resources.Strings.Unidentified_RemoveCluster;
                }
            }
        }

        public string NameButtonToolTip
        {
            get
            {
                // Tooltips check queued actions before the selection, which is the reverse of the
                // button-text order. With both present, the tooltip says "remaining" while the
                // text shows the selection count.
                if (IsAtLeastOneIntendedFaceActionQueued && UnidentifiedFaceViewModels.Any(vm => !vm.IsMarkedWithIntendedAction))
                {
                    return Resources.Strings.Unidentified_NameRemaining_ToolTip;
                }
                else
                {
                    return SelectedFaces.Count > 0 ? Resources.Strings.Unidentified_NameSelected : Resources.Strings.Unidentified_NameThisCluster;
                }
            }
        }

        public string SaveForLaterButtonToolTip
        {
            get
            {
                if (IsAtLeastOneIntendedFaceActionQueued && UnidentifiedFaceViewModels.Any(vm => !vm.IsMarkedWithIntendedAction))
                {
                    return Resources.Strings.Unidentified_SaveRemainingForLater_ToolTip;
                }
                else 
                { 
                return SelectedFaces.Count > 0 ? string.Format(Resources.Strings.Unidentified_SaveSelectedForLater_Format, SelectedFaces.Count) : Resources.Strings.Unidentified_SaveForLater;
                }
                
            }
        }

        public string RemoveButtonToolTip
        {
            get
            {
                // This tooltip ignores queued actions and depends only on whether any face is
                // selected.
                if (SelectedFaces.Count > 0)
                {
                    return string.Format(Resources.Strings.Unidentified_RemoveSelected_ToolTip_Format, SelectedFaces.Count);
                } 
                else
                {
                    return Resources.Strings.Unidentified_RemoveAll_ToolTip;
                }
            }
        }

        public bool IsResetButtonVisible
        {
            // Reset appears whenever there is something to undo: a queued action or an active
            // selection.
            get => IsAtLeastOneIntendedFaceActionQueued || IsSelectionActive;
        }

        public string ResetButtonText
        {
            get
            {
                // When both are present, discarding queued actions takes priority over clearing
                // selections in the label.
                if(IsAtLeastOneIntendedFaceActionQueued)
                {
                    return Resources.Strings.Unidentified_DiscardChanges;
                }
                else
                {
                    return Resources.Strings.Unidentified_ClearSelections;
                }
            }
        }

        public int CurrentClusterDisplayIndex
        {
            get
            {
                // The position is 1-based in carousel order. In saved-for-later mode it equals
                // TotalClustersCount, the number of cluster and lone slots.
                if (IsDisplayingSavedForLaterFaces)
                {
                    return TotalClustersCount;
                }
                else
                {
                    if (IsDisplayingLoneFaces)
                    {
                        // The lone-faces slot follows the clusters, so with 5 clusters it is shown
                        // as 6.
                        int clusteredLen = unidentifiedClustersView?.Count ?? 0;
                        return clusteredLen + 1;
                    }

                    // The selected cluster is found by its id in the current view, so the shown
                    // position follows the view even if its order changed. If the id is not found,
                    // the stored Index is used instead. For example, an id found at position 2
                    // displays as 3.
                    int index = FindCurrentClusterIndex();
                    return index == -1 ? (selectedClusterInfo?.Index ?? 0) + 1 : index + 1;
                }
            }
        }

        /// <summary>
        /// A linear scan returns the position of selectedClusterInfo.TrackedItemId in the cluster
        /// view. It returns -1 when the view is null, no id is set, or the id is absent.
        /// </summary>
        private int FindCurrentClusterIndex()
        {
            if (unidentifiedClustersView == null || !selectedClusterInfo.TrackedItemId.HasValue)
                return -1;

            for (int i = 0; i < unidentifiedClustersView.Count; i++)
            {
                if (unidentifiedClustersView[i].Id == selectedClusterInfo.TrackedItemId.Value)
                {
                    return i;
                }
            }
            return -1;
        }

        public int TotalClustersCount
        {
            get
            {
                // The slot count covers the clusters plus one for lone faces when any exist.
                // Saved-for-later is not counted.
                int total = unidentifiedClustersView?.Count ?? 0;
                if (unidentifiedFacesWithoutClusterView?.Count > 0) total++;
                return total;
            }
        }

        private string jumpToClusterInputText;
        public string JumpToClusterInputText
        {
            get
            {
                // When nothing is typed, the box shows the current 1-based position.
                return string.IsNullOrEmpty(jumpToClusterInputText) ? CurrentClusterDisplayIndex.ToString() : jumpToClusterInputText;
            }
            set
            {
                // Input is 1-based and accepted only from 1 to TotalClustersCount. Because that
                // count excludes the saved-for-later slot, that slot cannot be reached by typing.
                if (int.TryParse(value, out int parsedIndex))
                {
                    if (parsedIndex >= 1 && parsedIndex <= TotalClustersCount)
                    {
                        // The asynchronous jump is posted to the current SynchronizationContext,
                        // so it runs after this setter returns. The input is then 0-based, so a
                        // typed 3 jumps to index 2.
                        SynchronizationContext.Current!.Post(async (state) =>
                        {
                            await JumpToCluster(parsedIndex - 1);
                        }, null);
                        // The field is cleared directly, without SetProperty, so the getter falls
                        // back to the current index. The explicit notifications below let the view
                        // see that change.
                        jumpToClusterInputText = null;
                    }
                    else
                    {
                        // Input that is out of range or not a number is kept as typed and not
                        // acted on.
                        SetProperty(ref jumpToClusterInputText, value, nameof(JumpToClusterInputText));
                    }
                }
                else
                {
                    SetProperty(ref jumpToClusterInputText, value, nameof(JumpToClusterInputText));
                }
                // Both are raised on every set, because the accepted-input path changes the field
                // without raising a notification.
                RaisePropertyChanged(nameof(CurrentClusterDisplayIndex));
                RaisePropertyChanged(nameof(JumpToClusterInputText));
            }
        }

        /// <summary>
        /// The index is 0-based over the carousel. Indexes 0 to N-1 are clusters, N is lone faces
        /// when any exist, and saved-for-later follows. Any other index changes nothing but still
        /// raises the notifications at the end.
        /// </summary>
        public async Task JumpToCluster(int index)
        {
            int clustersCount = unidentifiedClustersView?.Count ?? 0;
            if (index >= 0 && index < clustersCount)
            {
                // Clearing both mode flags makes the getters treat the selected cluster as the
                // active source.
                IsDisplayingLoneFaces = false;
                IsDisplayingSavedForLaterFaces = false;
                selectedClusterInfo.Index = index;
                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[index].Id;
                // Neighbours wrap around. With 4 clusters, index 3 gets Next 0 and Previous 2, and
                // index 0 gets Previous 3. With a single cluster, both neighbours are 0.
                selectedClusterInfo.NextIndex = unidentifiedClustersView.Count == 1 ? 0 : (index + 1 >= unidentifiedClustersView.Count ? 0 : (index + 1));
                selectedClusterInfo.PreviousIndex = index - 1 >= 0 ? (index - 1) : (unidentifiedClustersView.Count - 1);
                // Each new context starts again on its first page of faces.
                displayedPageNumber = 0;
                await UpdateDisplayedPerson();
            }
            else if (unidentifiedFacesWithoutClusterView?.Count > 0 && index == clustersCount)
            {
                // Lone-faces mode leaves selectedClusterInfo untouched. CurrentClusterDisplayIndex
                // computes the lone slot from the cluster count instead.
                IsDisplayingLoneFaces = true;
                IsDisplayingSavedForLaterFaces = false;
                displayedPageNumber = 0;
                await UpdateDisplayedPerson();
            }
            else if (unidentifiedSavedForLaterFacesView?.Count > 0 && index == (unidentifiedFacesWithoutClusterView?.Count > 0 ? clustersCount + 1 : clustersCount))
            {
                IsDisplayingLoneFaces = false;
                IsDisplayingSavedForLaterFaces = true;
                displayedPageNumber = 0;
                await UpdateDisplayedPerson();
            }
            // These are raised whether or not a branch ran, so the input box always returns to the
            // current position.
            await RaisePropertyChanged(nameof(CurrentClusterDisplayIndex));
            await RaisePropertyChanged(nameof(JumpToClusterInputText));
        }

        public bool IsDisplayingLoneFaces
        {
            get => isDisplayingLoneFaces;
            private set
            {
                // Every flag that reads the lone-faces mode is told to refresh. JumpToCluster
                // clears the saved-for-later flag whenever it sets this one.
                SetProperty(ref isDisplayingLoneFaces, value);
                RaisePropertyChanged(nameof(IsNoRemainingSuggestionsForCluster));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                RaisePropertyChanged(nameof(IsDisplayingLoneFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingClusteredFaceTitle));
                RaisePropertyChanged(nameof(IsDisplayingSavedForLaterFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingMoreButton));
            }
        }
        private bool isDisplayingLoneFaces;

        public bool IsDisplayingLoneFacesTitle
        {
            // The title needs lone-faces mode and a non-empty lone-faces view.
            get => IsDisplayingLoneFaces && unidentifiedFacesWithoutClusterView.Count > 0;
        }

        public bool IsDisplayingSavedForLaterFaces
        {
            get => isDisplayingSavedForLaterFaces;
            private set
            {
                // The same dependent flags as in IsDisplayingLoneFaces are refreshed, because both
                // modes feed the same getters.
                SetProperty(ref isDisplayingSavedForLaterFaces, value);
                RaisePropertyChanged(nameof(IsNoRemainingSuggestionsForCluster));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                RaisePropertyChanged(nameof(IsDisplayingLoneFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingClusteredFaceTitle));
                RaisePropertyChanged(nameof(IsDisplayingSavedForLaterFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingMoreButton));
            }
        }
        private bool isDisplayingSavedForLaterFaces;

        public bool IsDisplayingSavedForLaterFacesTitle
        {
            get => IsDisplayingSavedForLaterFaces;
        }

        public int MaxFaceDisplayed
        {
            get => maxFaceDisplayed;
            set
            {
                // Equal values, and any value set before initialization, are ignored. Otherwise
                // the new limit is stored and the window resize is posted to run after the setter
                // returns.
                if (maxFaceDisplayed != value && isInitialized)
                {
                    SetProperty(ref maxFaceDisplayed, value);
                    SynchronizationContext.Current!.Post(async (state) =>
                    {
                        await UpdateFaceViewWindowSize();
                    }, null);
                }
            }
        }

        public bool IsAtLeastOneIntendedFaceActionQueued
        {
            // The count of faces in facesWithIntendedActions drives the "remaining" texts, the
            // reset label, and the reset button's visibility.
            get => facesWithIntendedActions.Count > 0;
        }


        public bool IsNavigateToSettingsPromptDisplayed
        {
            get => isNavigateToSettingsPromptDisplayed;
            set
            {
                // The prompt replaces the face content, so the empty-state and any-faces flags are
                // refreshed. The people count pane is hidden while the prompt shows and shown
                // again when it clears.
                SetProperty(ref isNavigateToSettingsPromptDisplayed, value);
                RaisePropertyChanged(nameof(IsDisplayingDefaultEmptyMessage));
                RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                if (value) peopleCountPane?.MakeInvisible();
                else peopleCountPane?.MakeVisible();
            }
        }
        private bool isNavigateToSettingsPromptDisplayed;

        public bool IsNoRemainingSuggestionsForCluster
        {
            // This is true only in cluster mode when the current-cluster view exists but is empty
            // and the saved-for-later view exists and is empty. A null view in either place makes
            // it false.
            get =>
                !IsDisplayingLoneFaces
                && !IsDisplayingSavedForLaterFaces
                && unidentifiedFacesInCurrentClusterView != null
                && unidentifiedFacesInCurrentClusterView.Count <= 0
                && unidentifiedSavedForLaterFacesView != null && !(unidentifiedSavedForLaterFacesView.Count > 0);
        }


        public MvvmCross.Commands.MvxCommand NavigateToSettingsCommand 
        {
            // Each command is built on its first read and cached in its field, so repeated
            // bindings get the same instance.
            get => navigateToSettingsCommand ?? (navigateToSettingsCommand = new MvvmCross.Commands.MvxCommand(() => NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null)));
        }
        private MvvmCross.Commands.MvxCommand navigateToSettingsCommand;

        public MvvmCross.Commands.MvxCommand ImportFromJalroliaCommand 
        {
            get => importFromJalroliaCommand ?? (importFromJalroliaCommand = new MvvmCross.Commands.MvxCommand(() => NavigationService.Navigate<ImportSelectParametersViewModel>()));
        }
        private MvvmCross.Commands.MvxCommand importFromJalroliaCommand;

        public MvvmCross.Commands.MvxCommand DisplayNextPersonCommand 
        {
            // The asynchronous handlers are wrapped in synchronous MvxCommand actions, so callers
            // do not wait for them to finish.
            get => displayNextPersonCommand ?? (displayNextPersonCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayNextPerson()));
        }
        private MvvmCross.Commands.MvxCommand displayNextPersonCommand;

        public MvvmCross.Commands.MvxCommand DisplayPreviousPersonCommand
        {
            get => displayPreviousPersonCommand ?? (displayPreviousPersonCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayPreviousPerson()));
        }
        private MvvmCross.Commands.MvxCommand displayPreviousPersonCommand;

        public MvvmCross.Commands.MvxCommand DisplayLastPersonCommand
        {
            get => displayLastPersonCommand ?? (displayLastPersonCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayLastPerson()));
        }
        private MvvmCross.Commands.MvxCommand displayLastPersonCommand;

        public MvvmCross.Commands.MvxCommand DisplayFirstPersonCommand
        {
            get => displayFirstPersonCommand ?? (displayFirstPersonCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayFirstPerson()));
        }
        private MvvmCross.Commands.MvxCommand displayFirstPersonCommand;

        public MvvmCross.Commands.MvxCommand DisplaySavedForLaterFacesCommand
        {
            get => displaySavedForLaterFacesCommand ?? (displaySavedForLaterFacesCommand = new MvvmCross.Commands.MvxCommand(async() => await NavigateToSavedForLaterFaces()));
        }

        private MvvmCross.Commands.MvxCommand displaySavedForLaterFacesCommand;

        /// <summary>
        /// A null saved-for-later view counts as no saved faces.
        /// </summary>
        public bool HasSavedForLaterFaces
        {
            get => unidentifiedSavedForLaterFacesView?.Count > 0;
        }

        public MvvmCross.Commands.MvxCommand MarkSelectedFacesAsDeletedCommand
        {
            get => markSelectedFacesAsDeletedCommand ?? (markSelectedFacesAsDeletedCommand = new MvvmCross.Commands.MvxCommand(() => DeleteFaces(null)));
        }
        private MvvmCross.Commands.MvxCommand markSelectedFacesAsDeletedCommand;

        public MvvmCross.Commands.MvxCommand MarkRemainingFacesAsDeletedCommand
        {
            get => markRemainingFacesAsDeletedCommand ?? (markRemainingFacesAsDeletedCommand = new MvvmCross.Commands.MvxCommand(() => MarkRemainingFacesAsDeleted()));
        }
        private MvvmCross.Commands.MvxCommand markRemainingFacesAsDeletedCommand;

        public MvvmCross.Commands.MvxCommand MarkSelectedFacesAsSavedForLaterCommand 
        {
            get => markSelectedFacesAsSavedForLaterCommand ?? (markSelectedFacesAsSavedForLaterCommand = new MvvmCross.Commands.MvxCommand(() => SaveFacesForLater(null)));
        }
        MvvmCross.Commands.MvxCommand markSelectedFacesAsSavedForLaterCommand;

        public MvvmCross.Commands.MvxCommand MarkRemainingFacesAsSavedForLaterCommand
        {
            get => markRemainingFacesAsSavedForLaterCommand ?? (markRemainingFacesAsSavedForLaterCommand = new MvvmCross.Commands.MvxCommand(() => MarkRemainingFacesAsSavedForLater()));
        }
        private MvvmCross.Commands.MvxCommand markRemainingFacesAsSavedForLaterCommand;

        public MvvmCross.Commands.MvxCommand MarkRemainingFacesToNameCommand
        {
            get => markRemainingFacesToNameCommand ?? (markRemainingFacesToNameCommand = new MvvmCross.Commands.MvxCommand(() => MarkRemainingFacesToName()));
        }
        private MvvmCross.Commands.MvxCommand markRemainingFacesToNameCommand;

        public MvvmCross.Commands.MvxCommand SelectAllFacesWithNoIntendedAction
        {
            get => selectAllFacesWithNoIntendedAction ?? (selectAllFacesWithNoIntendedAction = new MvvmCross.Commands.MvxCommand(() => SelectFacesWithNoIntendedAction()));
        }
        private MvvmCross.Commands.MvxCommand selectAllFacesWithNoIntendedAction;

        public MvvmCross.Commands.MvxCommand OverrideRemainingUnidentifiedCommand
        {
            get => overrideRemainingUnidentifiedCommand ?? (overrideRemainingUnidentifiedCommand = new MvvmCross.Commands.MvxCommand(() => OverrideRemainingUnidentified()));
        }
        private MvvmCross.Commands.MvxCommand overrideRemainingUnidentifiedCommand;


        public MvvmCross.Commands.MvxCommand ResetIntendedActionsCommand
        {
            get => resetIntendedActionsCommand ?? (resetIntendedActionsCommand = new MvvmCross.Commands.MvxCommand(() => ResetIntendedActions()));
        }
        private MvvmCross.Commands.MvxCommand resetIntendedActionsCommand;

        public MvvmCross.Commands.MvxCommand BeginCommitIntendedActionsCommand
        {
            // BeginCommitIntendedActions and CommitIntendedActions are exposed as separate
            // commands, so the view can call each one independently.
            get => beginCommitIntendedActionsCommand ?? (beginCommitIntendedActionsCommand = new MvvmCross.Commands.MvxCommand(async () =>
            {
                await BeginCommitIntendedActions();
            }
            ));
        }
        private MvvmCross.Commands.MvxCommand beginCommitIntendedActionsCommand;

        public MvvmCross.Commands.MvxCommand CommitIntendedActionsCommand
        {
            get => commitIntendedActionsCommand ?? (commitIntendedActionsCommand = new MvvmCross.Commands.MvxCommand(async () => await CommitIntendedActions()));
        }
        private MvvmCross.Commands.MvxCommand commitIntendedActionsCommand;

        public MvvmCross.Commands.MvxCommand DisplayMoreNextFacesForContextCommand 
        {
            get => displayMoreNextFacesForContextCommand ?? (displayMoreNextFacesForContextCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayMoreNextFacesForContext()));
        }
        private MvvmCross.Commands.MvxCommand displayMoreNextFacesForContextCommand;

        public MvvmCross.Commands.MvxCommand DisplayMorePreviousFacesForContextCommand
        {
            get => displayMorePreviousFacesForContextCommand ?? (displayMorePreviousFacesForContextCommand = new MvvmCross.Commands.MvxCommand(async () => await DisplayMorePreviousFacesForContext()));
        }
        private MvvmCross.Commands.MvxCommand displayMorePreviousFacesForContextCommand;


        public int facesByRow = 4;
        public int rowsByCluster = 3;
        private int filledRows = 0;

        public MvvmCross.Commands.MvxCommand ClearSelectionsCommand
        {
            // Passing null to ReplaceSelections is how this command clears every selection.
            get => clearSelectionsCommand ?? (clearSelectionsCommand = new MvvmCross.Commands.MvxCommand(() => ReplaceSelections(null)));
        }
        private MvvmCross.Commands.MvxCommand clearSelectionsCommand;

        public MvvmCross.Commands.MvxCommand MoveToTheRightFaceCommand
        {
            get => moveToTheRightFaceCommand ?? (moveToTheRightFaceCommand = new MvvmCross.Commands.MvxCommand(() 
                => MoveSelectionToAnotherFace(FaceSelectionDirection.Right)));
        }
        MvvmCross.Commands.MvxCommand moveToTheRightFaceCommand;

        public MvvmCross.Commands.MvxCommand MoveToTheLeftFaceCommand
        {
            get => moveToTheLeftFaceCommand ?? (moveToTheLeftFaceCommand = new MvvmCross.Commands.MvxCommand(()
                => MoveSelectionToAnotherFace(FaceSelectionDirection.Left)));
        }
        MvvmCross.Commands.MvxCommand moveToTheLeftFaceCommand;
        MvvmCross.Commands.MvxCommand moveToTheUpFaceCommand;
        MvvmCross.Commands.MvxCommand moveToTheDownFaceCommand;

        /// <summary>
        /// This holds the last selected face item. It is null until a face has been selected.
        /// </summary>
        private UnidentifiedFaceViewModel lastSelectedFaceItem = null;

        private IMvxViewModelLoader mvxViewModelLoader;

        private IThumbnailService thumbnailService;
        private INordetiaImageService nordetiaImageService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private IPopularPeopleService popularPeopleService;
        private IDialogService dialogService;
        private ILibraryService libraryService;
        /// <summary>
        /// This view lists the unidentified clusters. Carousel positions, neighbour indexes and the
        /// slot count are all read from it.
        /// </summary>
        private EntityCollectionView<TrackedPerson> unidentifiedClustersView = null;

        // Face views:
        private EntityCollectionView<TrackedFace> unidentifiedFacesInCurrentClusterView = null;
        /// <summary>
        /// Each face source pairs a full view, whose count every getter above reads, with a window
        /// object of the same element type.
        /// </summary>
        private EntityCollectionViewWindow<TrackedFace> unidentifiedFacesInCurrentClusterViewWindow = null;

        private EntityCollectionView<TrackedFace> unidentifiedFacesWithoutClusterView = null;
        private EntityCollectionViewWindow<TrackedFace> unidentifiedFacesWithoutClusterViewWindow = null;

        private EntityCollectionView<TrackedFace> unidentifiedSavedForLaterFacesView = null;
        private EntityCollectionViewWindow<TrackedFace> unidentifiedSavedForLaterFacesViewWindow = null;

        /// <summary>
        /// The current page within the active face source. Every successful jump resets it to 0.
        /// </summary>
        private int displayedPageNumber = 0;
    }
}
