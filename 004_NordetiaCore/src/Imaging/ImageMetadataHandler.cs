using System;

namespace Nordetia.Core.Imaging
{
    /// <summary>
    /// Defines the types of metadata features the handler can operate on
    /// (read/writeonce inside and once maybe outside the image file)
    /// </summary>
    [Flags]
    public enum MetadataFeatures
    {
        /// <summary>
        /// Each value is a separate bit, so features combine with | and are tested with &amp;.
        /// </summary>
        ReadExif = 1 << 0,
        ReadEmbeddedXmp = 1 << 1,
        ReadSidecarXmp = 1 << 2,
        WriteExif = 1 << 3,
        WriteEmbeddedXmp = 1 << 4,
        /// <summary>
        /// For example, ReadExif | WriteExif is 1 | 8 = 9.
        /// </summary>
        WriteXmpSidecar = 1 << 5,
    }

    /// <summary>
    /// Specifies how a matched region is resolved.
    /// </summary>
    public enum RegionMatchAction
    {
        /// <summary>
        /// Keep the existing region.
        /// </summary>
        KeepExisting,
        /// <summary>
        /// Keep the detected region.
        /// </summary>
        KeepDetected,
        /// <summary>
        /// Merge the existing and detected regions.
        /// </summary>
        Merge
    }
}
