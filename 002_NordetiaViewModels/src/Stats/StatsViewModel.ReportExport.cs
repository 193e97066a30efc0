/*
 * Builds a self-contained HTML data quality report from DataQualityItems and saves it to a folder
 * the user picks. Before building the page, the export re-queries metadata write failures into the
 * matching item and then adds full paths to the export details. Each item becomes one section with
 * a count badge and a numbered detail list. Windows paths inside detail lines become file links,
 * and all other text is HTML-encoded. The shared IsLoading/LoadingStatus properties are set around
 * the work. Helpers also format failed metadata sections and shorten ExifTool error output.
 */
using System.Collections;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq.Expressions;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;

namespace Nordetia.ViewModels.Stats
{
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Case-insensitive, with optional spaces around '#', capturing the digits: "Image # 42"
        /// captures "42".
        /// </summary>
        private static readonly Regex ImageIdInDetailLine = new Regex(
            @"image\s*#\s*(\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Switches to determinate progress from 0 up to DataQualityStepCount, unlike the export,
        /// which uses an indeterminate bar with a maximum of 1.
        /// </summary>
        private void AsynchInitializeStatsModelState()
        {
            IsLoading = true;
            IsLoadingIndeterminate = false;
            LoadingProgress = 0;
            LoadingProgressMax = DataQualityStepCount;
            LoadingStatus = Nordetia.ViewModels.Resources.Strings.Stats_Loading_Statistics;
        }

        /// <summary>
        /// Leaves LoadingProgress and LoadingProgressMax at their last values; only the flags and
        /// status text are reset.
        /// </summary>
        private void CompleteStatsModelState()
        {
            IsLoading = false;
            LoadingStatus = string.Empty;
            IsLoadingIndeterminate = false;
        }

        // Export the data quality stats to a self-styled HTML report
        private async Task ExportDataQualityReport()
        {
            logger.Info("ExportDataQualityReport() started.");

            // Yield to kick the dispatcher and allow UI to update
            await Task.Yield();

            // Default to Desktop folder
            FolderPickerDialogOptions options = new FolderPickerDialogOptions
            {
                Title = "Select Destination Folder for Report",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // Any result other than OK returns here, before the loading flags are set, so there is
            // nothing for the finally block to undo.
            FilePickerDialogResult folderPickerResult = dialogService.FolderPickerDialog(options);
            if (folderPickerResult.DialogResult != DialogResult.OK)
            {
                logger.Info("ExportDataQualityReport cancelled by user.");
                return;
            }

            string destinationFolder = folderPickerResult.SelectedPath;
            // The timestamp down to seconds gives each export its own name; two exports to the
            // same folder within one second produce the same name, and the second overwrites the
            // first.
            string fileName = $"NORDETIA_DataQuality_Report_{DateTime.Now:yyyyMMdd_HHmmss}.html";
            string filePath = Path.Combine(destinationFolder, fileName);

            try
            {
                IsLoading = true;
                // Indeterminate because the export has no counted steps; the 0/1 progress values
                // only keep the bar in a defined state.
                IsLoadingIndeterminate = true;
                LoadingProgress = 0;
                LoadingProgressMax = 1;
                LoadingStatus = Nordetia.ViewModels.Resources.Strings.Stats_Exporting_Report;

                // Yield to ensure the loading indicator repaints
                await Task.Yield();

                // Must run before the enrichment on the next line, because it replaces the
                // metadata failure item's ExportDetails, which the enrichment then works on.
                await RefreshMetadataWriteFailureExportDetailsAsync();
                // CancellationToken.None means the export cannot be interrupted once this point is
                // reached.
                await EnrichExportDetailsWithFullPathsAsync(DataQualityItems, CancellationToken.None);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html>");
                sb.AppendLine("<html>");
                sb.AppendLine("<head>");
                sb.AppendLine("<meta charset=\"utf-8\">");
                sb.AppendLine("<title>TagThatPhoto - Data Quality Report</title>");
                sb.AppendLine("<style>");
                sb.AppendLine("body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin: 40px; color: #2d3748; background-color: #f7fafc; line-height: 1.5; }");
                sb.AppendLine(".container { max-width: 1000px; margin: 0 auto; }");
                sb.AppendLine(".header-container { display: flex; justify-content: space-between; align-items: center; border-bottom: 3px solid #2b6cb0; padding-bottom: 15px; margin-bottom: 5px; }");
                sb.AppendLine("h1 { color: #1a365d; margin: 0; font-size: 28px; }");
                sb.AppendLine(".print-btn { background-color: #3182ce; color: white; border: none; padding: 10px 18px; border-radius: 4px; font-weight: bold; cursor: pointer; font-size: 14px; }");
                sb.AppendLine(".print-btn:hover { background-color: #2b6cb0; }");
                sb.AppendLine(".date { color: #718096; font-size: 14px; margin-bottom: 30px; }");
                sb.AppendLine(".summary-container { display: flex; flex-wrap: wrap; gap: 20px; margin-bottom: 40px; }");
                sb.AppendLine(".summary-card { background: white; padding: 20px; border-radius: 6px; box-shadow: 0 4px 6px rgba(0,0,0,0.05); min-width: 180px; flex: 1; border-top: 4px solid #4a5568; }");
                sb.AppendLine(".summary-card.alert { border-top-color: #e53e3e; }");
                sb.AppendLine(".summary-card.good { border-top-color: #38a169; }");
                sb.AppendLine(".summary-card h3 { margin: 0 0 10px 0; color: #4a5568; font-size: 12px; text-transform: uppercase; letter-spacing: 0.05em; }");
                sb.AppendLine(".summary-card .value { font-size: 32px; font-weight: bold; color: #1a202c; }");
                sb.AppendLine(".section-title { font-size: 20px; font-weight: bold; color: #2d3748; margin-bottom: 20px; border-bottom: 1px solid #e2e8f0; padding-bottom: 8px; }");
                sb.AppendLine(".issue-section { background: white; padding: 25px; border-radius: 6px; box-shadow: 0 4px 6px rgba(0,0,0,0.05); margin-bottom: 25px; border-left: 4px solid #cbd5e0; }");
                sb.AppendLine(".issue-section.has-issues { border-left-color: #e53e3e; }");
                sb.AppendLine(".issue-section.no-issues { border-left-color: #38a169; }");
                sb.AppendLine(".issue-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 15px; }");
                sb.AppendLine(".issue-title { font-size: 16px; font-weight: bold; color: #2d3748; margin: 0; }");
                sb.AppendLine(".badge { padding: 4px 10px; border-radius: 12px; font-size: 12px; font-weight: bold; }");
                sb.AppendLine(".badge.alert { background-color: #fed7d7; color: #9b2c2c; }");
                sb.AppendLine(".badge.good { background-color: #c6f6d5; color: #22543d; }");
                sb.AppendLine(".details-list { list-style-type: none; padding: 0; margin: 0; border: 1px solid #edf2f7; border-radius: 4px; }");
                sb.AppendLine(".details-list li { padding: 10px 15px; border-bottom: 1px solid #edf2f7; font-size: 13px; font-family: 'Consolas', 'Courier New', monospace; color: #2d3748; overflow-wrap: anywhere; word-break: break-word; }");
                sb.AppendLine(".details-list li:last-child { border-bottom: none; }");
                sb.AppendLine(".details-list li:nth-child(even) { background-color: #f7fafc; }");
                sb.AppendLine(".details-list li:hover { background-color: #edf2f7; }");
                sb.AppendLine(".row-num { color: #718096; font-weight: 700; margin-right: 8px; }");
                sb.AppendLine("a.file-link { color: #2b6cb0; }");
                sb.AppendLine(".list-count { color: #718096; font-size: 12px; margin: 0 0 10px 0; }");
                sb.AppendLine(".empty-message { color: #a0aec0; font-style: italic; font-size: 14px; }");
                sb.AppendLine("@media print {");
                sb.AppendLine("  body { background-color: white; margin: 0; padding: 0; }");
                sb.AppendLine("  .print-btn { display: none; }");
                sb.AppendLine("  .summary-card { box-shadow: none; border: 1px solid #e2e8f0; }");
                sb.AppendLine("  .issue-section { box-shadow: none; border: 1px solid #e2e8f0; }");
                sb.AppendLine("}");
                sb.AppendLine("</style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("<div class=\"container\">");
                sb.AppendLine("  <div class=\"header-container\">");
                sb.AppendLine("    <h1>Tag That Photo — Data Quality Report</h1>");
                sb.AppendLine("    <button class=\"print-btn\" onclick=\"window.print()\">Print / Save to PDF</button>");
                sb.AppendLine("  </div>");
                // The "f" format gives the full date with short time in the current culture.
                sb.AppendLine($"  <div class=\"date\">Report Generated on: {DateTime.Now:f}</div>");

                sb.AppendLine("  <div class=\"summary-container\">");
                // A red "alert" border appears only when TotalDataQualityIssues is above zero;
                // zero gives the green "good" card.
                string totalIssuesClass = TotalDataQualityIssues > 0 ? "alert" : "good";
                sb.AppendLine($"    <div class=\"summary-card {totalIssuesClass}\">");
                sb.AppendLine("      <h3>Total Issues Found</h3>");
                sb.AppendLine($"      <div class=\"value\">{TotalDataQualityIssues}</div>");
                sb.AppendLine("    </div>");
                sb.AppendLine("    <div class=\"summary-card\">");
                sb.AppendLine("      <h3>Total Photos</h3>");
                sb.AppendLine($"      <div class=\"value\">{TotalPhotos}</div>");
                sb.AppendLine("    </div>");
                sb.AppendLine("    <div class=\"summary-card\">");
                sb.AppendLine("      <h3>Total People</h3>");
                sb.AppendLine($"      <div class=\"value\">{TotalPeople}</div>");
                sb.AppendLine("    </div>");
                sb.AppendLine("  </div>");

                sb.AppendLine("  <div class=\"section-title\">Issue Breakdown and Details</div>");

                // One section per item, in the list's own order, including items with a zero
                // count.
                foreach (DataQualityItem item in DataQualityItems)
                {
                    string sectionClass = item.Count > 0 ? "has-issues" : "no-issues";
                    string badgeClass = item.Count > 0 ? "alert" : "good";

                    sb.AppendLine($"  <div class=\"issue-section {sectionClass}\">");
                    sb.AppendLine("    <div class=\"issue-header\">");
                    sb.AppendLine($"      <div class=\"issue-title\">{item.Label}</div>");
                    sb.AppendLine($"      <span class=\"badge {badgeClass}\">{item.Count}</span>");
                    sb.AppendLine("    </div>");

                    // The logged detailRows value falls back to 0 when GetReportDetails returns
                    // null.
                    IList<string> reportDetails = GetReportDetails(item);
                    logger.Info("Export report section '{0}': count={1}, detailRows={2}",
                        item.Label, item.Count, reportDetails?.Count ?? 0);

                    // Three cases: issues with detail rows get a list; issues without rows get a
                    // note pointing to the app's tools; a zero count gets the green all-clear
                    // message.
                    if (item.Count > 0 && reportDetails != null && reportDetails.Count > 0)
                    {
                        // The wording shows when the rows and the summary count differ: 5 rows
                        // against a count of 7 prints "Listed 5 detail rows (summary count is 7)".
                        if (reportDetails.Count == item.Count)
                            sb.AppendLine($"    <p class=\"list-count\">Listed {reportDetails.Count} of {item.Count}</p>");
                        else
                            sb.AppendLine($"    <p class=\"list-count\">Listed {reportDetails.Count} detail rows (summary count is {item.Count})</p>");

                        sb.AppendLine("    <ul class=\"details-list\">");
                        // Row numbers shown in the report are 1-based, so index i is passed as i +
                        // 1.
                        for (int i = 0; i < reportDetails.Count; i++)
                            AppendReportDetailHtml(sb, i + 1, reportDetails[i]);

                        sb.AppendLine("    </ul>");
                    }
                    else if (item.Count > 0)
                    {
                        sb.AppendLine("    <div class=\"empty-message\">No specific detailed records list available for this category. Use the App's Fix/Review tools to resolve.</div>");
                    }
                    else
                    {
                        sb.AppendLine("    <div class=\"empty-message\" style=\"color: #38a169;\">✓ Excellent! No issues detected in this category.</div>");
                    }

                    sb.AppendLine("  </div>");
                }

                sb.AppendLine("</div>");
                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                // Encoding.UTF8 matches the meta charset declared in the head, and any existing
                // file at this path is replaced.
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);

                DialogResult dialogResult = dialogService.ConfirmDialogYesNo(
                    "Report successfully generated!\n\nLocation: " + filePath + "\n\nWould you like to open it in your web browser now so you can view/print/save it to PDF?",
                    "Export Report Completed");

                // Opening happens only after the file is written, so a failure to launch is
                // handled apart from a failure to export.
                if (dialogResult == DialogResult.Yes)
                {
                    try
                    {
                        // Hands the local file path to the platform launcher so the system's
                        // default handler opens the HTML.
                        platformServices.LaunchExternalUrl(filePath);
                    }
                    catch (Exception openEx)
                    {
                        logger.Error(openEx, "Report exported but failed to open in browser");
                        dialogService.ErrorDialog(
                            "The report was saved successfully, but could not be opened automatically.\n\nLocation: " + filePath + "\n\n" + openEx.Message,
                            "Could Not Open Report");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to export data quality report");
                dialogService.ErrorDialog("An error occurred while generating the report: " + ex.Message, "Export Failed");
            }
            finally
            {
                // Runs on success, failure and declined open alike; LoadingProgress values are
                // left as they were.
                IsLoading = false;
                IsLoadingIndeterminate = false;
                LoadingStatus = string.Empty;
            }
        }

        /// <summary>
        /// Adds candidate ids in order, skipping duplicates, until the lookup holds maxTargetCount
        /// ids; ids already in the lookup before the call count toward the limit. With a lookup of
        /// {1,2}, a maximum of 3 and candidates [2,5,6]: 2 is already present, 5 is added, and the
        /// loop stops before 6. A null argument returns without change, and a maximum of zero or
        /// less adds nothing.
        /// </summary>
        private static void AddReviewImageIds(
            IEnumerable<long> candidateImageIds,
            List<long> targetImageIds,
            HashSet<long> targetImageIdsLookup,
            int maxTargetCount)
        {
            if (candidateImageIds == null || targetImageIds == null || targetImageIdsLookup == null)
                return;

            foreach (long id in candidateImageIds)
            {
                if (targetImageIdsLookup.Count >= maxTargetCount)
                    break;

                if (targetImageIdsLookup.Add(id))
                    targetImageIds.Add(id);
            }
        }

        /// <summary>
        /// Finds items by comparing Label with the localized metadata-write-failures string, so
        /// only items whose label equals it are updated. Count is set from the number of detail
        /// rows, not the number of image ids. MetadataWriteFailuresCount is set even when no item
        /// matches.
        /// </summary>
        private async Task RefreshMetadataWriteFailureExportDetailsAsync()
        {
            MetadataWriteFailureQueryResult metadataFailures =
                await GetImagesWithWriteFailedAsync(CancellationToken.None);

            foreach (DataQualityItem item in DataQualityItems)
            {
                if (item.Label != Nordetia.ViewModels.Resources.Strings.DataQuality_MetadataWriteFailures)
                    continue;

                item.ExportDetails = metadataFailures.Details;
                item.ExportImageIds = metadataFailures.ImageIds;
                item.Count = metadataFailures.Details.Count;
                item.RetryMetadataImageIds = metadataFailures.ImageIds;
                // The full id list goes to retry, while AffectedImageIds receives whatever
                // PreviewImageIds derives from it.
                item.AffectedImageIds = PreviewImageIds(metadataFailures.ImageIds);
            }

            MetadataWriteFailuresCount = metadataFailures.Details.Count;
            logger.Info("Export report metadata write failures refreshed: {0} row(s)",
                metadataFailures.Details.Count);
        }

        // Helper to get a path from an image's first file
        private string ResolveFirstImagePath(NordetiaImage image)
        {
            // Only the first file is used; a null or empty ImageFiles, or a null result from
            // ToAbsoluteImagePath, gives the "<no image file>" placeholder.
            var firstFile = image.ImageFiles?.FirstOrDefault();
            return firstFile != null ? ToAbsoluteImagePath(firstFile.LibraryId, firstFile.Path) ?? "<no image file>" : "<no image file>";
        }

        // ------------------------------------------------------------------
        // Report helpers
        // ------------------------------------------------------------------

        private static readonly Regex WindowsFilePathRegex = new Regex(
            @"(?:[A-Za-z]:\\|\\\\)[^\r\n;<]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Writes one numbered list item, HTML-encoding the plain text between path matches and
        /// turning each path into a link when ToFileUri accepts it. lastIndex marks how far the
        /// input has been written.
        /// </summary>
        private static void AppendReportDetailHtml(StringBuilder sb, int index, string detail)
        {
            sb.Append("      <li><span class=\"row-num\">");
            sb.Append(index);
            sb.Append(".</span> ");

            var value = detail ?? string.Empty;
            var lastIndex = 0;

            foreach (Match match in WindowsFilePathRegex.Matches(value))
            {
                // Trailing punctuation is cut so a path ending a sentence, as in "C:\a.jpg.",
                // links to "C:\a.jpg".
                string path = match.Value.TrimEnd(' ', '.', ',', ';');
                // A trimmed match under 3 characters, such as "\\ " trimmed to "\\", is skipped
                // without moving lastIndex, so its text is encoded with the next plain segment.
                if (path.Length < 3)
                    continue;

                sb.Append(WebUtility.HtmlEncode(value.Substring(lastIndex, match.Index - lastIndex)));

                string? fileUri = ToFileUri(path);
                if (fileUri != null)
                {
                    sb.Append("<a class=\"file-link\" href=\"");
                    // The URI is encoded as well, so a quote or ampersand in the path cannot break
                    // the href attribute.
                    sb.Append(WebUtility.HtmlEncode(fileUri));
                    sb.Append("\" title=\"");
                    sb.Append(WebUtility.HtmlEncode("Open in Tag That Photo: " + path));
                    sb.Append("\">");
                    sb.Append(WebUtility.HtmlEncode(path));
                    sb.Append("</a>");
                }
                else
                {
                    sb.Append(WebUtility.HtmlEncode(path));
                }

                // The trimmed characters are given back by moving lastIndex back. For the match
                // "C:\a.jpg. " trimmed to "C:\a.jpg", trailing is 2, so ". " is written later as
                // plain text.
                lastIndex = match.Index + match.Length;
                var trailing = match.Value.Length - path.Length;
                if (trailing > 0)
                    lastIndex -= trailing;
            }

            // Writes any text after the last match; with no matches at all, this encodes the whole
            // line.
            if (lastIndex < value.Length)
                sb.Append(WebUtility.HtmlEncode(value.Substring(lastIndex)));

            sb.AppendLine("</li>");
        }

        private static string? ToFileUri(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("<", StringComparison.Ordinal))
                return null;

            try
            {
                if (!Path.IsPathRooted(path))
                    return null;

                return new Uri(path).AbsoluteUri;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// None gives null and an exact All gives "all sections". Otherwise labels are listed in a
        /// fixed order, so FaceRegions | Keywords gives "faces, keywords". A value made only of
        /// flags outside these nine gives null.
        /// </summary>
        private static string? FormatFailedMetadataSections(MetadataSections sections)
        {
            if (sections == MetadataSections.None)
                return null;

            if (sections == MetadataSections.All)
                return "all sections";

            var labels = new List<string>();
            if (sections.HasFlag(MetadataSections.FaceRegions))
                labels.Add("faces");
            if (sections.HasFlag(MetadataSections.Keywords))
                labels.Add("keywords");
            if (sections.HasFlag(MetadataSections.Title))
                labels.Add("title");
            if (sections.HasFlag(MetadataSections.Description))
                labels.Add("description");
            if (sections.HasFlag(MetadataSections.Author))
                labels.Add("author");
            if (sections.HasFlag(MetadataSections.Copyright))
                labels.Add("copyright");
            if (sections.HasFlag(MetadataSections.DateTimeTaken))
                labels.Add("date");
            if (sections.HasFlag(MetadataSections.GeoCoords))
                labels.Add("location");
            if (sections.HasFlag(MetadataSections.Orientation))
                labels.Add("orientation");

            return labels.Count > 0 ? string.Join(", ", labels) : null;
        }

        /// <summary>
        /// Normalizes CR/LF to single newlines, trims each line, strips the stderr marker and drops
        /// empty lines. It then keeps only informative lines joined with " | ", so
        /// "[EXIFTOOL_STDERR] Warning: bad tag\r\n0 image files updated" becomes "Warning: bad
        /// tag". Blank input, or input that reduces to nothing, gives "Metadata write failed".
        /// </summary>
        private static string CompactExifToolFailureMessage(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Metadata write failed";

            var lines = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Select(StripExifToolStderrMarker)
                .Where(line => line.Length > 0)
                .ToList();

            if (lines.Count == 0)
                return "Metadata write failed";

            List<string> informative = lines
                .Where(line => !IsUninformativeExifToolSummary(line))
                .ToList();

            if (informative.Count > 0)
                return string.Join(" | ", informative);

            // Reached only when every remaining line is one of the uninformative summaries; the
            // first one is returned with a hint on how to inspect the file.
            if (IsUninformativeExifToolSummary(lines[0]))
                return lines[0] + " (ExifTool gave no warning text; inspect the file with ExifTool -v2 / -validate)";

            return string.Join(" | ", lines);
        }

        /// <summary>
        /// The marker is matched case-insensitively only at the start of the line; a line that was
        /// only the marker becomes empty and is dropped by the caller's filter.
        /// </summary>
        private static string StripExifToolStderrMarker(string line)
        {
            const string marker = "[EXIFTOOL_STDERR]";
            if (line.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                return line.Substring(marker.Length).Trim();

            return line;
        }

        /// <summary>
        /// Only an exact, case-insensitive match of one of the three "0 image files" lines, or a
        /// blank line, counts as uninformative; any added text, such as "1 image files updated",
        /// keeps the line.
        /// </summary>
        private static bool IsUninformativeExifToolSummary(string? line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return true;

            return line.Equals("0 image files updated", StringComparison.OrdinalIgnoreCase) ||
                   line.Equals("0 image files created", StringComparison.OrdinalIgnoreCase) ||
                   line.Equals("0 image files unchanged", StringComparison.OrdinalIgnoreCase);
        }
    }
}
