/*
 * Holds small predicate, selector and state-carrying helper classes that the view model passes as
 * delegates, plus the method that adds a typed keyword. Stateless lambdas live as instance methods
 * on DelegateCache. Captured state lives in fields of per-use context classes, which callers fill
 * before handing over one of their methods. AddKeywordAsync trims the tag and skips blanks and
 * case-insensitive duplicates among AssociatedKeywords. It then associates the tag with the image
 * ids and saves the keywords.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.ViewModels;
using Nordetia.Commands.Common;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Events.Common;
using Nordetia.Core.Models;
using Nordetia.Messages.Common;
using Nordetia.Messages.Keywords;
using Nordetia.Messages.PhotoViewer;
using Nordetia.Repository.Contexts;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;
using NordetiaImage = Nordetia.Repository.Models.NordetiaImage;

namespace Nordetia.ViewModels
{
    public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
    {
        private sealed partial class DelegateCache
        {
            internal long GetKeywordId(TrackedNordetiaImageKeyword keyword)
            {
                return keyword.Id;
            }

            internal TrackedNordetiaImageKeyword GetKeywordValue(KeyValuePair<long, TrackedNordetiaImageKeyword> pair)
            {
                return pair.Value;
            }

            internal long GetImageKeywordId(TrackedNordetiaImageKeyword keyword)
            {
                return keyword.Id;
            }

            internal bool AcceptAllKeywords(TrackedKeyword keyword)
            {
                return true;
            }

            /// <summary>
            /// True only when both coordinates are null; an image with just one of latitude or
            /// longitude set counts as having a location.
            /// </summary>
            internal bool HasNoGpsLocation(NordetiaImage image)
            {
                return !image.GpsLatLocation.HasValue && !image.GpsLonLocation.HasValue;
            }

            internal string GetImageTitle(NordetiaImage image)
            {
                return image.Title;
            }

            internal bool HasTitleText(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string GetTitleText(NordetiaImage image)
            {
                return image.Title;
            }

            internal string GetImageDescription(NordetiaImage image)
            {
                return image.Description;
            }

            internal bool IsNotBlankText(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string GetDescriptionText(NordetiaImage image)
            {
                return image.Description;
            }

            internal DateTime? GetImageDate(NordetiaImage image)
            {
                return image.ImageDate;
            }

            internal bool HasImageDate(DateTime? date)
            {
                return date.HasValue;
            }

            internal DateTime? GetImageDateValue(NordetiaImage image)
            {
                return image.ImageDate;
            }
        }

        private sealed class ImageIdMatcher
        {
            public NordetiaImage Image;

            /// <summary>
            /// Image must be assigned before this is used as a delegate, otherwise reading Image.Id
            /// throws.
            /// </summary>
            internal bool IsSameImage(NordetiaImage image)
            {
                return image.Id == Image.Id;
            }
        }

        private sealed class BatchKeywordContext
        {
            public NordetiaImage Image;
            public List<long> KeywordIds;

            /// <summary>
            /// Selects tracked links of the captured Image whose KeywordId is in KeywordIds;
            /// List.Contains scans the list once per pair.
            /// </summary>
            internal bool IsSelectedImageKeyword(KeyValuePair<long, TrackedNordetiaImageKeyword> pair)
            {
                return pair.Value.NordetiaImageId == Image.Id && KeywordIds.Contains(pair.Value.KeywordId);
            }
        }

        private sealed class TrackedImageMatcher
        {
            public NordetiaImage Image;

            internal bool IsImageKeyword(KeyValuePair<long, TrackedNordetiaImageKeyword> pair)
            {
                return pair.Value.NordetiaImageId == Image.Id;
            }
        }

        private sealed class KeywordSelectionContext
        {
            public TrackedKeyword Keyword;
            public PhotoViewerInfoTabViewModel ViewModel;

            /// <summary>
            /// Appends the captured keyword's text without checking whether AllKeywordStrings
            /// already holds it.
            /// </summary>
            internal void AddKeywordText()
            {
                ViewModel.AllKeywordStrings.Add(Keyword.Text);
            }
        }

        private sealed class KeywordIdMatcher
        {
            public Nordetia.Repository.Models.Keyword Keyword;

            /// <summary>
            /// Tolerates items with a null Keyword and treats them as non-matching.
            /// </summary>
            internal bool MatchesKeywordId(CommonKeywordItemViewModel item)
            {
                return item.Keyword != null && item.Keyword.Id == Keyword.Id;
            }

            /// <summary>
            /// Unlike MatchesKeywordId, this throws NullReferenceException when an item has no
            /// Keyword.
            /// </summary>
            internal bool MatchesKeywordIdStrict(CommonKeywordItemViewModel item)
            {
                return item.Keyword.Id == Keyword.Id;
            }
        }

        private sealed class KeywordClearContext
        {
            public TrackedKeyword Keyword;
            public PhotoViewerInfoTabViewModel ViewModel;

            /// <summary>
            /// Because this is async void, the caller resumes before the view model is added, and
            /// exceptions from the creation never reach the caller.
            /// </summary>
            internal async void LoadKeywordsAsync()
            {
                ViewModel.AllKeywords.Add(await ViewModel.CreateKeywordViewModelAsync(Keyword, null));
            }
        }

        private sealed class KeywordSearchContext
        {
            public CancellationTokenSource CancellationSource;
            public PhotoViewerInfoTabViewModel ViewModel;

            /// <summary>
            /// Debounces keyword refreshes by waiting 750 ms and refreshing only if no cancellation
            /// was requested in the meantime. The delay gets no token, so a cancelled search still
            /// waits the full 750 ms before it ends.
            /// </summary>
            internal async Task StartRefreshAsync()
            {
                await Task.Delay(750);
                if (!CancellationSource.IsCancellationRequested)
                {
                    await ViewModel.RefreshKeywordsAsync2();
                }
                // Cleared whether or not the refresh ran; this only resets this context's field.
                CancellationSource = null;
            }
        }

        private sealed class KeywordFilterContext
        {
            public string FilterText;

            /// <summary>
            /// Case-insensitive substring match, with the filter trimmed on each call. For example,
            /// " sea " matches "Seaside", and a blank filter matches every keyword because IndexOf
            /// of an empty string returns 0.
            /// </summary>
            internal bool MatchesText(TrackedKeyword keyword)
            {
                return keyword.Text.IndexOf(FilterText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class KeywordTagMatcher
        {
            public string Tag;

            internal bool MatchesTag(CommonKeywordItemViewModel item)
            {
                // ToLower uses the current culture, so "Beach" and "beach" count as the same tag.
                return item.Keyword.Text.ToLower().Equals(Tag.ToLower());
            }
        }

        private sealed class DifferentLocationFilter
        {
            public NordetiaImage Image;

            internal bool IsOutsideRadius(NordetiaImage image)
            {
                // Keeps images that are not the same location as the captured Image, passing 0d as
                // the third argument to AreSameLocation.
                return !AreSameLocation(Image, image, 0d);
            }
        }

        private sealed class StringDifferenceFilter
        {
            public string Value;

            internal bool DiffersFromValue(string text)
            {
                // Ordinal inequality; two nulls compare equal, and null differs from an empty
                // string.
                return text != Value;
            }
        }

        private sealed class DescriptionFilter
        {
            public string Original;

            internal bool DiffersFromOriginal(string text)
            {
                return text != Original;
            }
        }

        private sealed class DateDifferenceFilter
        {
            public DateTime? Date;

            internal bool DiffersFromDate(DateTime? date)
            {
                // Keeps dates that AreSameDate does not treat as matching the captured Date.
                return !AreSameDate(Date, date);
            }
        }

        private async Task AddKeywordAsync(string tag)
        {
            var matcher = new KeywordTagMatcher();
            // A null tag stays null through the conditional access, and the check below then
            // rejects it.
            matcher.Tag = tag?.Trim();
            // After trimming, a whitespace-only tag has length 0 and is skipped. For example, "
            // Sunset " becomes "Sunset" and is not associated if "sunset" is already among
            // AssociatedKeywords.
            if (matcher.Tag != null && matcher.Tag.Length >= 1 && !AssociatedKeywords.Any(matcher.MatchesTag))
            {
                await CommandManager.Execute(new AssociateKeywordToImageCommand(matcher.Tag, GetImageIds()));
            }
            // Runs even when no association was made, so a blank or duplicate tag still triggers a
            // save.
            await SaveKeywordsAsync();
        }
    }
}
