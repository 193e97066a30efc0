/*
 * Turns an image file on disk into scaled JPEG bytes that the HTML report embeds inline. Create
 * and CreatePair follow the same path: check the source path, ask imageFileUtilities for a
 * readable path and check it again, load it with System.Drawing, rotate it by the EXIF
 * orientation, and copy it into a Bitmap. ScaleToJpeg then fits that bitmap inside a size limit
 * without enlarging it, and encodes it. A missing file gives null results, while decode errors are
 * left for the caller to handle.
 */
using System.Drawing;
using System.IO;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Imaging;

namespace Nordetia.Core.Services.Export
{
    /// <summary>
    /// Embeds the actual image as JPEG data so the HTML report does not depend on file paths when sharing.
    /// </summary>
    internal static class PhotoHtmlJpegPreview
    {
        /// <summary>
        /// Returns null when either path check fails. Exceptions from Image.FromFile are not caught
        /// here; CreatePhotoPreviewJpeg in the report service catches them.
        /// </summary>
        public static byte[] Create(
            IImageFileUtilities imageFileUtilities,
            string filePath,
            int exifOrientation,
            int maxWidth,
            int maxHeight,
            long jpegQuality)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null;

            // The file actually opened is the one returned here. It is checked again because it
            // may be empty or may not exist even when filePath does.
            string readablePath = imageFileUtilities.ResolveNativelySupportedFile(filePath);
            if (string.IsNullOrEmpty(readablePath) || !File.Exists(readablePath))
                return null;

            using var image = Image.FromFile(readablePath);
            // The rotation happens before scaling, so the fit box applies to the displayed
            // orientation: a rotation by 90 degrees swaps width and height first.
            image.RotateFlip(ExifOrientation.GetByOrdinal(exifOrientation).RotateFlipType);
            using var bitmap = new Bitmap(image);

            return ScaleToJpeg(bitmap, maxWidth, maxHeight, jpegQuality);
        }

        /// <summary>
        /// Decodes the file once and encodes it twice, at two sizes. Both outputs are set to null
        /// first, so every early return leaves them null.
        /// </summary>
        public static void CreatePair(
            IImageFileUtilities imageFileUtilities,
            string filePath,
            int exifOrientation,
            int maxWidth,
            int maxHeight,
            long jpegQuality,
            int thumbMaxWidth,
            int thumbMaxHeight,
            long thumbJpegQuality,
            out byte[] jpeg,
            out byte[] thumbJpeg)
        {
            jpeg = null;
            thumbJpeg = null;

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            string readablePath = imageFileUtilities.ResolveNativelySupportedFile(filePath);
            if (string.IsNullOrEmpty(readablePath) || !File.Exists(readablePath))
                return;

            using var image = Image.FromFile(readablePath);
            image.RotateFlip(ExifOrientation.GetByOrdinal(exifOrientation).RotateFlipType);
            using var bitmap = new Bitmap(image);

            jpeg = ScaleToJpeg(bitmap, maxWidth, maxHeight, jpegQuality);
            thumbJpeg = ScaleToJpeg(bitmap, thumbMaxWidth, thumbMaxHeight, thumbJpegQuality);
        }

        private static byte[] ScaleToJpeg(Bitmap bitmap, int maxWidth, int maxHeight, long jpegQuality)
        {
            // The smaller of the two ratios makes both sides fit. For 4000×3000 into 480×360 the
            // ratios are 0.12 and 0.12, giving 480×360. For 1000×3000 they are 0.48 and 0.12, so
            // 0.12 wins and the result is 120×360.
            double ratio = System.Math.Min(
                (double)maxWidth / bitmap.Width,
                (double)maxHeight / bitmap.Height);

            // The ratio is capped at 1 so small images are never enlarged: a 300×200 image stays
            // 300×200.
            if (ratio > 1.0)
                ratio = 1.0;

            // Math.Max(1, …) keeps at least one pixel. For example, 4000×3 at a ratio of 0.12
            // gives a height of Round(0.36) = 0, which becomes 1. A zero limit likewise gives 1×1.
            int newWidth = System.Math.Max(1, (int)System.Math.Round(bitmap.Width * ratio));
            int newHeight = System.Math.Max(1, (int)System.Math.Round(bitmap.Height * ratio));

            using var scaled = ImageUtils.ScaleBitmap(
                bitmap,
                new Size(newWidth, newHeight),
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic,
                System.Drawing.Drawing2D.CompositingQuality.Default,
                System.Drawing.Drawing2D.SmoothingMode.Default);

            return ImageUtils.GetJpegBytes(scaled, jpegQuality);
        }
    }
}
