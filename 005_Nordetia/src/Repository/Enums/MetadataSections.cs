/*
 * Bit flags selecting metadata sections, combinable with bitwise OR.
 */
using System;

namespace Nordetia.Repository.Enums
{
    [Flags]
    public enum MetadataSections
    {
        None = 0,
        FaceRegions = 1,
        GeoCoords = 2,
        Keywords = 4,
        DateTimeTaken = 8,
        Title = 16,
        Description = 32,
        Orientation = 64,
        /// <summary>
        /// All combines six flags, value 63, and leaves out Orientation (64).
        /// </summary>
        All = FaceRegions | GeoCoords | Keywords | DateTimeTaken | Title | Description
    }
}
