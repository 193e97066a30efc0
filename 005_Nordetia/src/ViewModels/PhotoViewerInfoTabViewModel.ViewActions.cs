/*
 * Handles the info tab's user actions: switching edit-all mode, applying a chosen location to
 * images, toggling keywords, and building the keyword views. Both edit-all switches set the flag
 * and then run ApplyLocationFilterAsync, which refreshes the shown fields, raises change
 * notifications and saves keywords. A submitted location is written once through a command over
 * all image ids, then copied onto the in-memory image objects so the view matches without a
 * reload. Keyword searching and loading rebuild the keyword views before reloading their contents.
 */
using System;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;

namespace Nordetia.ViewModels
{
	public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
	{
		/// <summary>
		/// The flag is set before the refresh so the refreshed fields and notifications reflect the
		/// new mode.
		/// </summary>
		public async void EnableEditAll()
        {
            EditAllMode = true;
            await ApplyLocationFilterAsync();
        }

        public async void DisableEditAll()
        {
            EditAllMode = false;
            await ApplyLocationFilterAsync();
        }

        public async Task SubmitLocationSearch()
        {
	        // With no location chosen, nothing happens and the suggestion popup stays as it is.
	        if (SelectedLocation != null)
	        {
		        // The command stores the location for every id from GetImageIds; the loops below
		        // only update the loaded objects.
		        await CommandManager.Execute(new AssociateLocationToImageCommand(GetImageIds(), SelectedLocation.Latitude, SelectedLocation.Longitude, SelectedLocation.Address.Country, SelectedLocation.Address.Region, SelectedLocation.Address.City, SelectedLocation.Address.AddressLine));
		        
				LocationInfo = SelectedLocation;
		        
		        foreach(NordetiaImage image in GetImages())
		        {
			        image.GpsLatLocation = SelectedLocation.Latitude;
			        image.GpsLonLocation = SelectedLocation.Longitude;
			        image.AddressCountry = SelectedLocation.Address.Country;
			        image.AddressRegion = SelectedLocation.Address.Region;
			        image.AddressCity = SelectedLocation.Address.City;
			        image.AddressLine = SelectedLocation.Address.AddressLine;
		        }
		        
		        if(GetSelectedImage() != null)
		        {
			        GetSelectedImage().GpsLatLocation = SelectedLocation.Latitude;
			        GetSelectedImage().GpsLonLocation = SelectedLocation.Longitude;
			        GetSelectedImage().AddressCountry = SelectedLocation.Address.Country;
			        GetSelectedImage().AddressRegion = SelectedLocation.Address.Region;
			        GetSelectedImage().AddressCity = SelectedLocation.Address.City;
			        GetSelectedImage().AddressLine = SelectedLocation.Address.AddressLine;
		        }
		        
		        // The search field text comes from a fresh read-only lookup of the selected image,
		        // not from the object just edited in memory.
		        if(GetSelectedImage() != null)
		        using (var context = DbContextScopeFactory.CreateReadOnly())
		        {
			        // GetSelectedImage is null-checked here, as above.
			        NordetiaImage image = await imageService.FindAsync(GetSelectedImage().Id);
			        LocationSearchField = image.ToFormattedLocation();
		        }

		        // Suggestions are cleared and notified so the bound list empties, and the popup is
		        // hidden only after the location refresh.
		        SuggestedLocations.Clear();

		        await RaisePropertyChanged(() => SuggestedLocations);
		        await RaisePropertyChanged(() => IsReadOnly);

		        RefreshLocation();
		        DisplaySuggestedLocationPopup = false;
	        }
        }

        /// <summary>
        /// Selected holds the current association: removal passes the keyword object, adding passes
        /// only its text, and the flag flips after the awaited call.
        /// </summary>
        public async Task ToggleKeyword(PhotoViewerKeywordViewModel keywordViewModel)
        {
            if (keywordViewModel.Selected)
            {
                await RemoveKeywordAsync(keywordViewModel.Keyword);
                keywordViewModel.Selected = false;
            }
            else
            {
                await AddTagAsync(keywordViewModel.Keyword.Text);
                keywordViewModel.Selected = true;
            }
        }

        /// <summary>
        /// The first notification goes out before the four refreshes, the rest after them, and
        /// keywords are saved last.
        /// </summary>
        private async Task ApplyLocationFilterAsync()
        {
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(210892));

            RefreshTitle();
            RefreshDescription();
            RefreshDate();
            RefreshLocation();

            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239498));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239524));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239562));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239594));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(211222));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239650));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(210704));
            await RaisePropertyChanged(StringTable.StringTable.GetResourceString(210676));

            await SaveKeywordsAsync();
        }
        
        /// <summary>
        /// The old view is disposed before the new filter from KeywordSearchField is applied, then
        /// the keywords are reloaded.
        /// </summary>
        public async Task SubmitKeywordSearch()
        {
            DisposeAllKeywordsView();
            ApplyKeywordFilter(KeywordSearchField);
            await ReloadAllKeywordsAsync();
        }
        
        private async Task LoadKeywordViewsAsync()
        {
	        // The filter is set only on the first load, so a filter from a keyword search survives
	        // later loads.
	        if (allKeywordsView == null)
		        ApplyKeywordFilter(null);
	        // A new sorted view is built on each call and the change handler is attached to it.
	        associatedKeywordsView = new EntityCollectionView<TrackedNordetiaImageKeyword>(GetEffectiveKeywords());
	        associatedKeywordsView.SortDescriptions.Add(new SortDescription(StringTable.StringTable.GetResourceString(239694), ListSortDirection.Ascending));
	        associatedKeywordsView.CollectionChanged += AssociatedKeywordsView_CollectionChanged;
	        // Both lists are emptied so entries from an earlier load do not stay alongside the
	        // reloaded ones.
	        AllKeywords.Clear(); AssociatedKeywords.Clear();
            await ReloadKeywordsAsync2();
	        await UpdateSelectedKeywordsAsync();
        }
	}
}
