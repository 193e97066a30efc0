/*
 * Bundles the filters for an image file search as public fields: include and exclude lists for
 * people, groups and keywords, flags for faces and duplicates, an optional time range, file name,
 * metadata and location text filters, image file types and a base directory.
 */
using System;
using System.Collections.Generic;

using Nordetia.Repository.Models;

namespace Nordetia.Core.Models;

public class ImageFileSearchCriteria
{
    public IEnumerable<string> IncludedPeopleNames;
    
    public IEnumerable<string> ExcludedPeopleNames;

    public IEnumerable<string> IncludedGroupNames;

    public IEnumerable<string> ExcludedGroupNames;

    public IEnumerable<string> IncludedKeywords;
    
    public IEnumerable<string> ExcludedKeywords;

    public bool IncludePhotosWithZeroFaces;
    
    public bool IncludeAllSelectedPeople;
        
    public bool IncludePhotosWithOnlyPeople;
    
    public bool IncludePhotosWithUntaggedFaces;
    
    public bool DuplicatesOnly;

    public DateTime? StartTime;
    
    public DateTime? EndTime;
    
    public string FileNameFilter;

    public string MetadataFilter;

    public string LocationFilter;
    
    public IEnumerable<ImageFileType> IncludedImageFileTypes;
    
    public string BaseDirectory;
}
