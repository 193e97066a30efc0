/*
 * Carries optional search filters: the people to include and a folder.
 */
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.ViewModels
{
    public class SearchViewModelParameters
    {
        public IEnumerable<string> IncludedPeople { get; set; }

        public string SearchFolder { get; set; }

        public bool HasParameters()
        {
            // A null or empty people list and a null or empty folder both count as unset.
            return (IncludedPeople != null && IncludedPeople.Any()) ||
                !string.IsNullOrEmpty(SearchFolder);
        }
    }
}
