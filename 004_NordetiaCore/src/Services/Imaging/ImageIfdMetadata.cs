using System;
using System.Collections.Generic;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// IFD (Image File Directory) metadata extracted from EXIF tags a.k.a. authoritative source of truth.
    /// These are structured binary tags embedded in the image file.
    /// </summary>
    public class ImageIfdMetadata
    {
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        public DateTime? DateTaken { get; set; }
        public Address AddressOfLocationShown { get; set; } = null!;
        public string CreationSoftware { get; set; } = null!;
        public List<string> Tags { get; set; } = null!;
        public GpsPosition GpsPosition { get; set; } = null!;
        public DateTime? DateModified { get; set; }
        public string Title { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string Author { get; set; } = null!;
        public string Copyright { get; set; } = null!;
    }
}
