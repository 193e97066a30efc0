/*
 * Mutable settings bag for a search: name text, advanced-filter visibility, people and keyword
 * include/exclude lists, face toggles, a folder, an optional date range and per-file-type flags.
 */
using System;
using System.Collections.Generic;

namespace Nordetia.ViewModels.Search;

public class SearchViewModelState
{
    public string NameFilter { get; set; }
    public bool IsAdvancedFilterDisplayed { get; set; }

    public List<string> IncludePeople { get; set; }
    public List<string> ExcludePeople { get; set; }
    public bool IncludePhotosWithZeroFaces { get; set; }
    public bool IncludePhotosWithOnlyPeople { get; set; }
    public bool IncludePhotosWithUntaggedFaces { get; set; }
    public List<string> IncludeKeywords { get; set; }
    public List<string> ExcludeKeywords { get; set; }
    public string SearchInFolder { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? Enddate { get; set; }

    // File types to search for
    public bool KeepJpeg { get; set; }
    public bool KeepPng { get; set; }
    public bool KeepTiff { get; set; }
    public bool KeepHeic { get; set; }
    public bool KeepRaw { get; set; }

    public SearchViewModelState()
    {
        // Each list starts empty rather than null, so callers can add to it or enumerate it
        // straight away.
        IncludePeople = new List<string>();
        ExcludePeople = new List<string>();
        IncludeKeywords = new List<string>();
        ExcludeKeywords = new List<string>();
        // Every file-type flag starts true, so a new state excludes no format.
        KeepHeic = KeepRaw = KeepPng = KeepTiff = KeepJpeg = true;
    }
}
