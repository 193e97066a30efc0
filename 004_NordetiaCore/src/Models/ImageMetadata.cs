/*
 * Collects the metadata read for one image as settable properties: capture and modification dates,
 * software fields, face regions in three formats, tags, GPS position, rating, the address and
 * title of the location shown, descriptive text and EXIF orientation.
 */
using System;

using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Models;

public class ImageMetadata
{
    public DateTime? DateTaken { get; set; }
    
    public bool HasDateDiscrepancy { get; set; }

    public DateTime? AlternateDateTaken { get; set; }

    public string CreatorTool { get; set; }

    public DateTime? MetadataDate { get; set; }

    public string CreationSoftware { get; set; }
    
    public MicrosoftImageRegionInfo MicrosoftRegionInfo { get; set; }
    
    public MwgRegions MwgRegions { get; set; }
    
    public IptcImageRegions IptcImageRegions { get; set; }
    
    public TagList Tags { get; set; }

    public GpsPosition GpsPosition { get; set; }

    /// <summary>
    /// sometimes this is different than the file system modified date. Needs to be saved to the DB.
    /// </summary>
    public DateTime? DateModified { get; set; }
    
    public Rating Rating { get; set; }

    public Address AddressOfLocationShown { get; set; }

    public string LocationTitle { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string Author { get; set; }

    public string Copyright { get; set; }

    /// <summary>
    /// Orientation starts at 1, the EXIF value for an upright image, so an instance that is never
    /// assigned one reads as unrotated.
    /// </summary>
    public int ExifOrientation { get; set; } = 1;
}
