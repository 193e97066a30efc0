using System.Collections.Generic;
using System.Linq;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Search view parameters
    /// </summary>
    public class SearchViewModelParameters
    {
        /// <summary>
        /// An enumerable of tracked persons to include in search results
        /// </summary>
        public IEnumerable<string> IncludedPeople { get; set; }

        /// <summary>
        /// An enumerable of person groups to include in search results
        /// </summary>
        public IEnumerable<string> IncludedGroups { get; set; }

        /// <summary>
        /// A folder that would be included in search results
        /// </summary>
        public string SearchFolder { get; set; }

        /// <summary>
        /// Indicates whether a search is to take place
        /// based upon passed in parameters
        /// </summary>
        /// <returns>True or false</returns>
        public bool HasParameters()
        {
            // Null and empty collections both count as absent, so a caller may leave any filter
            // unset. Whitespace in SearchFolder still counts as a parameter, because only null and
            // empty are rejected.
            return (IncludedPeople != null && IncludedPeople.Any() ||
                    IncludedGroups != null && IncludedGroups.Any() ||
                    !string.IsNullOrEmpty(SearchFolder));
        }
    }
}
