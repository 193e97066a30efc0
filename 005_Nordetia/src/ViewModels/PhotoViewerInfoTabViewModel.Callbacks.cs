/*
 * Holds the view model's callback handlers, each of which forwards to one other member of the
 * class, along with keyword lookups over NordetiaDataProvider.ImageKeywords and helpers that copy
 * the edit fields onto an image. The async void handlers await their target, but callers cannot
 * await the handlers themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;

namespace Nordetia.ViewModels
{
    public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
    {
        /// <summary>
        /// The object argument is ignored. This handler differs from RefreshImageInfoAsync only in
        /// passing true rather than false to LoadImageInfoAsync.
        /// </summary>
        private async void HandleImageChanged(object o)
        {
            await LoadImageInfoAsync(true);
        }

        private void ReloadInfo()
        {
            SaveTitleAsync();
        }

        private void CommitEdits()
        {
            SaveDescriptionAsync();
        }

        private void UseSingleEditMode()
        {
            SetEditSingleMode();
        }

        private void UseAllEditMode()
        {
            SetEditAllMode();
        }

        private void ApplyPendingChanges()
        {
            ToggleDisplayAllKeywords();
        }

        private async void SaveImageAsync()
        {
            await ReloadKeywordsAsync();
        }

        private async void RefreshKeywordsAsync()
        {
            await CommitChangesAsync();
        }

        private async void ReloadTitlesAsync()
        {
            await RefreshAsync();
        }

        private void ResetEditState()
        {
            ToggleGeocoordinateDisplay();
        }

        private async void LoadKeywordsAsync()
        {
            await ApplyLocationAsync();
        }

        private async void RunKeywordSearch()
        {
            await StartKeywordSearch();
        }

        private async void RefreshImageInfoAsync(object o)
        {
            await LoadImageInfoAsync(false);
        }

        /// <summary>
        /// Yields one keyword id per matching link entry in the provider's dictionary, so the list
        /// is empty when the image has no links.
        /// </summary>
        private List<long> GetKeywordIdsForImage(NordetiaImage image)
        {
            return NordetiaDataProvider.ImageKeywords.Where((a) => a.Value.NordetiaImageId == image.Id).Select(a => a.Value.KeywordId).ToList();
        }

        /// <summary>
        /// Fetches the selected image on each call, so a filter using this predicate compares every
        /// entry against whichever image is selected at that moment.
        /// </summary>
        private bool IsKeywordForCurrentImage(KeyValuePair<long, TrackedNordetiaImageKeyword> a)
        {
            return a.Value.NordetiaImageId == GetSelectedImage().Id;
        }

        private void ClearKeywordStrings()
        {
            AllKeywordStrings.Clear();
        }

        private void ClearKeywords()
        {
            AllKeywords.Clear();
        }

        /// <summary>
        /// Copies the edit field onto the given image object.
        /// </summary>
        private void ApplyTitle(NordetiaImage a)
        {
            a.Title = ImageTitleField;
        }

        private void ApplyDescription(NordetiaImage a)
        {
            a.Description = ImageDescriptionField;
        }
    }
}
