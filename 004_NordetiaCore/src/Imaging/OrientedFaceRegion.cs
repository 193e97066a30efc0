
namespace Nordetia.Core.Imaging;

/// <summary>
/// Utilities for oriented-EXIF geometry: projecting region center coordinates
/// from the original sensor frame into the orientation-normalized frame
/// used by proxies, GLB meshes, and the web/desktop UI.
///
/// MWG Area X/Y/W/H are normalized to the pixel dimensions of the *original* file
/// (the sensor frame), but are read straight off the original bytes - so they
/// ignore the EXIF orientation latent in those bytes. Consumers that render
/// against an oriented frame (where the EXIF has been baked into the pixel grid)
/// need to rotate the box to match.
///
/// EXIF Orientation reference:
///   1 = Normal                           2 = Mirror horizontal
///   3 = Rotate 180                       4 = Mirror vertical
///   5 = Mirror horizontal + rotate 270   6 = Rotate 90
///   7 = Mirror horizontal + rotate 90    8 = Rotate 270
///
/// In the oriented frame, the center of a region in a raw frame of size (W, H)
/// is mapped by:
///   * 1, unset    identity
///   * 2           x -> W - x      (mirror horizontal)
///   * 3           (x,y) -> (W-x, H-y)   (rotate 180)
///   * 4           y -> H - y      (mirror vertical)
///   * 5           (x,y) -> (y,   x),    W/H swapped
///   * 6           (x,y) -> (H-y, x),    W/H swapped
///   * 7           (x,y) -> (H-y, W-x),  W/H swapped
///   * 8           (x,y) -> (y,   W-x),  W/H swapped
/// </summary>
public static class OrientedFaceRegion
{
    /// <summary>
    /// Project a center point (raw sensor frame) into the oriented frame.
    /// Returns the projected center and corrected width/height.
    /// </summary>
    public static (double X, double Y, double W, double H) ProjectCenter(
        double centerX, double centerY, double width, double height,
        int rawWidth, int rawHeight, int exifOrientation)
    {
        // Only the box size swaps for transposed orientations, while rawWidth and rawHeight stay
        // as given. For raw 4000x3000, orientation 6, centre (1000, 500) and size 200x100, the
        // result is centre (2500, 1000) and size 100x200.
        double sw = height, sh = width; // swapped
        switch (exifOrientation)
        {
            case 2: return (rawWidth - centerX, centerY, width, height);                      // mirror horiz
            case 3: return (rawWidth - centerX, rawHeight - centerY, width, height);          // rotate 180
            case 4: return (centerX, rawHeight - centerY, width, height);                     // mirror vert
            case 5: return (centerY, centerX, sw, sh);                                        // mirror horiz + rot270
            case 6: return (rawHeight - centerY, centerX, sw, sh);                            // rot 90
            case 7: return (rawHeight - centerY, rawWidth - centerX, sw, sh);                 // mirror horiz + rot90
            case 8: return (centerY, rawWidth - centerX, sw, sh);                             // rot 270
            // Covers 1, unset (0) and any out-of-range value, returning the input unchanged. This
            // matches the fallback in OrientedSize.
            default: return (centerX, centerY, width, height);
        }
    }

    /// <summary>
    /// For orientations 5-8, the oriented image is transposed (W and H swap).
    /// For 1-4 the oriented dimensions equal the raw dimensions.
    /// </summary>
    public static (int OrientedWidth, int OrientedHeight) OrientedSize(
        int rawWidth, int rawHeight, int exifOrientation)
    {
        // Must stay in step with the cases in ProjectCenter that swap width and height, or
        // percentages get divided by the wrong axis.
        if (exifOrientation >= 5 && exifOrientation <= 8)
            return (rawHeight, rawWidth);
        return (rawWidth, rawHeight);
    }

    /// <summary>
    /// Convert a region center + size (in the raw original frame)
    /// to a % tuple in the oriented frame, suitable for CSS positioning.
    /// </summary>
    public static bool TryToPercent(
        double centerX, double centerY, double width, double height,
        int rawWidth, int rawHeight, int exifOrientation,
        out double left, out double top, out double boxWidth, out double boxHeight)
    {
        left = top = boxWidth = boxHeight = 0;
        // All outputs stay 0 when this returns false. The guard also keeps the divisions below
        // away from zero.
        if (rawWidth <= 0 || rawHeight <= 0 || width <= 0 || height <= 0) return false;

        var (ow, oh) = OrientedSize(rawWidth, rawHeight, exifOrientation);
        if (ow <= 0 || oh <= 0) return false;

        var (cx, cy, aw, ah) = ProjectCenter(centerX, centerY, width, height, rawWidth, rawHeight, exifOrientation);

        // Converts the projected centre to the top-left corner. Results are not clamped, so a box
        // at the edge can give a value below 0 or above 100. Continuing the ProjectCenter example
        // with an oriented size of 3000x4000: left = (2500-50)/3000*100 = 81.67, top =
        // (1000-100)/4000*100 = 22.5, width = 3.33, height = 5.
        left = ((cx - aw / 2.0) / ow) * 100.0;
        top = ((cy - ah / 2.0) / oh) * 100.0;
        boxWidth = (aw / ow) * 100.0;
        boxHeight = (ah / oh) * 100.0;
        return boxWidth > 0 && boxHeight > 0;
    }
}
