/*
 * Builds a ranked list of identified people by face count from the data provider, removes those
 * matching the recently used people, and exposes the first ten. Initialize and
 * UpdatePopularPeopleList both rebuild the list the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class PopularPeopleService : ServiceBase, IPopularPeopleService
    {
        private List<PopularPerson> PopularPeopleList { get; set; }
        
        /// <summary>
        /// Each read makes a new list of at most ten entries, so changes to it don't reach
        /// PopularPeopleList.
        /// </summary>
        public List<PopularPerson> PopularPeople => PopularPeopleList.Take(10).ToList();

        private IPeopleService _peopleService;
        private IPlatformServices _platformService;
        private INordetiaDataProviderService _nordetiaDataProviderService;
        private readonly IRecentlyUsedPeopleService _recentlyUsedPeopleService;

        private bool _initialized = false;

        private object Lock = new object();

        public async Task Initialize()
        {
            Logger.Trace("PopularPeopleService.Initialize() called");

            UpdatePopularPeopleList_Busy();

            _initialized = true;
            // The work runs synchronously; awaiting a completed task only keeps the method async.
            await Task.CompletedTask;
        }

        public void UpdatePopularPeopleList()
        {
           UpdatePopularPeopleList_Busy();
        }

        private void UpdatePopularPeopleList_Busy()
        {
            PopularPeopleList.Clear();
            PopularPeople.Clear();

            // Takes the 20 identified people with the most faces, then sorts them again so equal
            // face counts fall in case-insensitive name order, e.g. "ann" and "Bob" with 5 faces
            // each keep that order.
            var topPeople = _nordetiaDataProviderService.People.Values
                .Where(x => x.IdentificationStatus == PersonIdentificationStatus.Identified)
                .OrderByDescending(x => x.FacesCount)
                .Take(20)
                .OrderByDescending(x => x.FacesCount)
                .ThenBy(x => x.Name.ToLowerInvariant())
                .ToList();

            foreach (var person in topPeople)
            {
                PopularPeopleList.Add(new PopularPerson(person.Id, person.Name));
            }

            var recentPeople = new List<PopularPerson>();
            foreach (var person in _recentlyUsedPeopleService.RecentlyUsedPeople)
            {
                recentPeople.Add(new PopularPerson(person.Id, person.Name));
            }

            // Except compares using PopularPerson equality and also drops duplicate entries from
            // the result.
            PopularPeopleList = PopularPeopleList.Except(recentPeople).ToList();
        }

    }
}
