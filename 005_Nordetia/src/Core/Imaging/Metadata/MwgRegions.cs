/*
 * Groups MWG regions with the dimensions they were measured against and the image's EXIF
 * orientation. All three properties have private setters, so they are fixed at construction. The
 * list and the dimensions object can still be changed through their references.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class MwgRegions
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private MwgAppliedToDimensions _appliedToDimension;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<MwgRegion> _regionList;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ExifOrientation _exifOrientation;

        public MwgAppliedToDimensions AppliedToDimensions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _appliedToDimension;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set => _appliedToDimension = value;
        }

        public List<MwgRegion> RegionList
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _regionList;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set => _regionList = value;
        }

        public ExifOrientation Orientation
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _exifOrientation;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set => _exifOrientation = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MwgRegions()
        {
            // Neither property is null after this constructor, but Orientation keeps the enum's
            // default value. The zeroed dimensions make AppliedToDimensions.IsValid return false.
            RegionList = new List<MwgRegion>();
            AppliedToDimensions = new MwgAppliedToDimensions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MwgRegions(List<MwgRegion> regionList, MwgAppliedToDimensions appliedToDimensions, ExifOrientation exifOrientation)
        {
            // The given list and dimensions are stored by reference, not copied, and null is
            // accepted. Later changes made by the caller show through this instance.
            RegionList = regionList;
            AppliedToDimensions = appliedToDimensions;
            Orientation = exifOrientation;
        }
    }
}
