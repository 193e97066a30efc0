/*
 * Keeps a most-recently-used list of people, newest at index 0, and mirrors it into a JSON file in
 * the platform's local data folder. Entries are either name-only transient entries or entries that
 * IsPersistedPerson accepts. Each persist replaces transient names that now match a database
 * person with id-backed entries, and writes only the accepted entries, at most ten. Initialize
 * must run first, because before that PersistPeople only logs a warning and changes stay in
 * memory.
 */
using Nordetia.Core.Services.Platform;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Entities
{
    public class RecentlyUsedPeopleService : ServiceBase, IRecentlyUsedPeopleService
    {
        private const String FILE_NAME = "recent_people.json";
        private const int MAX_PEOPLE = 10;

        private IPeopleService peopleService;
        private IPlatformServices platformServices;
        private bool initialized;

        private List<RecentPerson> TransientPeopleList { get; } = new ();
        private object locker = new object();

        public RecentlyUsedPeopleService(IPeopleService peopleService, IPlatformServices platformServices) : base("RecentlyUsedPeopleService")
        {
            this.peopleService = peopleService;
            this.platformServices = platformServices;
        }

        /// <summary>
        /// The stored list can grow past ten in memory, but readers only ever get a copy of the
        /// first ten.
        /// </summary>
        public List<RecentPerson> RecentlyUsedPeople => this.TransientPeopleList.Take(MAX_PEOPLE).ToList();

        public Task Initialize()
        {
            Logger.Trace("Initialize()");
            LoadFile();
            initialized = true;
            return Task.CompletedTask;
        }

        public void AddPerson(String name)
        {
            Logger.Trace("AddPerson({0})", name);

            // A name already present in any case is ignored, so it neither moves to the front nor
            // triggers a save.
            if (!String.IsNullOrEmpty(name) && !this.TransientPeopleList.Any(n => n.Name.ToLower().Equals(name.ToLower())))
            {
                this.TransientPeopleList.Insert(0, new RecentPerson(name));
                PersistPeople();
            }
        }

        public void AddPerson(long id, string name)
        {
            Logger.Trace("AddPerson(Id={0}, name={1})", id, name);

            // An id already in the list goes to the else branch, which removes its old entry and
            // reinserts it at the front. Re-adding person 5 therefore moves it to index 0 instead
            // of duplicating it.
            if (!String.IsNullOrEmpty(name) && !this.TransientPeopleList.Any(n => n.Id == id))
            {
                this.TransientPeopleList.Insert(0, new RecentPerson(id, name));
            } else
            {
                RemovePerson(id);
                this.TransientPeopleList.Insert(0, new RecentPerson(id, name));
            }

            PersistPeople();
        }

        public void RemovePerson(long id)
        {
            // Only the first entry with the id is removed, and the list is saved only when
            // something was removed.
            for(int idx = 0; idx < this.TransientPeopleList.Count; idx++)
            {
                if (this.TransientPeopleList[idx].Id == id)
                {
                    Logger.Trace("Removed person with Id {0} at idx {1}", id, idx);
                    this.TransientPeopleList.RemoveAt(idx);
                    PersistPeople();
                    return;
                }
            }
        }

        public void RemovePerson(String name)
        {
            Logger.Trace("RemovePerson({0})", name);

            if (!String.IsNullOrEmpty(name))
            {
                // Matching ignores case, and only the first match is removed. The list is saved
                // even when no name matched.
                var person = this.TransientPeopleList.Where(n => n.Name.ToLower().Equals(name.ToLower())).FirstOrDefault();
                if (person != null)
                    this.TransientPeopleList.Remove(person);

                PersistPeople();
            }
        }

        private void PersistPeople()
        {
            if (initialized)
            {
                Logger.Trace("PersistPeople()");

                // The lock is taken again by the nested RemovePerson and AddPerson calls below on
                // the same thread. Monitor locks are reentrant, so this does not deadlock.
                lock (this.locker)
                {
                    List<RecentPerson> peopleToPersist = new List<RecentPerson>();
                    List<RecentPerson> transientPeopleToRemove = new List<RecentPerson>();

                    foreach (RecentPerson person in this.TransientPeopleList)
                    {
                        if (person.IsPersistedPerson())
                        {
                            peopleToPersist.Add(person);

                            // The cap counts only entries that are written. Transient entries that
                            // are skipped do not use up any of the ten places.
                            if (peopleToPersist.Count >= MAX_PEOPLE)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // A transient name with no database match is left out of the file but
                            // stays in memory.
                            var databasePerson = this.peopleService.GetPersonWithName(person.Name);
                            if (databasePerson != null)
                            {
                                peopleToPersist.Add(new RecentPerson(databasePerson.Id, databasePerson.Name));
                                transientPeopleToRemove.Add(new RecentPerson(databasePerson.Id, databasePerson.Name));
                            }
                        }
                    }

                    // Each resolved name is replaced by an id-backed entry at the front of the
                    // list. The AddPerson and RemovePerson calls each persist again, and the
                    // nested pass sees no transient match left for those names.
                    foreach (RecentPerson person in transientPeopleToRemove)
                    {
                        this.RemovePerson(person.Name);
                        this.AddPerson(person.Id, person.Name);
                    }

                    // The nested calls above have already written the updated list.
                    if (transientPeopleToRemove.Count > 0)
                    {
                        // Writing peopleToPersist here would overwrite the file with a list built
                        // before the replacement reordered entries.
                        return;
                    }

                    var serializedPeople = JsonConvert.SerializeObject(peopleToPersist);
                    var filePath = this.GetFilePath();
                    File.WriteAllText(filePath, serializedPeople);
                }
            } else
            {
                Logger.Warn("Unable to persist recent people entries. Service not initialized!");
            }
        }

        private String GetFilePath()
        {
            return Path.Combine(this.platformServices.LocalDataFolder, FILE_NAME);
        }

        private void LoadFile()
        {
            var filePath = this.GetFilePath();
            // A missing file leaves the in-memory list as it was.
            if (File.Exists(filePath))
            {
                Logger.Trace("Loading recent people..");

                var loadedFile = File.ReadAllText(filePath);
                // The list is cleared before parsing, so bad JSON leaves it empty rather than
                // half-filled.
                this.TransientPeopleList.Clear();

                try
                {
                    this.TransientPeopleList.AddRange(JsonConvert.DeserializeObject<List<RecentPerson>>(loadedFile));
                } catch (Exception ex)
                {
                    Logger.Error(ex, "Unable to load recent people list..will start from empty.");
                }
                Logger.Debug("Loaded {0} people into recent people list", this.TransientPeopleList.Count);



            }
        }

        public void ClearTransientPeople()
        {
            Logger.Trace("ClearTransientPeople()");

            // Persisting first turns transient names that have a database person into id-backed
            // entries before the loop drops every transient entry.
            PersistPeople();

            // The index only advances when nothing is removed, because RemoveAt shifts the next
            // entry into the current slot.
            for (int idx = 0; idx < this.TransientPeopleList.Count; )
            {
                if (!this.TransientPeopleList[idx].IsPersistedPerson())
                {
                    this.TransientPeopleList.RemoveAt(idx);
                }
                else
                {
                    idx++;
                }
            }
        }
    }
}
