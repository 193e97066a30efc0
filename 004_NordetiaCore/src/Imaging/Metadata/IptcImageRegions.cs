using System.Collections.Generic;

namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// The IPTC image regions (Iptc4xmpExt:ImageRegion) of an image.
    /// </summary>
    public class IptcImageRegions
    {
        public List<IptcImageRegion> Regions { get; set; } = new List<IptcImageRegion>();
    }

    /// <summary>
    /// One IPTC image region: the name of what it shows and its boundary.
    /// </summary>
    public class IptcImageRegion
    {
        public string Name { get; set; }

        public IptcRegionBoundary RegionBoundary { get; set; }

        /// <summary>
        /// False when there is no boundary or it is empty, as some other programs write.
        /// </summary>
        public bool HasValidDimensions => RegionBoundary != null && RegionBoundary.RbW > 0 && RegionBoundary.RbH > 0;
    }

    /// <summary>
    /// A rectangle region boundary (Iptc4xmpExt:RegionBoundary) in relative units: RbX and RbY are
    /// the top-left corner, RbW and RbH the size, each a fraction of the image width or height.
    /// </summary>
    public class IptcRegionBoundary
    {
        public double RbX { get; set; }

        public double RbY { get; set; }

        public double RbW { get; set; }

        public double RbH { get; set; }
    }
}
