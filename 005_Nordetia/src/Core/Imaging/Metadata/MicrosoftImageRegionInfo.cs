/*
 * Holds a lazily created list of MicrosoftImageRegion entries, with order-sensitive equality and
 * copying. Clone builds a new list and calls Clone on each region instead of sharing the source
 * list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class MicrosoftImageRegionInfo : ICloneable
    {
        private List<MicrosoftImageRegion> _microsoftImageRegions;

        public List<MicrosoftImageRegion> Regions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Reading Regions never yields null. A null list, whether never set or set to null
                // through the setter, is replaced by an empty one on the next read.
                if (_microsoftImageRegions == null)
                {
                    _microsoftImageRegions = new List<MicrosoftImageRegion>();
                }

                return _microsoftImageRegions;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _microsoftImageRegions = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object unknownObject)
        {
            // Instances are equal only when counts match and each region equals the one at the
            // same index. The same regions in another order, or an argument that is not a
            // MicrosoftImageRegionInfo (including null), give false.
            if (unknownObject is MicrosoftImageRegionInfo)
            {
                var infoTo = (unknownObject as MicrosoftImageRegionInfo);
                if (
                    infoTo.Regions.Count == Regions.Count
                    )
                {
                    for (var i = 0; i < Regions.Count; i++)
                    {
                        if (!Regions[i].Equals(infoTo.Regions[i]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Clone()
        {
            var cloned = new MicrosoftImageRegionInfo();
            cloned.Regions = new List<MicrosoftImageRegion>();
            foreach (var item in Regions)
            {
                // The as cast yields null if Clone returns another type, so the copy can hold null
                // entries.
                cloned.Regions.Add(item.Clone() as MicrosoftImageRegion);
            }
            return cloned;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // The hash is the inherited object one, not derived from the regions.
            return base.GetHashCode();
        }
    }
}
