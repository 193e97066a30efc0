using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using SortDescription = Nordetia.Core.Collections.SortDescription;
using ListSortDirection = Nordetia.Core.Collections.ListSortDirection;

namespace Nordetia.ViewModels;

public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewer.PhotoViewerInfoTabViewModelParams>
{
    public MvxCommand ToggleGeocoordinatesDisplayCommand => toggleGeocoordinatesDisplayCommand ?? (toggleGeocoordinatesDisplayCommand = new MvxCommand(ResetEditState));

    #region Display Commands

    public MvxCommand ClearLocationFilterCommand => clearLocationFilterCommand ?? (clearLocationFilterCommand = new MvxCommand(LoadKeywordsAsync));

    #endregion

    public PhotoViewerInfoTabViewModel (
        IKeywordService keywordService,
        ILocationApi locationApi,
        IDialogService dialogService,
        INordetiaImageService nordetiaImageService,
        ILicenseManagerService licenseManagerService)
    {

        // store the image information for this image
        images = new List<NordetiaImage>();

        batchTaggingMode = false;

        editAllMode = false;

        associatedKeywords = new MvxObservableCollection<CommonKeywordItemViewModel>();

        allKeywords = new MvxObservableCollection<CommonKeywordItemViewModel>();

        allKeywordStrings = new MvxObservableCollection<string>();

        displayAllKeywords = false;

        filteredLocations = new MvxObservableCollection<string>();

        suggestedLocations = new MvxObservableCollection<MapDisplayComponents>();

        isConnectedToInternet = true;

        this.keywordService = keywordService;
        this.locationApi = locationApi;
        this.dialogService = dialogService;
        imageService = nordetiaImageService;

        licenseManager = licenseManagerService;

    }


    #region MvxViewModel Methods

    public override void Prepare (PhotoViewer.PhotoViewerInfoTabViewModelParams parameters)
    {

        // build the metadata editor view model
        images.Clear();
        images.AddRange(parameters.Images);

        EditAllMode = parameters.EditAllMode;
        BatchTaggingMode = parameters.BatchTaggingMode;

        Parent = parameters.Parent;

        // continue with the base functionality
        base.Prepare();

    }

    protected override MvxInpcInterceptionResult InterceptRaisePropertyChanged (PropertyChangedEventArgs changedArgs)
    {

        // handle the property
        string propertyName = changedArgs.PropertyName;

        // check for dispose
        if (propertyName.Equals(nameof(IsDisposed)))
        {

            InvokeOnMainThread(() =>
           {

               // dispose of custom collection changed expressions
               allKeywordsView.CollectionChanged -= AllKeywordsView_CollectionChanged;

               // trigger disposed
               TriggerDisposeRequested();
           }, true);
        }

        if (propertyName.Equals(nameof(Language.System.InfoTab.DefaultLocationNotification)))
        {
            DisplaySuggestedLocationPopup = false;
        }

        return base.InterceptRaisePropertyChanged(changedArgs);
    }

    #endregion

    #region Methods

    public void UpdateParameter (NordetiaImage nordetiaImage)
    {

        // save any pending changes
        if (GetSelectedImage() is not null) SaveAllMetadata();

        // syncronize the image
        SetSelectedImage(images.FirstOrDefault(image => image.Id.Equals(nordetiaImage.Id)));
        DisposeAssociatedKeywordsView();

        LocationSearchField = null;
        LocationInfo = null;

        SetIsInitialized(false);
    }

    // this must be called after async tasks that modify 
    // metadata or keywords - the background dependant properties
    // are not updated before the foreground message is sent
    public void NotifyPresenters (MetadataSections sections)
    {
        Parent.NotifyMetadataChanged(GetSelectedImage(), sections);
    }

    public override void ViewDisappearing ()
    {

        base.ViewDisappearing();

        // save any pending changes
        SaveAllMetadata();

        // make sure all grid view collection filters are cleared
        DisposeAllKeywordsView();
        DisposeAssociatedKeywordsView();
    }

    public void SaveAllMetadata()
    {
        SynchronizationContext.Current.Post(RefreshImageInfoAsync, null);

        SaveDescriptionAsync();
    }

    public ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> GetEffectiveKeywords()
    {
        // this method should return the list of associated keywords - not from a database query, but based on the pre-selected items in the view collection
        var pseudoAssociatedKeywords = new Dictionary<long, TrackedNordetiaImageKeyword>();

        // batch tagging only supports one image at a time now, so we should have only one item in this list
        if (BatchTaggingMode || EditAllMode)
        {
            // just one NordetiaImage to save into, the first that is supplied for saving
            var tempImage = GetImages().First();

            // use the change list that we have - these are the *common* tags from all the selections
            var commonExisting = GetImages().Select(GetKeywordIdsForImage).Intersect().ToList();

            // because this is multi-image related, we still only require a NordetiaImageKeyword without any evaluation, as all have the same exisiting tags
            pseudoAssociatedKeywords = NordetiaDataProvider.ImageKeywords.Where(p => commonExisting.Any(q => q == p.Value.KeywordId))
                                                                    .Select(p => p.Value)
                                                                    .DistinctBy(p => p.Id)
                                                                    .ToDictionary(p => p.Id, p => p);
        }
        else if (GetSelectedImage() is not null)
        {
            pseudoAssociatedKeywords = NordetiaDataProvider.ImageKeywords.Where(IsKeywordForCurrentImage)
                                                                    .Select(p => p.Value)
                                                                    .ToDictionary(p => p.Id, p => p);
        }

        return new ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword>(pseudoAssociatedKeywords);
    }

    private Task UpdateSelectedKeywordsAsync()
    {
        InvokeOnMainThread(ClearKeywordStrings, true);

        foreach (TrackedKeyword keyword in allKeywordsView)
        {
            InvokeOnMainThread(() => AllKeywordStrings.Add(keyword.Text), true);
        }

        return Task.CompletedTask;
    }

    private void AllKeywordsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (logger.IsDebugEnabled)
        {
            logger.Debug($"The keyword cache view collection was modified.");
            logger.Debug($"iAction.{e.Action}.iNewItems.{e.NewItems?.Count}.iNewStartingIndex.{e.NewStartingIndex}.iOldItems.{e.OldItems?.Count}.iOldStartingIndex.{e.OldStartingIndex}");
            logger.Debug($"aDisplayedKeywords.{AllKeywords.Count}");
        }

        try
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
                    {
                        // add item(s) to associated keywords
                        for (var i = 0; i < e.NewItems.Count; i++)
                        {
                            // get the new keyword
                            var trackedKeyword = (TrackedKeyword)e.NewItems[i];
                            var keywordViewModel = CreateKeywordViewModelAsync(trackedKeyword).Result;

                            // if this is a new first item, we need to reset the display
                            if (!AllKeywords.Any() && allKeywordsView.Count > 0)
                            {
                                CancelPendingWork();
                                RefreshKeywordCollections();
                                break;
                            }
                            else
                            {
                                // insert at the proper index (insert is bounded)
                                AllKeywords.Insert(i + e.NewStartingIndex, keywordViewModel);
                            }

                            AllKeywordStrings.Insert(i + e.NewStartingIndex, trackedKeyword.Text);
                        }
                    }

                    break;
                }

                case NotifyCollectionChangedAction.Remove:
                {
                    // there should be only one item yielded from the view
                    for (var i = e.OldStartingIndex;
                         i < (e.OldStartingIndex + e.OldItems.Count);
                         i++)
                    {
                        // if this is a new first item, we need to reset the display
                        if (!AllKeywords.Any() && allKeywordsView.Count > 0)
                        {
                            CancelPendingWork();
                            RefreshKeywordCollections();
                            break;
                        }
                        else
                        {
                            AllKeywords.RemoveAt(e.OldStartingIndex);
                        }

                        AllKeywordStrings.RemoveAt(e.OldStartingIndex);
                    }

                    break;
                }

                case NotifyCollectionChangedAction.Replace:
                {
                    break;
                }

                default:
                {
                    RefreshKeywordCollections();
                    ReloadKeywordsAsync2();

                    break;
                }
            }

        }
        catch (Exception exc)
        {
            logger.Error(exc, $"A problem occurred while processing a change to the keywords cache.");
            RefreshKeywordCollections();
        }

    }

    private PhotoViewerKeywordViewModel FindOrCreateKeywordViewModel (Keyword keyword, bool? selected = null)
    {
        PhotoViewerKeywordViewModel viewModel =
            AllKeywords.Where(view => view.Keyword.Equals(keyword)).FirstOrDefault() as
                PhotoViewerKeywordViewModel ??
            AssociatedKeywords.Where(view => view.Keyword.Equals(keyword)).FirstOrDefault() as
                PhotoViewerKeywordViewModel ??
            new PhotoViewerKeywordViewModel(keyword, this);

        if (selected.HasValue && viewModel.Selected != selected.Value)
            viewModel.Selected = selected.Value;

        return viewModel;
    }

    private async Task<PhotoViewerKeywordViewModel> CreateKeywordViewModelAsync (TrackedKeyword trackedKeyword, bool? selected = null)
    {
        PhotoViewerKeywordViewModel viewModel =
            AllKeywords.Where(view => view.Keyword.Equals(trackedKeyword.Model)).FirstOrDefault() as
                PhotoViewerKeywordViewModel ??
            AssociatedKeywords.Where(view => view.Keyword.Equals(trackedKeyword.Model)).FirstOrDefault() as
                PhotoViewerKeywordViewModel ??
            new PhotoViewerKeywordViewModel(trackedKeyword, this);

        if (selected.HasValue && viewModel.Selected != selected.Value)
            viewModel.Selected = selected.Value;

        return viewModel;
    }

    private async Task<PhotoViewerKeywordViewModel> CreateImageKeywordViewModelAsync (TrackedNordetiaImageKeyword trackedNordetiaImageKeyword, bool? selected = null)
    {
        PhotoViewerKeywordViewModel viewModel =
            AllKeywords.FirstOrDefault(view => view.Keyword.Equals(trackedNordetiaImageKeyword.Keyword.Model)) as
                PhotoViewerKeywordViewModel ??
            AssociatedKeywords.FirstOrDefault(view => view.Keyword.Equals(trackedNordetiaImageKeyword.Keyword.Model)) as
                PhotoViewerKeywordViewModel ??
            new PhotoViewerKeywordViewModel(trackedNordetiaImageKeyword, this);

        if (selected.HasValue && viewModel.Selected != selected.Value)
            viewModel.Selected = selected.Value;

        return viewModel;
    }

    /// <summary>
    /// Refreshes the collections for the all keywords and the associated keywords
    /// Useful after a save operation where keywords might be removed, or when
    /// switching between viewing the all keywords grid, and the keywords on an image
    /// </summary>
    private Task RefreshKeywordCollections()
    {
        // clear current items
        InvokeOnMainThread(ClearKeywords, true);
        InvokeOnMainThread(ClearKeywordStrings, true);

        using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
        {
            // recreate our trackers
            foreach (TrackedKeyword keyword in allKeywordsView)
            {
                InvokeOnMainThread(() =>
                {
                    AllKeywords.Add(new CommonKeywordItemViewModel(keyword, Parent));
                    AllKeywordStrings.Add(keyword.Text);
                }, true);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Toggles all keywords, repopulating the collections when they are shown or empty
    /// </summary>
    private void ToggleDisplayAllKeywords ()
    {
        DisplayAllKeywords = !DisplayAllKeywords;

        if (DisplayAllKeywords || !AllKeywords.Any())
        {
            RefreshKeywordCollections();
        }
    }

    private Task StartKeywordSearch()
    {
        CancelPendingWork();

        var source = new CancellationTokenSource();
        cancellationSource = source;

        Task.Run(async () =>
        {
            if (!source.IsCancellationRequested)
                await RefreshKeywordsAsync2();
        }, cancellationSource.Token);

        return Task.CompletedTask;
    }

    private void ApplyKeywordFilter (string filter)
    {
        allKeywordsView = string.IsNullOrEmpty(filter)
                            ? new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords, k => true)
                            : new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords, k => k.Text.Contains(filter, StringComparison.OrdinalIgnoreCase));

        allKeywordsView.SortDescriptions.Add(new SortDescription("", ListSortDirection.Ascending));
        allKeywordsView.CollectionChanged += AllKeywordsView_CollectionChanged;
    }

    #endregion
}
