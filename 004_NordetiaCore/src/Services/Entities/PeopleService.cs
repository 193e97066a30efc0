using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Import;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// A service allowing the retrieval, creation, update and delete of <see cref="Person"/> entity instances.
    /// </summary>
    public class PeopleService : GenericEntityService<Person, NordetiaDataContext>, IPeopleService
    {
        public PeopleService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "PeopleService")
        {
        }

        public async Task<List<Person>> GetPeopleWithSuggestions(int offset, int limit)
        {
            // The query is awaited, so the read-only scope stays open until ToListAsync
            // finishes.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable()
                    .Include(p => p.Suggestions)
                    .Include(p => p.Faces)
                    .Where(p => p.Suggestions.Count > 0)
                    .OrderBy(p => p.Name)
                    .Skip(offset).Take(limit)
                    .ToListAsync();
            }
        }

        public async Task<List<Person>> GetPeopleWithSuggestions()
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable()
                    .Include(p => p.Suggestions)
                    .Include(p => p.Faces)
                    .Where(p => p.Suggestions.Count > 0)
                    .OrderBy(p => p.Name)
                    .ToListAsync();
            }
        }

        public async Task<int> GetCountOfIdentifiedPeople()
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // The whole set is loaded and then counted in memory, so the cost grows with the
                // number of identified people.
                var identifiedPeople = await GetQueryable().Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified)
                    .ToListAsync();
                return identifiedPeople.Count;
            }
        }

        public async Task<List<Person>> GetPeopleByFilter(string searchText, int limit)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Only leading whitespace is trimmed. Splitting on single spaces leaves empty
                // chunks for repeated or trailing spaces, and the filter below drops them. Every
                // remaining word must appear in the name, in any order. For example, "  ann  lee"
                // gives the chunks "ann" and "lee", which match "Lee, Ann".
                searchText = searchText.TrimStart().ToLower();
                var chunks = searchText.Split(' ');
                if (chunks.Any())
                {
                    var blanks = chunks.Where(x => String.IsNullOrWhiteSpace(x));
                    if (blanks.Any())
                    {
                        chunks = chunks.Where(x => !blanks.Contains(x)).ToArray();
                    }
                }
                // The seed excludes null names, so the ToLower calls in the added clauses are
                // never applied to null. With no chunks, every named person matches, up to the
                // limit.
                var predicate = PredicateBuilder.New<Person>(p => p.Name != null);
                foreach (string chunk in chunks)
                {
                    predicate = predicate.And(p => p.Name.ToLower().Contains(chunk));
                }
                return await GetQueryable().Where(predicate)
                    .OrderBy(p => p.Name).Take(limit)
                    .ToListAsync();
            }
        }

        public async Task UpdateIdentificationStatus(long personId, PersonIdentificationStatus identificationStatus)
        {
            // This runs without its own scope, so it relies on the caller's ambient scope to find
            // the person and to save the change.
            var person = Find(personId);
            person.IdentificationStatus = identificationStatus;
            await UpdateAsync(person);
        }

        public async Task<int> GetCountOfPeopleWithSuggestions()
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var persons = await GetQueryable().Where(p => p.Suggestions.Count > 0)
                    .ToListAsync();
                return persons.Count;
            }
        }

        public Models.TrackedPerson CreateTrackedPersonEntity(Person entity)
        {
            var trackedPersonEntity = Models.TrackedPerson.FromPerson(entity);
            // The counts and the thumbnail check read the database, but the chosen thumbnail is
            // only set on the returned tracked entity. The stored Person keeps its old
            // ThumbnailId.
            this.ExecuteInReadOnlyDbContextScope(db =>
            {
                trackedPersonEntity.SuggestionsCount = db.Suggestions.Count(s => s.PersonId == entity.Id);
                trackedPersonEntity.FacesCount = db.Faces.Count(f => f.PersonId == entity.Id && !f.Deleted && !f.SavedForLater);

                // Validate ThumbnailId: check if it's null or points to an invalid face/thumbnail
                if (trackedPersonEntity.FacesCount > 0)
                {
                    var thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();

                    // Verify the face with this thumbnail still exists and is not deleted
                    bool thumbnailIsValid = trackedPersonEntity.ThumbnailId.HasValue &&
                        db.Faces.Any(f =>
                            f.PersonId == entity.Id &&
                            !f.Deleted &&
                            !f.SavedForLater &&
                            f.ThumbnailId.HasValue &&
                            f.ThumbnailId.Value == trackedPersonEntity.ThumbnailId.Value);

                    // Also check if the thumbnail exists
                    if (thumbnailIsValid && thumbnailService.GetThumbnail(trackedPersonEntity.ThumbnailId.Value) == null)
                    {
                        thumbnailIsValid = false;
                    }

                    // If the thumbnail is not valid, find a valid one
                    if (!thumbnailIsValid)
                    {
                        long? validThumbnailId = null;
                        // Deferred query, enumerated inside the scope. Each candidate costs one
                        // GetThumbnail call until one loads. If none loads, ThumbnailId becomes
                        // null.
                        var faceIds = db.Faces
                            .Where(f => f.PersonId == entity.Id && !f.Deleted && !f.SavedForLater && f.ThumbnailId.HasValue)
                            .Select(f => f.ThumbnailId.Value);

                        foreach (var faceThumbId in faceIds)
                        {
                            if (thumbnailService.GetThumbnail(faceThumbId) != null)
                            {
                                validThumbnailId = faceThumbId;
                                break;
                            }
                        }
                        trackedPersonEntity.ThumbnailId = validThumbnailId;
                    }
                }
            });
            return trackedPersonEntity;
        }

        public Task<Person> GetPersonWithClusterAsync(string cluster)
        {
            return this.ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                return await db.People.Include(p => p.Faces).FirstOrDefaultAsync(p => p.ExternalClusterId == cluster);
            });
        }

        public Person GetPersonWithCluster(string cluster)
        {
            return this.ExecuteInReadOnlyDbContextScope(db =>
            {
                return db.People.Include(p => p.Faces).FirstOrDefault(p => p.ExternalClusterId == cluster);
            });
        }

        public Task<Person> GetPersonWithNameAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
                return Task.FromResult<Person>(null);
            var nameLower = name.ToLower();

            // Use the ambient context (from an active DbContextScope) if one is open.
            // This ensures that persons added to the context but not yet persisted
            // to the database are found as well.
            var ambient = TryGetAmbientDbContext();
            if (ambient != null)
            {
                // Check entities already tracked in the local cache first (includes newly-added,
                // unsaved Persons).
                var localMatch = FindPersonByNameInLocal(ambient, nameLower);
                if (localMatch != null)
                    return Task.FromResult(localMatch);

                // Only reached when no tracked entity matched. Person objects returned from the
                // ambient context stay tracked by it.
                return ambient.People.FirstOrDefaultAsync(p => p.Name.ToLower() == nameLower);
            }

            return this.ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                return await db.People.FirstOrDefaultAsync(p => p.Name.ToLower() == nameLower);
            });
        }

        public Person GetPersonWithName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var nameLower = name.ToLower();

            // Use the ambient context (from an active DbContextScope) if one is open.
            var ambient = TryGetAmbientDbContext();
            if (ambient != null)
            {
                var localMatch = FindPersonByNameInLocal(ambient, nameLower);
                if (localMatch != null)
                    return localMatch;

                return ambient.People.FirstOrDefault(p => p.Name.ToLower() == nameLower);
            }

            return this.ExecuteInReadOnlyDbContextScope(db =>
            {
                return db.People.FirstOrDefault(p => p.Name.ToLower() == nameLower);
            });
        }

        /// <summary>
        /// Gets a person by name, including fuzzy matching. Returns the best matching person if exact match not found.
        /// </summary>
        /// <param name="name">The name to match.</param>
        /// <param name="useFuzzyMatching">Whether to use fuzzy matching if exact match fails.</param>
        /// <param name="minimumSimilarity">Minimum similarity threshold for fuzzy matching (0.0 to 1.0).</param>
        /// <returns>The matched person, or null if no match found.</returns>
        public async Task<Person> GetPersonWithNameOrSimilarAsync(string name, bool useFuzzyMatching = true, double minimumSimilarity = 0.7)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // The exact lookup also searches the ambient context's unsaved people, so a pending
            // entry wins over any fuzzy candidate.
            var exactMatch = await GetPersonWithNameAsync(name);
            if (exactMatch != null)
            {
                Logger.Trace($"Found exact match for name '{name}': {exactMatch.Name}");
                return exactMatch;
            }

            if (useFuzzyMatching)
            {
                var ambient = TryGetAmbientDbContext();
                if (ambient != null)
                {
                    // A DbContextScope is already open: use its context directly.
                    return FindPersonByFuzzyName(ambient, name, minimumSimilarity);
                }

                // No ambient context — open a read-only scope for the fuzzy query.
                return await this.ExecuteInReadOnlyDbContextScopeAsync(async db =>
                {
                    return FindPersonByFuzzyName(db, name, minimumSimilarity);
                });
            }

            return null;
        }

        /// <summary>
        /// Returns the ambient database context if one is currently open, or <c>null</c> otherwise.
        /// </summary>
        private NordetiaDataContext TryGetAmbientDbContext()
        {
            // GetAmbientDbContext signals the lack of an open scope with
            // InvalidOperationException. This turns that into null so the callers can fall back to
            // opening their own read-only scope.
            try
            {
                return GetAmbientDbContext();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a person with an exact name match (case-insensitive) in the local tracked
        /// entity cache of the supplied <paramref name="db"/> context.
        /// This gives us an up-to-date view of persons added in-memory but not yet saved.
        /// </summary>
        private static Person FindPersonByNameInLocal(NordetiaDataContext db, string nameLower)
        {
            return db.People.Local.FirstOrDefault(p =>
                p.Name != null && p.Name.ToLower() == nameLower);
        }

        /// <summary>
        /// Finds the best fuzzy name matching person, consulting both the database and
        /// the context's local tracked-entity cache.
        /// </summary>
        private Person FindPersonByFuzzyName(NordetiaDataContext db, string name, double minimumSimilarity)
        {
            // Step 1: database query for any already-saved persons with stored names
            var dbPeople = db.People
                .Where(p => !string.IsNullOrEmpty(p.Name) && p.IdentificationStatus == PersonIdentificationStatus.Identified)
                .ToList();

            // Step 2: merge in any locally tracked persons that have stored names
            //         but are not yet in the database (not yet saved)
            foreach (var localPerson in db.People.Local.Where(p =>
                !string.IsNullOrEmpty(p.Name) &&
                p.IdentificationStatus == PersonIdentificationStatus.Identified))
            {
                // Contains uses reference equality unless Person overrides Equals. Tracked
                // entities already loaded by the query above are the same instances, so they are
                // not added twice.
                if (!dbPeople.Contains(localPerson))
                    dbPeople.Add(localPerson);
            }

            if (!dbPeople.Any())
                return null;

            var personNames = dbPeople.Select(p => p.Name).ToList();
            var bestMatchName = FuzzyNameMatcher.FindBestMatch(name, personNames, minimumSimilarity);

            if (!string.IsNullOrEmpty(bestMatchName))
            {
                // If several people share the best-matching name, the first in list order is
                // returned, which is database order followed by local additions.
                var foundPerson = dbPeople.FirstOrDefault(p => p.Name == bestMatchName);
                if (foundPerson != null)
                {
                    var similarity = FuzzyNameMatcher.CalculateSimilarity(name, bestMatchName);
                    Logger.Info($"Fuzzy matched '{name}' to existing person '{bestMatchName}' (similarity: {similarity:F2})");
                    return foundPerson;
                }
            }

            Logger.Debug($"No fuzzy match found for name '{name}' (threshold: {minimumSimilarity})");
            return null;
        }

        public Person CreateNewUnidentifiedPerson(string clusterId)
        {
            // Neither factory method adds the person to any context. The caller has to attach and
            // save it.
            Person newPerson = new Person
            {
                IdentificationStatus = PersonIdentificationStatus.NotIdentified,
                ExternalClusterId = clusterId,
                CreateDate = DateTime.Now
            };
            return newPerson;
        }

        public Person CreateNewIdentifiedPerson(string name, long? thumbnailId)
        {
            Person newPerson = new Person
            {
                IdentificationStatus = PersonIdentificationStatus.Identified,
                CreateDate = DateTime.Now,
                Name = name,
                ThumbnailId = thumbnailId
            };
            return newPerson;
        }

        public async Task UpdateThumbnail(long personId, long thumbnailId)
        {
            // The scope is what persists the change. UpdateAsync alone is followed here by an
            // explicit SaveChangesAsync.
            using (var dbContext = DbContextScopeFactory.Create())
            {
                var person = Find(personId);
                person.ThumbnailId = thumbnailId;
                await UpdateAsync(person);
                await dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Updates the person's thumbnail based on the most suitable face.
        /// Returns the new thumbnail ID if a new main face was selected and updated, or null if no change was made.
        /// </summary>
        public async Task<long?> UpdateThumbnail(long personId)
        {
            long? newThumbnailId = null;
            using (var dbContext = DbContextScopeFactory.Create())
            {
                var person = await FindAsync(personId);
                // Load the person and their faces to pick a face with a thumbnail
                var newMainFace = await GetQueryable().Include(p => p.Faces)
                    .Where(p => p.Id == personId)
                    .Select(p => p.Faces.Where(f => !f.Deleted && !f.SavedForLater && f.ThumbnailId.HasValue).FirstOrDefault())
                    .FirstOrDefaultAsync();

                if (newMainFace != null)
                {
                    person.ThumbnailId = newMainFace.ThumbnailId.Value;
                    await UpdateAsync(person);
                    newThumbnailId = newMainFace.ThumbnailId.Value;
                    await dbContext.SaveChangesAsync();
                }
                else if (person.ThumbnailId.HasValue)
                {
                    // No valid faces with thumbnails — clear the stale thumbnail reference
                    person.ThumbnailId = null;
                    await UpdateAsync(person);
                    await dbContext.SaveChangesAsync();
                }
            }
            return newThumbnailId;
        }

        /// <summary>
        /// Checks all people in the database and repairs any whose ThumbnailId points to a
        /// non-existent thumbnail, selecting an alternative valid thumbnail from their faces.
        /// </summary>
        public async Task<int> RepairInvalidPrimaryThumbnailsAsync()
        {
            // Runs in its own new scope, apart from any ambient one, so the repairs are saved
            // together by the single SaveChangesAsync at the end whatever scope the caller has
            // open. The person list is loaded with faces, so each candidate check below is made in
            // memory against the thumbnail service.
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                var db = dbContextScope.DbContexts.Get<NordetiaDataContext>();
                var thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();

                var people = await db.People
                    .Include(p => p.Faces)
                    .Where(p => p.Faces.Any(f => !f.Deleted && f.ThumbnailId.HasValue))
                    .ToListAsync();

                int repairedCount = 0;
                foreach (var person in people)
                {
                    // Check if the person's current primary thumbnail is still valid
                    bool hasValidPrimaryThumb = person.ThumbnailId.HasValue
                        && person.Faces.Any(f => !f.Deleted && f.ThumbnailId.HasValue && f.ThumbnailId.Value == person.ThumbnailId.Value)
                        && thumbnailService.GetThumbnail(person.ThumbnailId.Value) != null;

                    if (!hasValidPrimaryThumb)
                    {
                        // Find any other valid thumbnail from this person's faces
                        long? replacementThumbId = person.Faces
                            .Where(f => !f.Deleted && f.ThumbnailId.HasValue)
                            .Select(f => f.ThumbnailId)
                            .Where(id => id.HasValue && thumbnailService.GetThumbnail(id.Value) != null)
                            .FirstOrDefault();

                        if (replacementThumbId.HasValue)
                        {
                            person.ThumbnailId = replacementThumbId.Value;
                            repairedCount++;
                        }
                    }
                }

                if (repairedCount > 0)
                {
                    Logger.Warn("Repaired {0} stale Person.ThumbnailId pointer(s).", repairedCount);
                }
                else
                {
                    Logger.Debug("No stale Person.ThumbnailId pointers were found.");
                }

                // Saved even when nothing was repaired. The count returned is the number of people
                // whose pointer was replaced.
                await dbContextScope.SaveChangesAsync();
                return repairedCount;
            }
        }
    }
}
