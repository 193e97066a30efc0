using System;
using System.Collections.Generic;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// XMP (Extensible Metadata Platform) metadata extracted from XMP packets.
    /// These are XML-based packets that can be embedded in the file or stored as a sidecar (.xmp) file.
    /// </summary>
    public class ImageXmpMetadata
    {
        public string CreatorTool { get; set; } = null!;
        public DateTime? MetadataDate { get; set; }
        public MicrosoftImageRegionInfo MicrosoftRegionInfo { get; set; } = null!;
        public MwgRegions MwgRegions { get; set; } = null!;
        public IptcImageRegions IptcImageRegions { get; set; } = null!;
        public List<string> Tags { get; set; } = null!;
        public GpsPosition GpsPosition { get; set; } = null!;
        public DateTime? DateModified { get; set; }
        public DateTime? DateTaken { get; set; }
        /// <summary>
        /// Only XMP carries a rating; the IFD metadata has no counterpart.
        /// </summary>
        public Rating Rating { get; set; } = null!;
        public Address AddressOfLocationShown { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string Author { get; set; } = null!;
        public string Copyright { get; set; } = null!;
    }
}
