/*
 * Runs the workspace's first-time setup. It builds face counts and views, then chooses one display
 * mode: clusters, lone faces or saved-for-later faces. It positions the cluster cursor on the
 * first cluster, creates the count and photo-details panes, loads people when anything is unnamed,
 * applies the people-count license limit and raises change notifications. The isActive flag keeps
 * that block to a single run, while the empty-library check at the end runs on every call. The
 * method is async void, so callers cannot await its completion.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Linq;
using Nordetia.Core.CacheManager;
using Nordetia.Core.Extensions;
using Nordetia.Core.Helpers;
using Nordetia.Core.Services;
using Nordetia.Core.ViewModels;
using Nordetia.Helpers;
using Nordetia.Messages;
using Nordetia.Repository.Models;
using Nordetia.Utilities;
using Nordetia.ViewModels.Unidentified;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Nordetia.Windows;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel :
        WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        private async void PerformOneTimeAsyncSetup()
        {
            // isActive is set only after the views and panes exist but before the first await, so
            // a second call made while people are loading skips setup.
            if (!isActive)
            {
                SetupFacesCounts();
                CreateUnidentifiedFacesView();
                SetupSampleFaceAndPhotoCounts();
                CreatePersonFacesView();

                // Lone faces are shown only when there are no clusters and at least one lone face,
                // so clusters take priority.
                IsDisplayingLoneFaces = clusterViews.Count == 0 && loneFaces.Count > 0;

                // Saved-for-later faces show only when lone faces are not showing and at least one
                // saved face exists.
                IsDisplayingSavedForLaterFaces = isDisplayingLoneFaces
                    ? false
                    : savedForLaterFaces.Count > 0;

                if (!isDisplayingLoneFaces)
                {
                    // The cursor wraps around. With 3 clusters: Index 0, NextIndex 1,
                    // PreviousIndex 2. With 1 cluster both neighbours are 0. Index is reset to 0
                    // even when there are no clusters.
                    selectedClusterInfo.Index = 0;
                    if (clusterViews.Count > 0)
                    {
                        IsDisplayingSavedForLaterFaces = false; // Set this to false so everything lines up correctly

                        selectedClusterInfo.TrackedItemId = clusterViews[0].Id;
                        selectedClusterInfo.NextIndex = clusterViews.Count == 1
                            ? 0
                            : selectedClusterInfo.Index + 1;
                        selectedClusterInfo.PreviousIndex = clusterViews.Count - 1;
                    }
                }

                peopleCountPane = new UnidentifiedPeopleCountPaneViewModel(this);
                // Loads the pane with a default request and no parameters or saved state; the as
                // cast leaves PhotoDetailsPane null if the loader returns another type.
                PhotoDetailsPane = viewModelLoader.LoadViewModel(
                    MvxViewModelRequest.GetDefaultRequest(typeof(PhotoDetailsPaneBaseViewModel)),
                    null,
                    null)
                    as PhotoDetailsPaneBaseViewModel;

                isActive = true;

                var areThereUnnamedPeople = IsAtLeastOneUnidentifiedFaceAvailable
                    || clusterViews.Count > 0
                    || IsDisplayingLoneFaces
                    || IsDisplayingSavedForLaterFaces;

                if (areThereUnnamedPeople)
                {
                    await LoadPeopleAsync();
                }

                // Check if people count constraints apply and block the workspace if required
                if (licenseManager.HasPeopleCountConstraint() && licenseManager.AmountOfIdPeople() > (long)licenseManager.MaxIdPeopleAllowed)
                {
                    // Reached only when a constraint applies and the identified count is strictly
                    // above the maximum; naming and deleting are turned off, but the workspace
                    // stays loaded.
                    logger.Warn(Strings.Value.PeopleCountExceeded(licenseManager.AmountOfIdPeople()));
                    CanDeleteName = false;
                    CanAssignName = false;
                }

                // Raised one after another, after all state above is set, so bound views read the
                // final values.
                await RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
                await RaisePropertyChanged(() => TotalUnidentifiedFacesCount);
                await RaisePropertyChanged(() => UnnamedKnownPeopleCount);
                await RaisePropertyChanged(() => IsDisplayingLoneFaces);
                await RaisePropertyChanged(() => TotalConfirmedForLaterUsageFacesCount);
                await RaisePropertyChanged(() => IsAllConfirmedForLaterUsageFacesStatsVisible);
                await RaisePropertyChanged(() => DaysWithUnnamedPeople);
                await RaisePropertyChanged(() => TopAlbums);
                await RaisePropertyChanged(() => NamedTasksPerformed);
                await RaisePropertyChanged(() => IgnoredPeopleTasksPerformed);
            }

            // A read-only scope is enough for counting libraries; with none, the settings prompt
            // is shown, and it is never reset to false here.
            using (var context = DbContextScopeFactory.CreateReadOnly())
            {
                if (libraryService.GetQueryable().Count() < 1)
                {
                    IsNavigateToSettingsPromptDisplayed = true;
                }
            }
        }
    }
}
