/*
 * Two plain property bags carry image metadata and contain no logic. LoadIfdMetadata in the reader
 * base returns ImageIfdMetadata, and ImageXmpMetadata holds XMP values. Both have matching members
 * for dates, tags, GPS position, location address, title and description. The XMP class adds a
 * creator tool, a metadata date, a rating, and two kinds of face-region data.
 */
using System;
using System.Collections.Generic;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Services.Imaging
{
  public class ImageIfdMetadata
  {
    /// <summary>
    /// Width and height are nullable, so an absent value stays distinct from zero.
    /// </summary>
    public int? ImageWidth { get; set; }

    public int? ImageHeight { get; set; }

    public DateTime? DateTaken { get; set; }

    public Address AddressOfLocationShown { get; set; }

    public string CreationSoftware { get; set; }

    public List<string> Tags { get; set; }

    public GpsPosition GpsPosition { get; set; }

    public DateTime? DateModified { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }
  }

  public class ImageXmpMetadata
  {
    // XMP basic
    public string CreatorTool { get; set; }

    public DateTime? MetadataDate { get; set; }

    // Microsoft regions
    public MicrosoftImageRegionInfo MicrosoftRegionInfo { get; set; }

    // MWG regions
    public MwgRegions MwgRegions { get; set; }

    // Keywords/tags
    public List<string> Tags { get; set; }

    // GPS metadata
    public GpsPosition GpsPosition { get; set; }

    // DateModified and DateTaken
    public DateTime? DateModified { get; set; }

    public DateTime? DateTaken { get; set; }

    // Rating
    public Rating Rating { get; set; }

    public Address AddressOfLocationShown { get; set; }

    // Title and description
    public string Title { get; set; }

    public string Description { get; set; }
  }
}
