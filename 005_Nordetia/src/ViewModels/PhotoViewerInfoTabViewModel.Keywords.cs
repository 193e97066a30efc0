/*
 * Keeps the list of view models for the keywords attached to the current images in step with
 * changes to an underlying keyword collection. Added and removed entries are mirrored one by one,
 * each addition being looked up through the keyword service inside a read-only database scope.
 * Other change kinds, and any failure, fall back to regathering and reloading every keyword. The
 * same code also detaches keywords or the location from the images returned by GetImageIds, by
 * running commands through CommandManager.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading.Tasks;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Imaging.EXIF;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Managers;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using System.Collections.Immutable;
using Nordetia.Core.Messaging;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;
using Nordetia.Core.Utils;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EntityFrameworkCore.DbContextScope.Interfaces;
using Nordetia.Core.Constants;
using Nordetia.Core.Imaging.Shell;
using Nordetia.Core.Interfaces;
using Nordetia.Core.Logging;
using Nordetia.Core.Services.Scope.Factory;
using Nordetia.Core.Validation;
using Nordetia.Utils;
using Nordetia.ViewModels.Constants;
using Address = Nordetia.Core.Imaging.Metadata.Address;

namespace Nordetia.ViewModels
{
	public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
	{
		/// <summary>
		/// Replace events leave AssociatedKeywords unchanged, while Move and Reset trigger a full
		/// rebuild. The property change notifications at the end run on every path, including after
		/// an error.
		/// </summary>
		private async void AssociatedKeywords_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (logger.IsDebugEnabled)
			{
				logger.Debug($"[enter] PhotoViewerInfoTabViewModel.AssociatedKeywords_OnCollectionChanged()");
				logger.Debug($"e.Action: {e.Action}, e.NewItems.Count: {e.NewItems?.Count}, e.NewStartingIndex: {e.NewStartingIndex}, e.OldItems.Count: {e.OldItems?.Count}, e.OldStartingIndex: {e.OldStartingIndex}");
				logger.Debug($"Keywords.Count: {AllKeywords.Count}");
			}

			try
			{
				NotifyCollectionChangedAction action = e.Action;
				switch (action)
				{
					case NotifyCollectionChangedAction.Add:
					{
						for (int i = 0; i < e.NewItems.Count; ++i)
						{
							// The cast assumes that the source collection holds only
							// TrackedNordetiaImageKeyword items.
							TrackedNordetiaImageKeyword tag = (TrackedNordetiaImageKeyword) e.NewItems[i];
							using (var dbContextScope = DbContextScopeFactory.CreateReadOnly())
							{
								// Awaits the lookup inside the read-only scope, so the lookup
								// finishes before the scope is disposed. Each new item goes at its
								// offset from NewStartingIndex, e.g. two items from index 3 land
								// at 3 and 4.
								var associatedKeywordViewModel = await CreateImageKeywordViewModelAsync(tag, true);
								AssociatedKeywords.Insert(i + e.NewStartingIndex, associatedKeywordViewModel);
							}
						}
					}
						break;

					case NotifyCollectionChangedAction.Remove:
					{
						// RemoveAt shifts later items down, so each removal is made at
						// OldStartingIndex.
						for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; ++i)
						{
							CommonKeywordItemViewModel keyword = AssociatedKeywords[e.OldStartingIndex];
							// Each view model is deselected before it is dropped from the list.
							keyword.Selected = false;
							AssociatedKeywords.RemoveAt(e.OldStartingIndex);
						}
					}
						break;

					case NotifyCollectionChangedAction.Replace:
						break;

					// Move and Reset carry no usable item offsets, so the keywords are gathered
					// and reloaded from scratch.
					default:
						await GatherAndUpdateTaggableKeywordsAsync();
						await ReloadKeywordsAsync2();
						break;
				}
			}
			catch (Exception ex)
			{
				// A failure part way through an add or remove can leave AssociatedKeywords half
				// updated, so the same full rebuild as the default case overwrites it.
				logger.Error(ex, $"Error occurred while responding to keyword collection changed event.");

				await GatherAndUpdateTaggableKeywordsAsync();
				await ReloadKeywordsAsync2();
			}

			await RaisePropertyChanged(nameof(KeywordsTreeRoot));
			await RaisePropertyChanged(nameof(AllKeywords));
		}

		private async Task SelectLocationClick(object parameters)
		{
			// Detaches the location from every image in GetImageIds, then clears the coordinate
			// display, the search text and the location info.
			await CommandManager.Execute(new DisassociateLocationFromImageCommand(GetImageIds()));

			DisplayGeocoordinates = false;
			LocationSearchField = string.Empty;
			LocationInfo = null;
		}

		/// <summary>
		/// A null keyword skips the detach command, but the keywords are still saved.
		/// </summary>
		private async Task RemoveKeywordAsync(Keyword keyword)
		{
			if (keyword != null)
				await CommandManager.Execute(new DisassociateKeywordFromImageCommand(keyword.Id, GetImageIds()));

			await SaveKeywordsAsync();
		}

		private async Task RemoveSelectedKeyword(PhotoViewerKeywordViewModel viewModel)
		{
			await RemoveKeywordAsync(viewModel.Keyword);
		}

		/// <summary>
		/// Fetches the keyword through the tracked image link's KeywordId and passes it with the
		/// optional selected flag to FindOrCreateKeywordViewModel.
		/// </summary>
		private async Task<PhotoViewerKeywordViewModel> CreateImageKeywordViewModelAsync(TrackedNordetiaImageKeyword trackedNordetiaImageKeyword, bool? selected = null)
		{
			var userKeyword = await keywordService.FindAsync(trackedNordetiaImageKeyword.KeywordId);
			return FindOrCreateKeywordViewModel(userKeyword, selected);
		}

		/// <summary>
		/// Same as CreateImageKeywordViewModelAsync, but it looks the keyword up by the tracked
		/// keyword's own Id.
		/// </summary>
		private async Task<PhotoViewerKeywordViewModel> GetKeywordViewModelFromTrackedKeyword(TrackedKeyword trackedKeyword, bool? selected = null)
		{
			var userKeyword = await keywordService.FindAsync(trackedKeyword.Id);
			return FindOrCreateKeywordViewModel(userKeyword, selected);
		}
	}
}
