/*
 * Loads and edits the metadata shown on a photo viewer's info tab: location, keywords, date,
 * description and title. The one-time load closes the view when no image is selected. Otherwise it
 * resolves a location from the stored address or GPS coordinates, refreshes the displayed fields
 * and saves keywords. The edit handlers check whether a field changed, record it as applied and
 * run a change command over the selected image ids through the command manager. The location and
 * keyword entry handlers turn user text into address lookups and new tags.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Properties;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;
using Nordetia.ViewModels.Resources;
using Nordetia.Windows.Core;
using Colors = System.Windows.Media.Colors;
using ILogger = NLog.ILogger;

namespace Nordetia.ViewModels
{
    public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
    {
        private async Task LoadImageLocationAsync()
        {
            // The flag is set before InitializeAsync is awaited, so a second call during
            // initialization returns at once instead of loading twice.
            if (!GetIsInitialized())
            {
                SetIsInitialized(true);
                await InitializeAsync();

                // With no selected image there is nothing to show, so the view closes itself and
                // skips the refreshes below.
                if (GetSelectedImage() == null)
                {
                    await NavigationService.Close(this);
                    return;
                }

                var address = EntityExtensions.BuildAddress(GetSelectedImage());

                // A valid address with stored coordinates is used without a network call. A valid
                // address without coordinates is looked up forward. An invalid address falls back
                // to reverse lookup only when both latitude and longitude are present; otherwise
                // LocationInfo is left as it was.
                if (address.IsValidAddress)
                {
                    if (!GetSelectedImage().GpsLatLocation.HasValue || !GetSelectedImage().GpsLonLocation.HasValue)
                    {
                        try
                        {
                            var searchResults = await locationApi.NormalizeAddress(address.ToString());

                            // Only the first search result is used; a null or empty result leaves
                            // LocationInfo and the connection flag unchanged.
                            if (searchResults != null && searchResults.Any())
                            {
                                IsConnectedToInternet = true;
                                LocationInfo = MapDisplayComponents.FromNominatimSearchResponseItem(searchResults.First());
                            }
                        }
                        catch (Exception error)
                        {
                            // Lookup failures are logged and swallowed, so the refreshes below
                            // still run.
                            logger.Error(error, Strings2.StringTable.GetResourceString(239356));
                        }
                    }
                    else
                    {
                        LocationInfo = MapDisplayComponents.FromImageAddressAndCoordinates(
                            GetSelectedImage().GpsLatLocation.Value, GetSelectedImage().GpsLonLocation.Value, address);
                        IsConnectedToInternet = true;
                    }
                }
                else if (GetSelectedImage().GpsLatLocation.HasValue && GetSelectedImage().GpsLonLocation.HasValue)
                {
                    var reverseLookup = await locationApi.ReverseLookup(
                        GetSelectedImage().GpsLatLocation.Value, GetSelectedImage().GpsLonLocation.Value);

                    // A null reverse lookup result is read as being offline.
                    if (reverseLookup == null)
                    {
                        IsConnectedToInternet = false;
                    }
                    else
                    {
                        LocationInfo = MapDisplayComponents.FromNominatimReverseLookupResponse(reverseLookup);
                        IsConnectedToInternet = true;
                    }
                }

                // These refreshes run whenever an image is selected, even when no location was
                // resolved.
                RefreshLocation();
                RefreshTitle();
                RefreshDescription();
                RefreshDate();
                await SaveKeywordsAsync();
            }
        }

        private async Task EnterKeywordCommandAction()
        {
            // Trimming happens after the null-or-empty check, so " sea " becomes "sea".
            var trimmedKeyword = string.IsNullOrEmpty(KeywordSearchField) ? null : KeywordSearchField.Trim();

            if (trimmedKeyword != null)
            {
                await AddTagAsync(trimmedKeyword);
                // The field is cleared only after the tag has been added.
                KeywordSearchField = "";
            }
        }

        private async Task EnterLocationCommandAction()
        {
            if (!string.IsNullOrEmpty(LocationSearchField))
            {
                var locationLookup = await locationApi.NormalizeAddress(LocationSearchField.Trim());

                // A null result means no connection: the user is alerted and the old suggestions
                // stay, because the list is cleared only after this check.
                if (locationLookup == null)
                {
                    IsConnectedToInternet = false;
                    dialogService.AlertDialog(Resources.Strings.NoInternet_AlertMessage);
                    return;
                }

                // An empty result still clears the suggestions and opens the popup with no
                // entries.
                SuggestedLocations.Clear();

                if (locationLookup.Count > 0)
                {
                    foreach (var location in locationLookup)
                    {
                        SuggestedLocations.Add(MapDisplayComponents.FromNominatimSearchResponseItem(location));
                    }
                }

                await RaisePropertyChanged(() => SuggestedLocations);
                DisplaySuggestedLocationPopup = true;
                IsConnectedToInternet = true;
            }
        }

        private async Task LoadAssociatedKeywords()
        {
            AssociatedKeywords.Clear();

            // A read-only scope stays open while every keyword view model is built.
            using (var dbContextScope = DbContextScopeFactory.CreateReadOnly())
            {
                // Load all associated keywords
                foreach (var tag in associatedKeywordsView)
                {
                    var newItem = await CreateImageKeywordViewModelAsync(tag, true);
                    AssociatedKeywords.Add(newItem);
                }
            }

            // Notifications are raised once for both AssociatedKeywords and FileTags, after the
            // list is rebuilt.
            await RaisePropertyChanged(() => AssociatedKeywords);
            await RaisePropertyChanged(() => FileTags);
        }

        private async Task UpdateImageDate(bool forceChange = false)
        {
            // forceChange runs the date command even when no change is detected.
            if (IsDateChanged() || forceChange)
            {
                // The applied date is recorded before the command runs, so later change checks
                // start from this value.
                appliedDate = ImageDateField;
                var command = new ChangeImageDateCommand(ImageDateField, GetImageIds());
                await CommandManager.Execute(command);
            }
        }

        private async void UpdateImageDescription()
        {
            if (IsDescriptionChanged())
            {
                // The selected image models are updated in memory first. The command then persists
                // the description for every selected id, and presenters of the Description section
                // are notified last.
                GetSelectedImages()?.ForEach(ApplyDescription);
                appliedDescription = ImageDescriptionField;
                var command = new ChangeImageDescriptionCommand(ImageDescriptionField, GetImageIds());
                await CommandManager.Execute(command);
                NotifyPresenters(MetadataSections.Description);
            }
        }

        private async void UpdateImageTitle()
        {
            if (IsTitleChanged())
            {
                // This follows the same order as the description update: in-memory models first,
                // then the command, then the presenters of the Title section.
                GetSelectedImages()?.ForEach(ApplyTitle);
                appliedTitle = ImageTitleField;
                var command = new ChangeImageTitleCommand(ImageTitleField, GetImageIds());
                await CommandManager.Execute(command);
                NotifyPresenters(MetadataSections.Title);
            }
        }
    }
}
