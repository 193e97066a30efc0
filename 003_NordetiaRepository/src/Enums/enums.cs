/*
 * Enums for date precision, metadata-section bit flags that combine because each section is a
 * distinct power of two, and face-scan modes.
 */
namespace Nordetia.Repository.Enums;

public enum DatePrecision
{
    FullDateTime,
    DateOnly,
    YearOnly,
    Month
}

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
    Author = 128,
    Copyright = 256,
    All = 447,
}

public enum FaceScanMode
{
    AddNewFaces = 0,
    ExistingFacesOnly,
}
