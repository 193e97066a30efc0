/*
 * Holds settable search filter settings: text filters, include and exclude lists for people,
 * groups and keywords, face options, a folder, a date range and per-file-type keep flags. The
 * constructor gives every list an empty, non-null instance and sets all five keep flags to true.
 * The other booleans start false, and the strings and dates start null.
 */
using System;
using System.Collections.Generic;

using NLog;


namespace Nordetia.ViewModels.Search;

public class SearchViewModelState
{
    public string NameFilter { get; set; }

    public string MetadataFilter { get; set; }

    public string LocationFilter { get; set; }

    public bool IsAdvancedFilterDisplayed { get; set; }

    public List<string> IncludePeople { get; set; }

    public List<string> ExcludePeople { get; set; }

    public List<string> IncludeGroups { get; set; }

    public List<string> ExcludeGroups { get; set; }

    public bool IncludePhotosWithZeroFaces { get; set; }

    public bool IncludeAllSelectedPeople { get; set; }

    public bool IncludePhotosWithOnlyPeople { get; set; }

    public bool IncludePhotosWithUntaggedFaces { get; set; }

    public bool DuplicatesOnly { get; set; }

    public List<string> IncludeKeywords { get; set; }

    public List<string> ExcludeKeywords { get; set; }

    public string SearchInFolder { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? Enddate { get; set; }

    public bool KeepJpeg { get; set; }

    public bool KeepPng { get; set; }

    public bool KeepTiff { get; set; }

    public bool KeepHeic { get; set; }

    public bool KeepRaw { get; set; }

    public SearchViewModelState()
    {
        IncludePeople = [];
        ExcludePeople = [];
        IncludeGroups = [];
        ExcludeGroups = [];
        IncludeKeywords = [];
        ExcludeKeywords = [];
        // A chained assignment sets all five file-type flags to true.
        KeepJpeg = KeepPng = KeepTiff = KeepHeic = KeepRaw = true;
    }
}
