/*
 * Loads, at construction, each distinct person referenced by the tracked suggestions into a lookup
 * keyed by person id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Core.Commands.Suggestions
{
    public abstract class BaseSuggestionCommand : BaseFaceCommand
    {
        protected readonly Dictionary<long, Repository.Models.Person> affectedPeople;

        protected BaseSuggestionCommand(long[] suggestionIds) : base(suggestionIds)
        {
            // Distinct stops ToDictionary throwing on duplicate keys when several suggestions
            // share one person.
            affectedPeople = trackedSuggestions.Select(x => x.PersonId).Distinct().Select(id => PeopleService.Find(id)).ToDictionary(p => p.Id);
        }
    }
}
