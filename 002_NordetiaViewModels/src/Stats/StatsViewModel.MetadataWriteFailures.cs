using Zejji.Entity;
using MvvmCross.Commands;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Action = System.Action;

namespace Nordetia.ViewModels.Stats
{
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        /// <summary>
        /// Lists images whose metadata went to a sidecar file. One detail line and one id are
        /// produced per image, however many files it has.
        /// </summary>
        private async Task<MetadataWriteFailureQueryResult> GetImagesWithSidecarFallbackAsync(
            CancellationToken cancellationToken)
        {
            using (IDbContextReadOnlyScope scope = DbContextScopeFactory.CreateReadOnly())
            {
                // The left join via DefaultIfEmpty keeps images that have no file row. Those rows
                // get LibraryId 0 and a null path, so the image is still listed.
                var result = await imageService.GetQueryable()
                    .AsNoTracking()
                    .Where(t => t.MetadataSidecarFallback &&
                                t.Status == NordetiaImageStatus.Normal)
                    .SelectMany(t => t.ImageFiles.DefaultIfEmpty(), (t, f) => new
                    {
                        t.Id,
                        t.Name,
                        LibraryId = f != null ? f.LibraryId : 0,
                        RelativePath = f != null ? f.Path : null
                    })
                    .ToListAsync(cancellationToken);

                List<string> details = new List<string>();
                List<long> ids = new List<long>();

                // The join yields one row per file, so rows are grouped by image id. Only the
                // first file's path is shown, which means an image with three files gives one
                // entry and not three.
                foreach (var group in result.GroupBy(r => r.Id))
                {
                    var first = group.First();
                    ids.Add(first.Id);

                    // When no absolute path can be built, a placeholder string is shown in place
                    // of an empty column.
                    string absolutePath = ToAbsoluteImagePath(first.LibraryId, first.RelativePath) ?? $"<no image file>";
                    string displayName = string.IsNullOrWhiteSpace(first.Name)
                        ? $"Image #{first.Id}"
                        : first.Name;
                    details.Add($"{displayName} — XMP sidecar next to JPEG — {absolutePath}");
                }

                // Every sidecar fallback is reported as a maker-notes case, so this flag is always
                // true here. It does not depend on the rows read.
                return new MetadataWriteFailureQueryResult
                {
                    Details = details,
                    ImageIds = ids,
                    HasMakerNotesWriteFailures = true
                };
            }
        }

        /// <summary>
        /// Lists images whose metadata write failed, newest failure first, with one detail line per
        /// image.
        /// </summary>
        private async Task<MetadataWriteFailureQueryResult> GetImagesWithWriteFailedAsync(
            CancellationToken cancellationToken)
        {
            using (IDbContextReadOnlyScope scope = DbContextScopeFactory.CreateReadOnly())
            {
                var result = await imageService.GetQueryable()
                    .AsNoTracking()
                    .Where(t => t.MetadataWriteFailed &&
                                t.Status == NordetiaImageStatus.Normal)
                    .OrderByDescending(t => t.MetadataWriteFailedOn)
                    .SelectMany(t => t.ImageFiles.DefaultIfEmpty(), (t, f) => new
                    {
                        t.Id,
                        t.MetadataWriteFailureCategory,
                        t.MetadataWriteFailureMessage,
                        t.MetadataWriteFailedSections,
                        LibraryId = f != null ? f.LibraryId : 0,
                        RelativePath = f != null ? f.Path : null
                    })
                    .ToListAsync(cancellationToken);

                List<string> details = new List<string>();
                List<long> ids = new List<long>();
                // The flag is set when any row names maker notes, either by its category or by
                // either spelling inside the message. It is checked across all rows, before
                // grouping.
                bool hasMakerNotes = result.Any(r =>
                    string.Equals(r.MetadataWriteFailureCategory, "MalformedMakerNotes", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(r.MetadataWriteFailureMessage) &&
                     (r.MetadataWriteFailureMessage.IndexOf("MakerNotes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      r.MetadataWriteFailureMessage.IndexOf("Maker notes", StringComparison.OrdinalIgnoreCase) >= 0)));

                foreach (var group in result.GroupBy(r => r.Id))
                {
                    var first = group.First();
                    ids.Add(first.Id);

                    string absolutePath = ToAbsoluteImagePath(first.LibraryId, first.RelativePath) ?? $"<no image file>";
                    // A blank category falls back to a generic label, so every line still shows a
                    // category.
                    string category = string.IsNullOrWhiteSpace(first.MetadataWriteFailureCategory)
                        ? "MetadataWriteFailed"
                        : first.MetadataWriteFailureCategory;
                    string sections = FormatFailedMetadataSections(first.MetadataWriteFailedSections);
                    string message = CompactExifToolFailureMessage(first.MetadataWriteFailureMessage);
                    // The bracketed section list is left out entirely when there are no failed
                    // sections. This avoids an empty "[]".
                    string sectionPart = string.IsNullOrEmpty(sections) ? string.Empty : $" [{sections}]";
                    details.Add($"Image #{first.Id}: {category}{sectionPart} - {message} - {absolutePath}");
                }

                return new MetadataWriteFailureQueryResult
                {
                    Details = details,
                    ImageIds = ids,
                    HasMakerNotesWriteFailures = hasMakerNotes
                };
            }
        }
    }

    public class PersonFaceCount
    {
        public string Name { get; set; }
        public int FaceCount { get; set; }
    }

    /// <summary>
    /// Carries matching detail lines and image ids, added in the same order per image. The lists
    /// start empty, so callers never see null.
    /// </summary>
    internal class MetadataWriteFailureQueryResult
    {
        public List<string> Details { get; set; } = new List<string>();
        public List<long> ImageIds { get; set; } = new List<long>();
        public bool HasMakerNotesWriteFailures { get; set; }
    }

    /// <summary>
    /// One row in the data-quality list. Fix and delete each move through available, in progress
    /// and completed states, and those states drive button visibility, enablement and caption.
    /// </summary>
    public class DataQualityItem : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        private bool isExpanded;

        public string Label { get; set; }
        public int Count { get; set; }
        public bool HasDetails => Details.Count > 0;
        /// <summary>
        /// Expansion depends on export details or merge groups, not on Details.
        /// </summary>
        public bool CanExpand => HasExportDetails || HasMergeGroups;
        public bool HasExportDetails => ExportDetails != null && ExportDetails.Count > 0;

        public bool IsExpanded
        {
            get => isExpanded;
            set => SetProperty(ref isExpanded, value);
        }

        public bool HasAffectedImages => AffectedImageIds.Count > 0;

        private bool canDelete;

        public bool CanDelete
        {
            get => canDelete;
            // Every setter that feeds a derived button property raises the whole button group.
            // Without this, the bound buttons would keep stale visibility, enablement or text.
            set
            {
                if (SetProperty(ref canDelete, value))
                    RaiseDeleteButtonState();
            }
        }

        public string DeleteActionLabel
        {
            get => deleteActionLabel;
            set
            {
                // The caption is derived from this label, so a change here must refresh it as
                // well.
                if (SetProperty(ref deleteActionLabel, value))
                    RaisePropertyChanged(nameof(DeleteButtonContent));
            }
        }

        private bool canFix;

        public bool CanFix
        {
            get => canFix;
            set
            {
                if (SetProperty(ref canFix, value))
                    RaiseFixButtonState();
            }
        }

        public string FixActionLabel
        {
            get => fixActionLabel;
            set
            {
                if (SetProperty(ref fixActionLabel, value))
                    RaisePropertyChanged(nameof(FixButtonContent));
            }
        }

        private bool fixInProgress;

        public bool FixInProgress
        {
            get => fixInProgress;
            set
            {
                if (SetProperty(ref fixInProgress, value))
                    RaiseFixButtonState();
            }
        }

        private bool fixCompleted;

        public bool FixCompleted
        {
            get => fixCompleted;
            set
            {
                if (SetProperty(ref fixCompleted, value))
                    RaiseFixButtonState();
            }
        }

        /// <summary>
        /// The button stays visible after CanFix becomes false while work is running or done. This
        /// lets the user see "Working" and then "Done".
        /// </summary>
        public bool ShowFixButton => (CanFix || FixInProgress) || FixCompleted;
        /// <summary>
        /// Enabled only when a fix is available and none has started. This prevents a second run of
        /// the same fix.
        /// </summary>
        public bool IsFixEnabled => CanFix && !FixInProgress && !FixCompleted;

        /// <summary>
        /// Completed takes precedence over in progress, which takes precedence over the configured
        /// label.
        /// </summary>
        public string FixButtonContent =>
            FixCompleted ? Strings.DataQuality_Action_Done :
            FixInProgress ? Strings.DataQuality_Action_Working : FixActionLabel;

        private bool deleteInProgress;

        public bool DeleteInProgress
        {
            get => deleteInProgress;
            set
            {
                if (SetProperty(ref deleteInProgress, value))
                    RaiseDeleteButtonState();
            }
        }

        private bool deleteCompleted;

        public bool DeleteCompleted
        {
            get => deleteCompleted;
            set
            {
                if (SetProperty(ref deleteCompleted, value))
                    RaiseDeleteButtonState();
            }
        }

        /// <summary>
        /// Follows the same visibility rule as the fix button: it stays shown while deleting and
        /// after deleting.
        /// </summary>
        public bool ShowDeleteButton => (CanDelete || DeleteInProgress) || DeleteCompleted;
        public bool IsDeleteEnabled => CanDelete && !DeleteInProgress && !DeleteCompleted;

        /// <summary>
        /// Follows the same caption precedence as the fix button: done first, then working, then
        /// the label.
        /// </summary>
        public string DeleteButtonContent =>
            DeleteCompleted ? Strings.DataQuality_Action_Done :
            DeleteInProgress ? Strings.DataQuality_Action_Working : DeleteActionLabel;

        private void RaiseFixButtonState()
        {
            RaisePropertyChanged(nameof(ShowFixButton));
            RaisePropertyChanged(nameof(IsFixEnabled));
            RaisePropertyChanged(nameof(FixButtonContent));
        }

        private void RaiseDeleteButtonState()
        {
            RaisePropertyChanged(nameof(ShowDeleteButton));
            RaisePropertyChanged(nameof(IsDeleteEnabled));
            RaisePropertyChanged(nameof(DeleteButtonContent));
        }

        public string HelpUrl { get; set; }
        public string HelpLinkLabel { get; set; }
        public bool HasHelpLink => !string.IsNullOrWhiteSpace(HelpUrl);
        public bool HasMergeGroups => MergeGroups.Count > 0;
        public ObservableCollection<string> Details { get; set; } = new ObservableCollection<string>();
        public List<string> ExportDetails { get; set; } = new List<string>();
        public List<long> ExportImageIds { get; set; } = new List<long>();
        public List<long> AffectedImageIds { get; set; } = new List<long>();
        public List<long> DeleteFaceIds { get; set; } = new List<long>();
        public List<long> DeletePersonIds { get; set; } = new List<long>();
        public List<long> FixFaceIds { get; set; } = new List<long>();
        public List<long> RetryMetadataImageIds { get; set; } = new List<long>();
        /// <summary>
        /// These default captions apply until a label is assigned. They are plain literals, not
        /// resource strings.
        /// </summary>
        private string fixActionLabel = "Fix";
        private string deleteActionLabel = "Delete";
        public List<List<long>> MergeGroups { get; set; } = new List<List<long>>();
        public List<long> StaleProxyImageIds { get; set; } = new List<long>();
        public List<long> ClearImplausibleMetadataImageIds { get; set; } = new List<long>();
        public List<long> ResolveDateDiscrepancyImageIds { get; set; } = new List<long>();
    }
}
