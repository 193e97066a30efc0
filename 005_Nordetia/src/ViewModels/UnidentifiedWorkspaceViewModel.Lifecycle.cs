/*
 * Lifecycle half of the unidentified-faces workspace view model. The constructor seeds the shared
 * state: the face list, the id lookup, the selection sets and the cluster info. ViewAppearing
 * waits for processing to finish and then picks a display mode. The entity collection views and
 * the paged windows built over them forward their CollectionChanged events into the bound
 * UnidentifiedFaceViewModels list. ViewDisappearing unhooks and disposes each of these views and
 * windows and drops the event subscriptions made while the view was shown.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Nordetia.ViewModels.Resources;
using Nordetia.Core.Collections;
using Nordetia.Core.Extensions;
using Nordetia.Core.Models;
using Nordetia.ViewModels.Unidentified;
using Microsoft.EntityFrameworkCore;
using SelectionIndexing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Xamarin.Essentials;
using Nordetia.Core.Services.Platform;


namespace Nordetia.ViewModels;

public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
{
   /// <summary>
   /// Each command is built on first read and kept in its backing field, so every later read
   /// returns the same instance.
   /// </summary>
   public MvxCommand DisplayMoreNextFacesForContextCommand => 
       displayMoreNextFacesCommand 
       ?? (displayMoreNextFacesCommand = new MvxCommand(OnLoadFacesAsync));

   public MvxCommand DisplayMorePreviousFacesForContextCommand =>
       displayMorePreviousFacesCommand
       ?? (displayMorePreviousFacesCommand = new MvxCommand(OnValidateAsync));
   
   public MvxCommand ClearSelectionsCommand =>
       clearSelectionsCommand
       ?? (clearSelectionsCommand = new MvxCommand(OnReplaceSelections));

   /// <summary>
   /// The commands are built without a CanExecute delegate, so MvxCommand reports each of them as
   /// executable at all times.
   /// </summary>
   public MvxCommand MoveToTheRightFaceCommand =>
       moveToTheRightFaceCommand
       ?? (moveToTheRightFaceCommand = new MvxCommand(MoveSelectionRight));
   

   public MvxCommand MoveToTheLeftFaceCommand =>
       moveToTheLeftFaceCommand
       ?? (moveToTheLeftFaceCommand = new MvxCommand(MoveSelectionLeft));
   

   public MvxCommand MoveToTheUpFaceCommand =>
       moveToTheUpFaceCommand
       ?? (moveToTheUpFaceCommand = new MvxCommand(MoveSelectionUp));
   

   public MvxCommand MoveToTheDownFaceCommand =>
       moveToTheDownFaceCommand
       ?? (moveToTheDownFaceCommand = new MvxCommand(MoveSelectionDown));

   
   /// <summary>
   /// Returns the instance made in the constructor. The cluster-window handler inserts into and
   /// removes from it by index, so its order follows the window's order.
   /// </summary>
   public ObservableCollection<UnidentifiedFaceViewModel> UnidentifiedFaceViewModels => faceViewModelList;
   
   public UnidentifiedWorkspaceViewModel(
       IThumbnailService thumbnailService,
       IMvxViewModelLoader mvxViewModelLoader,
       ILibraryService libraryService,
       IRecentlyUsedPeopleService recentlyUsedPeopleService, 
       IPopularPeopleService popularPeopleService,
       IDialogService dialogService,
       INordetiaImageService nordetiaImageService,
       ILicenseManagerService licenseManagerService)
       : base()
   {
       // A count of 1 with a maximum of 1 lets only one caller hold the semaphore at a time.
       loadLock = new SemaphoreSlim(1, 1);
       canDeleteName = true;
       canSaveForLater = true;
       canAssignName = true;
       // Keyed by face Id. The Add branch of the window handler overwrites an existing key, so
       // each id maps to the most recently created view model.
       faceViewModelsById = new Dictionary<long, UnidentifiedFaceViewModel>();
       selectedFaceSet = new HashSet<UnidentifiedFaceViewModel>();
       excludedFaces = new HashSet<UnidentifiedFaceViewModel>();
       selectedClusterInfo = new SelectedClusterInfo();
       isRefreshing = false;
       // The page size starts at 20 faces.
       pageSize = 20;
       loadLock2 = new object();
       canRaiseChanges = true;
       faceViewModelList = new ObservableCollection<UnidentifiedFaceViewModel>();
       pendingFaceIndex = 0;
       Title = Strings.Unknown_Title;
       this.thumbnailService = thumbnailService;
       viewModelLoader = mvxViewModelLoader;
       this.libraryService = libraryService;
       this.recentlyUsedPeopleService = recentlyUsedPeopleService;
       this.popularPeopleService = popularPeopleService;
       this.dialogService = dialogService;
       imageService = nordetiaImageService;
       licenseManager = licenseManagerService;
       topNavViewModelType = typeof(CommonTopNavViewModel);
   }

   /// <summary>
   /// Subscriptions made here are undone in ViewDisappearing, so each appear and disappear pair
   /// leaves no extra LibraryAdded handler behind.
   /// </summary>
   public override void ViewAppeared()
   {
       base.ViewAppeared();
       
       
       NavigationService.Navigate(peopleCountPane);
       
      photoDetailsPane.parent = this;

      libraryService.LibraryAdded += OnLibraryAdded;

      // Clears the three outcome flags that the window handler sets on Add, Remove and Reset, so
      // the new visit does not start with the last visit's outcome.
      selectedClusterInfo.IsItemAssigned = false;
      selectedClusterInfo.IsItemOperationReset = false;
      selectedClusterInfo.IsItemOperationRemove = false;
   }

   private void OnLibraryAdded(object? a, EventArgs b)
   {
       IsNavigateToSettingsPromptDisplayed = false;
   }

   /// <summary>
   /// Each Clear method unhooks its handler before Dispose and then nulls the field. A second call
   /// finds null and does nothing, and no later event from the disposed object reaches this view
   /// model. The window is cleared before the view.
   /// </summary>
   private void ClearLoneFaceView()
   {
       ClearUnclusteredFaceWindow();

       if (loneFaces is not null)
       {
           loneFaces.CollectionChanged -= OnUnidentifiedFacesViewChanged;
           loneFaces.Dispose();
           loneFaces = null;
       }
   }
   
   private void ClearPersonCollectionView()
   {
       if (clusterViews is not null)
       {
           clusterViews.CollectionChanged -= OnTrackedPeopleCollectionChanged;
           clusterViews.Dispose();
           clusterViews = null;
       }
   }

   /// <summary>
   /// This view has no handler to unhook here. The window built over it at
   /// CreateCurrentClusterFaceWindow is cleared first.
   /// </summary>
   private void ClearClusterFaceView()
   {
       logger.Trace($"[CalculateForType] Unregistering event(_unidentifiedFacesCollectionView)");
       ClearCurrentClusterFaceWindow();

       if (allFaces is not null)
       {
           allFaces.Dispose();
           allFaces = null;
       }
   }
   
   private void ClearSavedForLaterFaceView()
   {
       ClearSavedForLaterFaceWindow();

       if (savedForLaterFaces is not null)
       {
           savedForLaterFaces.CollectionChanged -= OnSavedForLaterFacesViewChanged;
           savedForLaterFaces.Dispose();
           savedForLaterFaces = null;
       }
   }
   
   private void ClearCurrentClusterFaceWindow()
   {
       logger.Trace($"[CalculateForType] Unregistering event (UnidentifiedFacesInCurrentClusterViewWindow)");
       if (currentClusterFaceWindow is not null)
       {
           currentClusterFaceWindow.CollectionChanged -= UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged;
           currentClusterFaceWindow.Dispose();
           currentClusterFaceWindow = null;
       }
   }
   
   private void ClearUnclusteredFaceWindow()
   {
       if (loneFacesWindow is not null)
       {
           loneFacesWindow.CollectionChanged -= UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged;
           loneFacesWindow.Dispose();
           loneFacesWindow = null;
       }
   }
   
   private void ClearSavedForLaterFaceWindow()
   {
       if (savedForLaterFacesWindow is not null)
       {
           savedForLaterFacesWindow.CollectionChanged -= UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged;
           savedForLaterFacesWindow.Dispose();
           savedForLaterFacesWindow = null;
       }
   }

   /// <summary>
   /// This is async void, so any exception not caught here would not reach a caller. The catch
   /// block logs it and shows the error pane instead.
   /// </summary>
   public override async void ViewAppearing()
   {
      try
      {
          // The three counts are read once, before the wait loop. The loop's early-exit test
          // compares this fixed snapshot with the CommonStatistics totals.
          int faceCount = await ProcessingQueue.DaoV2.GetUnidentifiedFacesForAllLibrariesNoTracking()
              .Where(x => x.FaceType == FaceTypeEnum.Jpeg)
              .CountAsync();

          int photoCount = await ProcessingQueue.DaoV2.GetUntaggedImagesForAllLibrariesNoTracking()
              .CountAsync();

          int unclusteredFaceCount = await ProcessingQueue.DaoV2.GetUnidentifiedFacesForAllLibrariesNoTracking()
              .Where(x => x.FaceType == FaceTypeEnum.Jpeg && x.ClusterId == null)
              .CountAsync();

          var localResults = await ProcessingQueue.DaoV2.GetLibrariesAsync(includeSubRecords: true);
          var localFetched = localResults.ToList();

          // Polls every 100 ms until NotInWaitingScreen. The exit test is only checked once the
          // counter passes 600: it first holds on the 602nd pass, after about 60.1 s of delay.
          // From then on the loop breaks early only if libraries exist, no faces are unclustered
          // and both counts have reached the totals. Otherwise it keeps polling.
          int boundedLoops = 0;
          while (!NotInWaitingScreen)
          {
              if (boundedLoops++ > 600)
              {
                  if (localFetched.Count > 0 &&
                      unclusteredFaceCount == 0 &&
                      faceCount >= CommonStatistics.FacesCountTotal &&
                      photoCount >= CommonStatistics.ImagesCountTotal)
                  {
                      break;
                  }
              }

              await Task.Delay(100);
          }

          // This is true when the loop ended because NotInWaitingScreen became true. It is false
          // when the loop broke out early.
          IsProcessingInProgress = NotInWaitingScreen;
          IsProcessingComplete = false;

          // With no libraries, the method loads the lone-face classification if it is not already
          // shown, refreshes the counts and returns without turning on the local-people mode.
          if (localFetched.Count == 0)
          {
              if (IsDisplayingLoneFaces == false)
              {
                  await LoadLoneClassification();
              }

              await UpdateContextCounts();
              return;
          }

          // With at least one library, lone-face mode is switched off, with a count refresh, and
          // local people are shown.
          if (IsDisplayingLoneFaces == true)
          {
              IsDisplayingLoneFaces = false;
              await UpdateContextCounts();
          }

          IsDisplayingLocalPeople = true;
      }
      catch (Exception e)
      {
          logger.Error(e);
          IsDisplayingErrorPane = true;
      }
   }

   /// <summary>
   /// Each window is cleared before the view it reads from. Repeated clears are no-ops because each
   /// field is nulled.
   /// </summary>
   public override void ViewDisappearing()
   {
       logger.Trace($"[ViewDisappearing]");
       base.ViewDisappearing();

       ClearCurrentClusterFaceWindow();
       ClearClusterFaceView();
       ClearPersonCollectionView();
       ClearUnclusteredFaceWindow();
       ClearLoneFaceView();
       ClearSavedForLaterFaceWindow();
       ClearSavedForLaterFaceView();

       // Unhooks all four chooser events before dropping the pane, so the pane cannot call back
       // into this view model.
       if (PersonChooserPane is not null)
       {
           PersonChooserPane.Cancelled -= OnPersonChooserCancelled;
           PersonChooserPane.AssignRequested -= OnPersonChooserAssignRequested;
           PersonChooserPane.CreateNewPersonRequested -= OnPersonChooserCreateNewPersonRequested;
           PersonChooserPane.DeleteRequested -= OnPersonChooserDeleteRequested;
           PersonChooserPane = null;
       }
       libraryService.LibraryAdded -= OnLibraryAdded;
   }

   /// <summary>
   /// Clearing first keeps at most one window, and one handler, alive at a time.
   /// </summary>
   private void CreateCurrentClusterFaceWindow()
   {
       logger.Trace($"[CalculateForType] Unregistering event (UnidentifiedFacesInCurrentClusterViewWindow) #2");
       ClearCurrentClusterFaceWindow();

       // The helper returns a page index. The window starts at page times page size. For example,
       // with MaxFaceDisplayed 20 and top 2, it shows faces 40 to 59 of allFaces.
       int top = SelectionIndexHelper.FindFaceSlotIndex(currentPage, MaxFaceDisplayed, ScreenSizeChanged, SelectedFaces, excludedFaces, allFaces);
       currentClusterFaceWindow = new EntityCollectionViewWindow<TrackedFace>(allFaces, MaxFaceDisplayed, (top * MaxFaceDisplayed));
       
       // The current page is set to the page the window was actually built on.
       currentPage = top;
       currentClusterFaceWindow.CollectionChanged += UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged;
   }
   
   /// <summary>
   /// This callback handles display of the unidentified faces to the view.
   /// </summary>
   private void UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
   {
       // The handler does nothing while lone faces are displayed.
       bool navigateNextFace = false;

       if (IsDisplayingLoneFaces == false)
       {
           if (logger.IsTraceEnabled)
           {
               logger.Trace($"[CalculateForType] UnidentifiedFacesInCurrentClusterViewWindow changed");
               logger.Trace($"[CalculateForType] e.Action = {e.Action}; e.NewItems?.Count = {e.NewItems?.Count}; e.NewStartingIndex = {e.NewStartingIndex}; e.OldItems?.Count = {e.OldItems?.Count}; e.OldStartingIndex = {e.OldStartingIndex}");
               logger.Trace($"[CalculateForType] _currentClusterCollectionView.Count = {allFaces.Count}");

           }
           
           try
           {
               switch (e.Action)
               {
                   case NotifyCollectionChangedAction.Add:
                   {
                       for (int i = 0; i < e.NewItems.Count; i++)
                       {
                           // Blocks on the async creation so that items are inserted in order
                           // within this event.
                           var curr = (TrackedFace)e.NewItems[i];
                           var vm = CreateViewModelAsync(curr).Result;
                           long faceId = vm.Face.Id;
                           if (faceViewModelsById.ContainsKey(faceId))
                           {
                               faceViewModelsById[vm.Face.Id] = vm;
                           }
                           else
                           {
                               faceViewModelsById.Add(faceId, vm);
                           }
                           
                           // Offsetting by NewStartingIndex keeps a multi-item add in order. For
                           // example, a start of 5 with two items inserts at 5 and then 6.
                           UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, vm); 
                       }
                       
                   }
                       break;
                   case NotifyCollectionChangedAction.Remove:
                   {
                       // Walks from the highest index down so that each RemoveAt does not shift
                       // indexes still to be visited. For example, a start of 3 with two items
                       // removes index 4, then index 3.
                       for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                       {
                           var vm = UnidentifiedFaceViewModels[i];
                           RemoveFaceFromView(vm);
                           UnidentifiedFaceViewModels.RemoveAt(i);
                       }

                       // An empty cluster flags a removal and asks to move on to the next face. If
                       // the cluster still has faces but the displayed list is now empty,
                       // HandleStateAsync is posted to run after this handler returns.
                       if (allFaces.Count <= 0)
                       {
                           navigateNextFace = true;
                           selectedClusterInfo.IsItemOperationRemove = true;
                       }
                       else
                       {
                           if (UnidentifiedFaceViewModels.Count == 0)
                           {
                               SynchronizationContext.Current.Post(HandleStateAsync, null);
                           }
                       }
                   }
                       break;
                   case NotifyCollectionChangedAction.Reset:
                   {
                       // Reset is handled only while the workspace is active.
                       if (isActive)
                       {
                           selectedClusterInfo.IsItemAssigned = false;
                           selectedClusterInfo.IsItemOperationRemove = false;
                           selectedClusterInfo.IsItemOperationReset = true;

                           if (IsDisplayingLoneFaces == false)
                           {
                               // A lifted comparison with a null index is false. With 5 clusters,
                               // b is 4, so an index of 4 or more moves on to the next face.
                               int? a = selectedClusterInfo.Index;
                               int b = clusterViews.Count - 1;
                               if (a >= b 
                                   && a != null)
                               {
                                   navigateNextFace = true;
                               }
                               else
                               {
                                   // When the cluster is empty and every face in the cached global
                                   // count is saved for later, the workspace switches to
                                   // saved-for-later mode. It also zeroes the cache and rebuilds
                                   // the person view.
                                   if (allFaces.Count == 0
                                       && savedForLaterFaces.Count > 0 
                                       && savedForLaterFaces.Count == cachedGlobalFaceCount)
                                   {
                                       IsDisplayingSavedForLaterFaces = true;
                                       IsDisplayingLoneFaces = false;
                                       navigateNextFace = true;
                                       cachedGlobalFaceCount = 0;
                                       
                                       CreatePersonCollectionView();
                                   } 
                                   else
                                   {
                                       // The views are refreshed when nothing is cached yet or the
                                       // cluster still has faces. A reload happens only when the
                                       // global count has not dropped below the cached one.
                                       if (cachedGlobalFaceCount == 0 || allFaces.Count > 0)
                                       {
                                           RefreshFaceViewsAsync().Wait();
                                       }
                                       else if (cachedGlobalFaceCount <= peopleCountPane.GlobalUnidentifiedFacesCount)
                                       {
                                           ReloadViewAsync().Wait();
                                       }

                                       // The current global count is cached for comparison at the
                                       // next Reset.
                                       cachedGlobalFaceCount = peopleCountPane.GlobalUnidentifiedFacesCount;
                                   }
                               }
                               
                               
                               
                           }
                       }
                   }
                       break;
                   case NotifyCollectionChangedAction.Replace:
                       break;
                   // Replace is ignored. Any other action, such as Move, rebuilds the face views.
                   default:
                       RefreshFaceViewsAsync().Wait();
                       break;
               }
           }
           catch (Exception ex)
           {
               // On any failure while mirroring, the error is logged and the face views are
               // rebuilt fully rather than left partly updated.
               logger.Error(ex, "[CalculateForType] Failed to update the unidentified faces");

               RefreshFaceViewsAsync().Wait();
               
           }
           
           // These properties depend on the list and the mode flags. They are raised after every
           // action, including after a failure, and then the count pane is updated.
           RaisePropertyChanged(() => DisplayingText);
           RaisePropertyChanged(() => HasSelectedFaces);
           RaisePropertyChanged(() => ShowPaging);
           RaisePropertyChanged(() => CanShowMorePrevious);
           RaisePropertyChanged(() => CanShowMoreNext);
           RaisePropertyChanged(() => IsDisplayingLocalPeople);
           RaisePropertyChanged(() => IsDisplayingLoneFaces);
           RaisePropertyChanged(() => IsDisplayingGlobalPeople);
           RaisePropertyChanged(() => IsDisplayingSavedForLaterFaces);
           
           peopleCountPane.UpdateCount();
           
           // Posting defers the navigation until after the window has finished raising this event.
           if (navigateNextFace)
           {
               SynchronizationContext.Current.Post(HandleResumeAsync, null);
           }
       }
   }

   /// <summary>
   /// Rebuilds the person view, clearing the previous one first so that only one handler stays
   /// attached.
   /// </summary>
   private void CreatePersonCollectionView()
   {
       logger.Trace($"[CalculateForType] Unregistering event (LocalPeopleCollectionView)");
       ClearPersonCollectionView();
       
       // The filter keeps people who have at least one face, and also those whose Name equals the
       // literal in the filter.
       clusterViews =
           new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, 
               x => x.Faces.Any() || x.Name == "");
       clusterViews.CollectionChanged += OnTrackedPeopleCollectionChanged;
       
       // Sorts by face count, most first, with ties broken by name in ascending order. For
       // example, a person with 3 faces comes before one with 1, and two people with 2 faces are
       // ordered by name.
       clusterViews.SortDescriptions.Add(new SortDescription("Faces.Count", ListSortDirection.Descending));
       clusterViews.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
   }
}
