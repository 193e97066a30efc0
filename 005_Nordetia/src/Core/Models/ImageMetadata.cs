using System;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Metadata read from an image file; nullable dates stay null when the file does not carry
    /// them.
    /// </summary>
    public class ImageMetadata
    {
        public DateTime? DateTaken { get; set; }
        public string CreatorTool { get; set; }
        public DateTime? MetadataDate { get; set; }
        public string CreationSoftware { get; set; }
        /// <summary>
        /// Microsoft and MWG face-region formats are held side by side, since a file may carry
        /// either or both.
        /// </summary>
        public MicrosoftImageRegionInfo MicrosoftRegionInfo { get; set; }
        public MwgRegions MwgRegions { get; set; }
        public TagList Tags { get; set; }
        public GpsPosition GpsPosition { get; set; }
        public DateTime? DateModified { get; set; }
        public Rating Rating { get; set; }
        public Address AddressOfLocationShown { get; set; } // It's not necessarily accurate for a variety of reasons (e.g., the GPS may have shown the coordinates of a business and not the location where the photo was taken)
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
