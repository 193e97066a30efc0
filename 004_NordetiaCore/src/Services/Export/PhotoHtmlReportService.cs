/*
 * Builds one self-contained HTML report for a list of photos and writes it to a file as UTF-8.
 * GenerateReportAsync writes the head and the opening container, then adds one photo card per
 * ImageFile through AppendPhotoSection, closes the document and writes it in a single call. Each
 * card holds a base64 JPEG preview, keyword text loaded asynchronously, metadata tables, and a
 * face table with embedded thumbnails. If a photo throws, the error is logged and an error card is
 * added, so the remaining photos are still reported. All text from the data passes through Encode,
 * and the whole page is built in one StringBuilder before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Export
{
    /// <summary>
    /// Generates a printable HTML inspection report for one or more photos.
    /// </summary>
    public class PhotoHtmlReportService : ServiceBase, IPhotoHtmlReportService
    {
        /// <summary>
        /// This is the preview size limit given to PhotoHtmlJpegPreview. It equals the .preview CSS
        /// max-width and max-height, so the browser shows the embedded JPEG at its encoded size.
        /// </summary>
        private const int PhotoPreviewMaxWidth = 480;
        private const int PhotoPreviewMaxHeight = 360;

        private readonly IFaceService faceService;
        private readonly IThumbnailService thumbnailService;
        private readonly INordetiaImageKeywordService nordetiaImageKeywordService;
        private readonly IImageFileUtilities imageFileUtilities;

        public PhotoHtmlReportService(
            IFaceService faceService,
            IThumbnailService thumbnailService,
            INordetiaImageKeywordService nordetiaImageKeywordService,
            IImageFileUtilities imageFileUtilities)
            : base("PhotoHtmlReportService")
        {
            this.faceService = faceService;
            this.thumbnailService = thumbnailService;
            this.nordetiaImageKeywordService = nordetiaImageKeywordService;
            this.imageFileUtilities = imageFileUtilities;
        }

        /// <inheritdoc />
        public async Task GenerateReportAsync(IReadOnlyList<ImageFile> imageFiles, string outputFilePath)
        {
            // A null list throws. An empty list still writes a valid report with only the header
            // and "0 photos".
            if (imageFiles == null) throw new ArgumentNullException(nameof(imageFiles));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentException("Output path is required.", nameof(outputFilePath));

            Logger.Info("GenerateReportAsync started for {0} photos -> {1}", imageFiles.Count, outputFilePath);

            StringBuilder sb = new StringBuilder();
            AppendHeader(sb, imageFiles.Count);

            for (int i = 0; i < imageFiles.Count; i++)
            {
                // Each photo is isolated, so one failure does not stop the loop or the file write.
                try
                {
                    await AppendPhotoSection(sb, imageFiles[i], i + 1, imageFiles.Count);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to add photo {0} to report", imageFiles[i]?.Id);
                    sb.AppendLine("  <div class=\"photo-card\">");
                    // The null-conditional handles a null list entry. AppendPhotoSection throws on
                    // a null entry, which ends up here as "Unknown file".
                    sb.AppendLine($"    <h2>{Encode(imageFiles[i]?.Name ?? "Unknown file")}</h2>");
                    sb.AppendLine($"    <p class=\"empty-message\">Could not include this photo: {Encode(ex.Message)}</p>");
                    sb.AppendLine("  </div>");
                }
            }

            // These lines close the container div, body and html that AppendHeader opened. They
            // must come after all photo cards.
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // The file is overwritten if it already exists. Write errors are not caught and reach
            // the caller, after the per-photo work has finished.
            File.WriteAllText(outputFilePath, sb.ToString(), Encoding.UTF8);
            Logger.Info("Photo report written to {0}", outputFilePath);
        }

        /// <summary>
        /// Leaves the body and the container div open; GenerateReportAsync closes them after the
        /// cards.
        /// </summary>
        private static void AppendHeader(StringBuilder sb, int photoCount)
        {
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            sb.AppendLine("<title>TagThatPhoto - Photo Report</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin: 40px; color: #2d3748; background-color: #f7fafc; line-height: 1.5; }");
            sb.AppendLine(".container { max-width: 1000px; margin: 0 auto; }");
            sb.AppendLine(".header-container { display: flex; justify-content: space-between; align-items: center; border-bottom: 3px solid #2b6cb0; padding-bottom: 15px; margin-bottom: 5px; }");
            sb.AppendLine("h1 { color: #1a365d; margin: 0; font-size: 28px; }");
            sb.AppendLine("h2 { color: #1a365d; margin: 0 0 8px 0; font-size: 20px; word-break: break-all; }");
            sb.AppendLine("h3 { color: #2d3748; margin: 18px 0 8px 0; font-size: 15px; border-bottom: 1px solid #e2e8f0; padding-bottom: 6px; }");
            sb.AppendLine(".print-btn { background-color: #3182ce; color: white; border: none; padding: 10px 18px; border-radius: 4px; font-weight: bold; cursor: pointer; font-size: 14px; }");
            sb.AppendLine(".print-btn:hover { background-color: #2b6cb0; }");
            sb.AppendLine(".date { color: #718096; font-size: 14px; margin-bottom: 30px; }");
            // The page-break-after rule makes each card print on its own page. The print media
            // rules below remove the background, shadow and print button from the printed page.
            sb.AppendLine(".photo-card { background: white; padding: 25px; border-radius: 6px; box-shadow: 0 4px 6px rgba(0,0,0,0.05); margin-bottom: 25px; border-left: 4px solid #2b6cb0; page-break-after: always; }");
            sb.AppendLine(".photo-card:last-of-type { page-break-after: auto; }");
            sb.AppendLine(".preview { max-width: 480px; max-height: 360px; margin: 10px 0 16px 0; border: 1px solid #e2e8f0; }");
            sb.AppendLine("table.meta { width: 100%; border-collapse: collapse; margin-bottom: 8px; }");
            sb.AppendLine("table.meta td { padding: 6px 10px; border: 1px solid #e2e8f0; font-size: 13px; vertical-align: top; }");
            sb.AppendLine("table.meta td.label { width: 180px; font-weight: 600; background: #f7fafc; color: #4a5568; }");
            sb.AppendLine("table.faces { width: 100%; border-collapse: collapse; }");
            sb.AppendLine("table.faces td { padding: 8px; border: 1px solid #e2e8f0; vertical-align: top; font-size: 13px; }");
            sb.AppendLine("table.faces img { max-width: 80px; max-height: 100px; }");
            sb.AppendLine(".empty-message { color: #a0aec0; font-style: italic; font-size: 14px; }");
            sb.AppendLine("@media print {");
            sb.AppendLine("  body { background-color: white; margin: 0; padding: 0; }");
            sb.AppendLine("  .print-btn { display: none; }");
            sb.AppendLine("  .photo-card { box-shadow: none; border: 1px solid #e2e8f0; }");
            sb.AppendLine("}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");
            sb.AppendLine("  <div class=\"header-container\">");
            sb.AppendLine("    <h1>Tag That Photo — Photo Report</h1>");
            sb.AppendLine("    <button class=\"print-btn\" onclick=\"window.print()\">Print / Save to PDF</button>");
            sb.AppendLine("  </div>");
            // DateTime.Now is shown with the culture-dependent "f" pattern. The plural suffix
            // gives "1 photo" but "3 photos".
            sb.AppendLine($"  <div class=\"date\">Report Generated on: {DateTime.Now:f} &nbsp;·&nbsp; {photoCount} photo{(photoCount == 1 ? "" : "s")}</div>");
        }

        /// <summary>
        /// Appends one card in a fixed order: heading, preview, essential metadata, date, location,
        /// technical details, faces. NordetiaImage may be null, and each section handles that case
        /// itself.
        /// </summary>
        private async Task AppendPhotoSection(StringBuilder sb, ImageFile imageFile, int index, int total)
        {
            NordetiaImage nordetiaImage = imageFile.NordetiaImage;
            string filePath = imageFile.GetAbsoluteFilePath();
            // The name falls back from the file name to the image name, then to "Unknown".
            string fileName = imageFile.Name ?? nordetiaImage?.Name ?? "Unknown";

            sb.AppendLine("  <div class=\"photo-card\">");
            sb.AppendLine($"    <h2>{Encode(fileName)}</h2>");
            sb.AppendLine($"    <div class=\"date\">Photo {index} of {total}</div>");

            // An orientation ordinal of 1 is passed when there is no NordetiaImage.
            byte[] previewJpeg = CreatePhotoPreviewJpeg(filePath, nordetiaImage?.ExifOrientation ?? 1);
            // A null preview has two possible causes. It is reported as "not found" when the
            // original file is missing; otherwise it is reported as a load failure, which includes
            // a resolved path that is missing and exceptions swallowed by CreatePhotoPreviewJpeg.
            if (previewJpeg != null && previewJpeg.Length > 0)
            {
                sb.AppendLine($"    <img class=\"preview\" alt=\"{Encode(fileName)}\" src=\"{ToJpegDataUri(previewJpeg)}\" />");
            }
            else if (!File.Exists(filePath))
            {
                sb.AppendLine("    <p class=\"empty-message\">Image file not found</p>");
            }
            else
            {
                sb.AppendLine("    <p class=\"empty-message\">Image could not be loaded for display</p>");
            }

            // Without a NordetiaImage the id is 0, which LoadKeywords treats as having no
            // keywords.
            string keywords = await LoadKeywords(nordetiaImage?.Id ?? 0);

            AppendEssentialMetadata(sb, nordetiaImage, keywords);
            AppendDateDetails(sb, nordetiaImage);
            AppendLocation(sb, nordetiaImage);
            AppendTechnicalDetails(sb, imageFile, nordetiaImage, filePath);
            await AppendFaces(sb, nordetiaImage, imageFile, filePath);

            sb.AppendLine("  </div>");
        }

        /// <summary>
        /// Returns an empty string for ids of 0 or less. Otherwise it drops entries that have a
        /// null Keyword or blank text, sorts case-insensitively in the current culture, and joins
        /// with ", ". For example, "beach" and "Alps" become "Alps, beach". Duplicates are kept.
        /// </summary>
        private async Task<string> LoadKeywords(long nordetiaImageId)
        {
            if (nordetiaImageId <= 0)
                return string.Empty;

            var imageKeywords = await nordetiaImageKeywordService.GetByNordetiaImage(nordetiaImageId);

            var keywords = imageKeywords
                .Where(k => k.Keyword != null && !string.IsNullOrWhiteSpace(k.Keyword.Text))
                .Select(k => k.Keyword.Text)
                .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase);

            return string.Join(", ", keywords);
        }

        private static void AppendEssentialMetadata(StringBuilder sb, NordetiaImage nordetiaImage, string keywords)
        {
            sb.AppendLine("    <h3>Essential Metadata</h3>");

            // Unlike the date and location sections, this heading is always written. When every
            // value is blank, a placeholder message replaces the table.
            bool hasAny =
                !string.IsNullOrWhiteSpace(nordetiaImage?.Title)
                || !string.IsNullOrWhiteSpace(nordetiaImage?.Description)
                || !string.IsNullOrWhiteSpace(FormatImageDate(nordetiaImage))
                || !string.IsNullOrWhiteSpace(nordetiaImage?.Author)
                || !string.IsNullOrWhiteSpace(nordetiaImage?.Copyright)
                || !string.IsNullOrWhiteSpace(keywords);

            if (!hasAny)
            {
                sb.AppendLine("    <p class=\"empty-message\">No essential metadata</p>");
                return;
            }

            sb.AppendLine("    <table class=\"meta\">");
            AppendRow(sb, "Title", nordetiaImage?.Title);
            AppendRow(sb, "Description", nordetiaImage?.Description);
            AppendRow(sb, "Date Created", FormatImageDate(nordetiaImage));
            AppendRow(sb, "Artist/Creator", nordetiaImage?.Author);
            AppendRow(sb, "Copyright", nordetiaImage?.Copyright);
            AppendRow(sb, "Keywords", keywords);
            sb.AppendLine("    </table>");
        }

        /// <summary>
        /// The whole section, heading included, is omitted when there is no image or none of the
        /// four values is present.
        /// </summary>
        private static void AppendDateDetails(StringBuilder sb, NordetiaImage nordetiaImage)
        {
            if (nordetiaImage == null)
                return;

            bool hasAny = nordetiaImage.ImageDatePrecision.HasValue
                || nordetiaImage.HasDateDiscrepancy
                || nordetiaImage.AlternateImageDate.HasValue
                || nordetiaImage.ImageMetadataDate.HasValue;

            if (!hasAny)
                return;

            sb.AppendLine("    <h3>Date Details</h3>");
            sb.AppendLine("    <table class=\"meta\">");

            if (nordetiaImage.ImageDatePrecision.HasValue)
                AppendRow(sb, "Date Precision", FormatDatePrecision(nordetiaImage.ImageDatePrecision.Value));

            // HasDateDiscrepancy is a plain bool, so only true adds a row.
            if (nordetiaImage.HasDateDiscrepancy)
                AppendRow(sb, "Date Discrepancy", "Yes — conflicting date-taken values were found in the file metadata");

            if (nordetiaImage.AlternateImageDate.HasValue)
                AppendRow(sb, "Alternate Date", nordetiaImage.AlternateImageDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));

            if (nordetiaImage.ImageMetadataDate.HasValue)
                AppendRow(sb, "Metadata Date", nordetiaImage.ImageMetadataDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));

            sb.AppendLine("    </table>");
        }

        private static void AppendLocation(StringBuilder sb, NordetiaImage nordetiaImage)
        {
            if (nordetiaImage == null)
                return;

            // A latitude or a longitude alone is enough to show the section. Blank text rows are
            // then dropped by AppendRow.
            bool hasAny =
                !string.IsNullOrWhiteSpace(nordetiaImage.LocationTitle)
                || !string.IsNullOrWhiteSpace(nordetiaImage.AddressLine)
                || !string.IsNullOrWhiteSpace(nordetiaImage.AddressCity)
                || !string.IsNullOrWhiteSpace(nordetiaImage.AddressRegion)
                || !string.IsNullOrWhiteSpace(nordetiaImage.AddressCountry)
                || nordetiaImage.GpsLatLocation.HasValue
                || nordetiaImage.GpsLonLocation.HasValue;

            if (!hasAny)
                return;

            sb.AppendLine("    <h3>Location Information</h3>");
            sb.AppendLine("    <table class=\"meta\">");
            AppendRow(sb, "Location Name", nordetiaImage.LocationTitle);
            AppendRow(sb, "Sublocation", nordetiaImage.AddressLine);
            AppendRow(sb, "City", nordetiaImage.AddressCity);
            AppendRow(sb, "State/Province", nordetiaImage.AddressRegion);
            AppendRow(sb, "Country", nordetiaImage.AddressCountry);

            if (nordetiaImage.GpsLatLocation.HasValue)
                AppendRow(sb, "GPS Latitude", $"{nordetiaImage.GpsLatLocation.Value:0.000000}°");

            if (nordetiaImage.GpsLonLocation.HasValue)
                AppendRow(sb, "GPS Longitude", $"{nordetiaImage.GpsLonLocation.Value:0.000000}°");

            sb.AppendLine("    </table>");
        }

        /// <summary>
        /// This section is always written. The filename and path rows are skipped if they are
        /// blank.
        /// </summary>
        private static void AppendTechnicalDetails(StringBuilder sb, ImageFile imageFile, NordetiaImage nordetiaImage, string filePath)
        {
            sb.AppendLine("    <h3>Technical Details</h3>");
            sb.AppendLine("    <table class=\"meta\">");
            AppendRow(sb, "Filename", imageFile.Name);
            AppendRow(sb, "File Path", filePath);

            if (nordetiaImage != null)
            {
                AppendRow(sb, "File Type", nordetiaImage.Type.ToString());
                // A FileSize of 0 or less leaves out the size row.
                if (nordetiaImage.FileSize > 0)
                    AppendRow(sb, "File Size", IOUtilities.GetFileSizeBytesReadable(nordetiaImage.FileSize));

                Size displaySize = nordetiaImage.GetExifCorrectedSize();
                AppendRow(sb, "Image Width", $"{displaySize.Width} px");
                AppendRow(sb, "Image Height", $"{displaySize.Height} px");
                AppendRow(sb, "Orientation", ExifOrientation.GetByOrdinal(nordetiaImage.ExifOrientation).Name);
            }

            if (imageFile.LastScannedDate.HasValue)
                AppendRow(sb, "Last Scanned", imageFile.LastScannedDate.Value.ToString("f"));

            sb.AppendLine("    </table>");
        }

        /// <summary>
        /// Lists faces that are not deleted, sorted by display name and then by X. All unnamed
        /// faces sort together as "Unidentified".
        /// </summary>
        private async Task AppendFaces(StringBuilder sb, NordetiaImage nordetiaImage, ImageFile imageFile, string filePath)
        {
            sb.AppendLine("    <h3>People / Face Regions</h3>");

            if (nordetiaImage == null)
            {
                sb.AppendLine("    <p class=\"empty-message\">No face regions detected</p>");
                return;
            }

            // The faces are requested with includePeople: true; PersonDisplayName reads
            // face.Person for each face.
            var faces = (await faceService.GetFacesByNordetiaImage(nordetiaImage.Id, includePeople: true))
                .Where(f => !f.Deleted)
                .OrderBy(f => PersonDisplayName(f), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.X)
                .ToList();

            if (faces.Count == 0)
            {
                sb.AppendLine("    <p class=\"empty-message\">No face regions detected</p>");
                return;
            }

            sb.AppendLine("    <table class=\"faces\">");
            foreach (Face face in faces)
            {
                string name = PersonDisplayName(face);
                byte[] thumbBytes = GetFaceThumbnailBytes(face, nordetiaImage, imageFile, filePath);

                StringBuilder info = new StringBuilder();
                // The name is encoded here, and the numeric fields need no encoding. This is why
                // the finished info string is inserted at 635 without further encoding.
                info.Append($"Name: {Encode(name)}<br/>");
                info.Append($"Position: ({face.X}, {face.Y})<br/>");
                info.Append($"Size: {face.Width} × {face.Height} px");

                // Quality shows up to two decimals: 0.8765 becomes "0.88" and 1 becomes "1".
                if (face.Quality.HasValue)
                    info.Append($"<br/>Quality: {face.Quality.Value:0.##}");

                info.Append($"<br/>Source: {Encode(FormatFaceSource(face.Source))}");

                sb.AppendLine("      <tr>");
                if (thumbBytes != null && thumbBytes.Length > 0)
                    sb.AppendLine($"        <td style=\"width:100px\"><img alt=\"{Encode(name)}\" src=\"{ToJpegDataUri(thumbBytes)}\" /></td>");
                else
                    sb.AppendLine("        <td style=\"width:100px\" class=\"empty-message\">[No thumbnail]</td>");

                sb.AppendLine($"        <td>{info}</td>");
                sb.AppendLine("      </tr>");
            }
            sb.AppendLine("    </table>");
        }

        /// <summary>
        /// Tries the stored thumbnail first, then generates one from the source file if it exists.
        /// Errors are logged and give null, which the face table shows as "[No thumbnail]".
        /// </summary>
        private byte[] GetFaceThumbnailBytes(Face face, NordetiaImage nordetiaImage, ImageFile imageFile, string filePath)
        {
            try
            {
                if (face.ThumbnailId.HasValue)
                {
                    Thumbnail thumbnail = thumbnailService.GetThumbnail(face.ThumbnailId.Value);
                    // A stored thumbnail with empty data falls through to generation.
                    if (thumbnail?.Data != null && thumbnail.Data.Length > 0)
                        return thumbnail.Data;
                }

                if (File.Exists(filePath))
                {
                    Thumbnail thumb = thumbnailService.GenerateScaledFaceThumbnail(nordetiaImage, imageFile, face);
                    return thumb?.Data;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not create face thumbnail for face {0}", face.Id);
            }

            return null;
        }

        /// <summary>
        /// Catches any exception from loading or encoding, so a bad image becomes a message in its
        /// card instead of an error card. The JPEG quality is fixed at 80.
        /// </summary>
        private byte[] CreatePhotoPreviewJpeg(string filePath, int exifOrientation)
        {
            try
            {
                return PhotoHtmlJpegPreview.Create(
                    imageFileUtilities,
                    filePath,
                    exifOrientation,
                    PhotoPreviewMaxWidth,
                    PhotoPreviewMaxHeight,
                    jpegQuality: 80L);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not create photo preview for '{0}'", filePath);
                return null;
            }
        }

        /// <summary>
        /// Blank or whitespace values add no row, which is how the metadata tables leave out empty
        /// fields. The label and the value are both encoded.
        /// </summary>
        private static void AppendRow(StringBuilder sb, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            sb.AppendLine("      <tr>");
            sb.AppendLine($"        <td class=\"label\">{Encode(label)}</td>");
            sb.AppendLine($"        <td>{Encode(value)}</td>");
            sb.AppendLine("      </tr>");
        }

        /// <summary>
        /// A null face, a missing Person or a blank name all give "Unidentified".
        /// </summary>
        private static string PersonDisplayName(Face face)
        {
            if (face?.Person != null && !string.IsNullOrWhiteSpace(face.Person.Name))
                return face.Person.Name;

            return "Unidentified";
        }

        /// <summary>
        /// Any FaceSource value not listed here shows as "Unspecified".
        /// </summary>
        private static string FormatFaceSource(FaceSource source)
        {
            switch (source)
            {
                case FaceSource.ImportedFace:
                    return "Imported";
                case FaceSource.ARFaceRecLib:
                    return "Detected";
                case FaceSource.Manual:
                    return "Manual";
                default:
                    return "Unspecified";
            }
        }

        private static string FormatImageDate(NordetiaImage nordetiaImage)
        {
            // A default DateTime counts as no date, so the "Date Created" row is skipped.
            if (nordetiaImage?.ImageDate == null || nordetiaImage.ImageDate == default(DateTime))
                return null;

            DateTime date = nordetiaImage.ImageDate.Value;
            // A null or unlisted precision falls to the full date-and-time pattern.
            switch (nordetiaImage.ImageDatePrecision)
            {
                case DatePrecision.YearOnly:
                    return date.ToString("yyyy");
                case DatePrecision.DateOnly:
                    return date.ToString("yyyy-MM-dd");
                default:
                    return date.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        private static string FormatDatePrecision(DatePrecision precision)
        {
            switch (precision)
            {
                case DatePrecision.YearOnly:
                    return "Year only";
                case DatePrecision.DateOnly:
                    return "Date only";
                default:
                    return "Full date and time";
            }
        }

        /// <summary>
        /// Embeds the bytes directly in the page, so the report does not depend on file paths.
        /// </summary>
        private static string ToJpegDataUri(byte[] jpegBytes)
        {
            return "data:image/jpeg;base64," + Convert.ToBase64String(jpegBytes);
        }

        /// <summary>
        /// Null becomes an empty string. HtmlEncode escapes characters such as &lt;, &amp; and
        /// quotes, so the same helper serves both element text and the quoted alt attributes.
        /// </summary>
        private static string Encode(string value)
        {
            return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}
