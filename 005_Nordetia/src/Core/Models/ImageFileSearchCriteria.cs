/*
 * Holds the filters for an image file search as public fields: people names and keywords to
 * include or exclude, face-related flags, a start and end time that can each be left null, a file
 * name filter, allowed image file types and a base directory.
 */
using System;
using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class ImageFileSearchCriteria
    {
        public IEnumerable<string> IncludedPeopleNames;
        public IEnumerable<string> ExcludedPeopleNames;
        public IEnumerable<string> IncludedKeywords;
        public IEnumerable<string> ExcludedKeywords;
        public bool IncludePhotosWithZeroFaces;
        public bool IncludePhotosWithOnlyPeople;
        public bool IncludePhotosWithUntaggedFaces;
        public DateTime? StartTime;
        public DateTime? EndTime;
        public string FileNameFilter;
        public IEnumerable<ImageFileType> IncludedImageFileTypes;
        public string BaseDirectory;
    }
}
