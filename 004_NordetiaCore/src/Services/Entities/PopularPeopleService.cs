/*
 * Builds a short list of the identified people with the most faces from the in-memory people
 * store. People currently in the recently used list are left out. Initialize and
 * UpdatePopularPeopleList both rebuild the list from scratch, and PopularPeople hands out a new
 * list holding the first ten entries. The exclusion reads whatever the recently used service holds
 * at the moment of the rebuild.
 */
using Nordetia.Core.Services.Platform;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Services.DataStore;
using System.Linq;
using Nordetia.Core.Models;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class PopularPeopleService : ServiceBase, IPopularPeopleService
    {
        private const int MAX_POPULAR_PEOPLE_TO_LOAD = 20;
        private const int MAX_POPULAR_PEOPLE_TO_DISPLAY = 10;

        private IPeopleService peopleService;
        private IPlatformServices platformServices;
        private INordetiaDataProviderService nordetiaDataProvider;
        private readonly IRecentlyUsedPeopleService recentlyUsedPeopleService;

        private List<PopularPerson> PopularPeopleList { get; set; } = new();
        private object locker = new object();

        public PopularPeopleService(IPeopleService peopleService, IPlatformServices platformServices, INordetiaDataProviderService nordetiaDataProvider, IRecentlyUsedPeopleService recentlyUsedPeopleService) : base("PopularPeopleService")
        {
            this.peopleService = peopleService;
            this.platformServices = platformServices;
            this.nordetiaDataProvider = nordetiaDataProvider;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
        }

        /// <summary>
        /// The take of ten happens on each read. Callers get a new list, so changing it does not
        /// affect the stored one.
        /// </summary>
        public List<PopularPerson> PopularPeople => this.PopularPeopleList.Take(MAX_POPULAR_PEOPLE_TO_DISPLAY).ToList();

        public Task Initialize()
        {
            Logger.Trace("Initialize()");
            this.LoadPopularPeople();
            return Task.CompletedTask;
        }

        public void UpdatePopularPeopleList()
        {
            this.LoadPopularPeople();
        }

        private void LoadPopularPeople()
        {
            this.PopularPeopleList.Clear();
            this.PopularPeople.Clear();

            // Only identified people are considered, up to twenty of them ranked by FacesCount.
            // The second sort orders ties alphabetically, ignoring case. For counts 50, 30 and 30
            // with names "Eva", "bo" and "Ann", the order is Eva, Ann, bo.
            var mostPopularPeople = this.nordetiaDataProvider.People.Values.Where(x => x.IdentificationStatus == PersonIdentificationStatus.Identified).OrderByDescending(x => x.FacesCount).Take(MAX_POPULAR_PEOPLE_TO_LOAD).OrderByDescending(x => x.FacesCount).ThenBy(x => x.Name.ToLowerInvariant()).ToList();
            foreach (TrackedPerson person in mostPopularPeople)
            {
                this.PopularPeopleList.Add(new PopularPerson(person.Id, person.Name));
            }

            // Recent people are wrapped as PopularPerson values so Except can compare them with
            // the loaded ones.
            var recentPeopleToExclude = new List<PopularPerson>();
            foreach (RecentPerson person in this.recentlyUsedPeopleService.RecentlyUsedPeople)
            {
                recentPeopleToExclude.Add(new PopularPerson(person.Id, person.Name));
            }

            // The exclusion runs after the cap of twenty. If 4 of the 20 are recent, 16 remain,
            // and PopularPeople still shows at most 10.
            this.PopularPeopleList = this.PopularPeopleList.Except(recentPeopleToExclude).ToList();
        }
    }
}
