using Nordetia.Repository.Models;

namespace Nordetia.Core.Imaging;

/// <summary>
/// Extension methods for MetadataFeatures enum to check if specific features are supported for different image file types.
/// 
/// This class provides a convenient way to check what metadata capabilities each image format supports,
/// which is useful for determining how to handle metadata reading/writing operations.
/// </summary>
public static class MetadataFeatureExtensions
{
    // Define metadata features supported by different image file types
    // Each flag represents a specific metadata capability
    private const MetadataFeatures FEATURES_JPEG = MetadataFeatures.ReadExif | MetadataFeatures.ReadEmbeddedXmp | MetadataFeatures.ReadSidecarXmp | MetadataFeatures.WriteExif | MetadataFeatures.WriteEmbeddedXmp;    // JPEG supports EXIF, embedded XMP, and sidecar XMP reading
    /// <summary>
    /// Of the five types mapped here, TIFF is the only one carrying all six flags used in this
    /// class. JPEG differs only by lacking WriteXmpSidecar.
    /// </summary>
    private const MetadataFeatures FEATURES_TIFF = MetadataFeatures.ReadExif | MetadataFeatures.ReadEmbeddedXmp | MetadataFeatures.ReadSidecarXmp | MetadataFeatures.WriteExif | MetadataFeatures.WriteEmbeddedXmp | MetadataFeatures.WriteXmpSidecar; // TIFF supports EXIF, embedded XMP, sidecar XMP, and XMP sidecar writing
    /// <summary>
    /// PNG has EXIF reading but no WriteExif and no embedded XMP flags, so by these flags XMP can
    /// only be written to a sidecar.
    /// </summary>
    private const MetadataFeatures FEATURES_PNG = MetadataFeatures.ReadExif | MetadataFeatures.ReadSidecarXmp | MetadataFeatures.WriteXmpSidecar; // PNG supports EXIF reading and sidecar XMP
    /// <summary>
    /// RAW has no embedded read or write flags, so the sidecar is its only metadata source and
    /// target.
    /// </summary>
    private const MetadataFeatures FEATURES_RAW = MetadataFeatures.ReadSidecarXmp | MetadataFeatures.WriteXmpSidecar; // RAW supports only sidecar XMP
    /// <summary>
    /// HEIC carries neither ReadExif nor WriteExif.
    /// </summary>
    private const MetadataFeatures FEATURES_HEIC = MetadataFeatures.ReadEmbeddedXmp | MetadataFeatures.ReadSidecarXmp | MetadataFeatures.WriteEmbeddedXmp | MetadataFeatures.WriteXmpSidecar; // HEIC supports embedded XMP and sidecar XMP

    // Static dictionary that maps each image file type to its supported metadata features
    // This provides a single source of truth for feature capabilities across all file types
    static System.Collections.Specialized.ListDictionary featureMap;

    /// <summary>
    /// Every ImageFileType that callers may query must be added here. Looking up an unlisted type
    /// yields null, and unboxing null to MetadataFeatures throws. A requested combination of flags
    /// is supported only if every flag in it is set, and MetadataFeatures with no flags set passes
    /// for any mapped type.
    /// </summary>
    static MetadataFeatureExtensions()
    {
        // Initialize the feature map with all supported image types and their capabilities
        // This mapping reflects the actual implementation status of each format
        featureMap = new System.Collections.Specialized.ListDictionary();
        // A duplicate key makes Add throw inside the static constructor. Every later use of the
        // class then fails with TypeInitializationException.
        featureMap.Add(ImageFileType.Jpeg, FEATURES_JPEG);    // JPEG - EXIF/XMP support with embedded and sidecar options
        featureMap.Add(ImageFileType.Png, FEATURES_PNG);      // PNG - EXIF reading and sidecar XMP
        featureMap.Add(ImageFileType.Tiff, FEATURES_TIFF);    // TIFF - full support including EXIF and XMP
        featureMap.Add(ImageFileType.Heic, FEATURES_HEIC);    // HEIC - embedded XMP and sidecar XMP
        featureMap.Add(ImageFileType.Raw, FEATURES_RAW);      // RAW - sidecar XMP only
    }

    /// <summary>
    /// Checks if a specific metadata feature is supported for a given image file type.
    /// 
    /// This method performs a bitwise AND operation between the supported features for the file type
    /// and the requested feature. Returns true only if the requested feature is fully supported.
    /// </summary>
    /// <param name="imageFileType">The image file type to check (Jpeg, Png, Tiff, Heic, Raw)</param>
    /// <param name="feature">The metadata feature to check for support</param>
    /// <returns>True if the feature is supported for the specified file type, false otherwise</returns>
    /// <example>
    /// <code>
    /// bool supportsEmbeddedXmp = ImageFileType.Jpeg.IsFeatureMetadataSupported(MetadataFeatures.ReadEmbeddedXmp);
    /// // Returns true - JPEG supports embedded XMP
    /// 
    /// bool supportsXmpWrite = ImageFileType.Png.IsFeatureMetadataSupported(MetadataFeatures.WriteEmbeddedXmp);
    /// // Returns false - PNG does not support writing embedded XMP
    /// </code>
    /// </example>
    public static bool IsFeatureMetadataSupported(this ImageFileType imageFileType, MetadataFeatures feature)
    {
        // Use bitwise AND to check if the specific feature flag is set for this file type
        return ((MetadataFeatures)featureMap[imageFileType] & feature) == feature;
    }
}
