/*
 * Reads Face records and derived face facts through Entity Framework Core, always inside a
 * DbContextScope, either opened by a method or expected from its caller. Lookups go by external
 * id, image, person, thumbnail or id, and id lists feed the unknown and saved-for-later queues.
 * Some queries eager-load the linked Person, Suggestion or image files. CreateTrackedFaceEntity
 * turns a Face into a TrackedFace enriched with suggestion, identification status and cluster
 * size. The count helpers return 0 without touching the database when no person id is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Repositories.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using System.Runtime.CompilerServices;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Face-specific queries on top of the generic entity service, using its scope factory, ambient
    /// context and GetQueryable.
    /// </summary>
    public class FaceService : GenericEntityService<Face, NordetiaDataContext>, IFaceService
    {
        /// <summary>
        /// Returns the first face with this external id, with Suggestion and Person loaded, or null
        /// when none matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<Face> GetFaceWithExternalIdAsync(string externalId)
            => ExecuteInReadOnlyDbContextScopeAsync(async context => await context.Faces
                .Include(f => f.Suggestion)
                .Include(f => f.Person)
                .FirstOrDefaultAsync(f => f.ExternalId == externalId)
            );

        /// <summary>
        /// Blocking twin of GetFaceWithExternalIdAsync with the same includes and null result on no
        /// match.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Face GetFaceWithExternalId(string externalId)
            => ExecuteInReadOnlyDbContextScope(context => context.Faces
               .Include(f => f.Suggestion)
               .Include(f => f.Person)
               .FirstOrDefault(f => f.ExternalId == externalId)
           );

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<Face> GetFaceDetails(long faceId)
        {
            // The include pulls the image and its files in the same query, so callers can read
            // file data without another round trip.
            using (var scope = DbContextScopeFactory.Create())
            {
                // Ok this is weird, but this always returns null when you don't await it.
                return await GetQueryable().Where(f => f.Id == faceId)
                .Include(f => f.NordetiaImage.ImageFiles).FirstOrDefaultAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<long[]> GetAllUnknownFaceIds()
        {
            using (var scope = DbContextScopeFactory.Create())
            {
                // A face counts as unknown when it has no person or its person's status is 0, and
                // it also has no suggestion, is not saved for later and is not deleted. Example: a
                // deleted face with no person is left out. Key values are returned, not Id.
                return await GetAmbientDbContext().Faces
                .Where(x =>
                    ((int)x.Person.IdentificationStatus == 0 || x.Person == null || x.PersonId == null)
                    && x.Suggestion == null
                    && !x.SavedForLater
                    && !x.Deleted)
                .Select(x => x.Key)
                .ToArrayAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<long[]> GetAllSavedForLaterFaceIds()
        {
            // Deleted faces are left out even when flagged as saved for later.
            using (var scope = DbContextScopeFactory.Create())
            {
                return await GetAmbientDbContext().Faces
                    .Where(x => x.SavedForLater && !x.Deleted)
                    .Select(x => x.Key)
                    .ToArrayAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ICollection<Face>> GetFacesByNordetiaImage(long nordetiaImageId, bool includePeople = false)
        {
            using (var scope = DbContextScopeFactory.Create())
            {
                // The query is only composed here, so the conditional Include below still joins
                // into the single query run by ToListAsync.
                var allFaces = GetQueryable();

                if (includePeople)
                {
                    allFaces = allFaces.Include(f => f.Person);
                }

                // No Deleted filter is applied here, unlike GetDeletedFacesByPerson.
                return await allFaces.Where(x => x.NordetiaImageId == nordetiaImageId).ToListAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ICollection<Face>> GetFacesByPerson(long personId)
        {
            using (var scope = DbContextScopeFactory.CreateReadOnly())
                return await GetQueryable().Where(x => x.PersonId == personId).ToListAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ICollection<Face>> GetDeletedFacesByPerson(long personId)
        {
            using (var scope = DbContextScopeFactory.CreateReadOnly())
                return await GetQueryable().Where(x => x.PersonId == personId && x.Deleted).ToListAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ICollection<Face>> GetFacesOfPersonByImage(long personId, long? imageId)
        {
            using (var scope = DbContextScopeFactory.CreateReadOnly())
                return await GetQueryable().Where(x => x.PersonId == personId && x.NordetiaImageId == imageId).ToListAsync();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<Face> GetFaceByThumbnail(long thumbnailId)
        {
            // The query runs synchronously inside the scope, and the result is wrapped in a
            // completed task.
            using (var scope = DbContextScopeFactory.CreateReadOnly())
                return Task.FromResult(GetQueryable().Where(f => !f.Deleted && f.ThumbnailId.HasValue && f.ThumbnailId.Value == thumbnailId).FirstOrDefault());
        }

        /// <summary>
        /// Opens no scope, so it reads through the ambient context the caller already has.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<Face> FindDeletedFace(long nordetiaImageId, string externalId, int x, int y, int width, int height)
        {
            Face result = null;

            // With an external id, the image id and box are ignored, and the first deleted face
            // sharing that id is returned.
            if (!string.IsNullOrEmpty(externalId))
            {
                var facesWithTheSameExternalId = await GetAmbientDbContext().Faces.Where(f => f.ExternalId == externalId).ToListAsync();

                if (facesWithTheSameExternalId.Any())
                {
                    result = facesWithTheSameExternalId.FirstOrDefault(f => f.Deleted);
                }
            }
            else
            {
                // Without an external id, a deleted face on the same image must match x, y, width
                // and height exactly, so a box that is off by one pixel yields null.
                var delFaces = await GetAmbientDbContext().Faces.Where(f => f.NordetiaImageId == nordetiaImageId).ToListAsync();

                if (delFaces.Any())
                {
                    result = delFaces.FirstOrDefault(f => f.Deleted && f.Width == width && f.Height == height && f.X == x && f.Y == y);
                }
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TrackedFace CreateTrackedFaceEntity(Face entity)
        {
            var result = TrackedFace.FromFace(entity);

            // The TrackedFace is built from the entity first, then enriched with suggestion and
            // person data inside a read-only scope.
            ExecuteInReadOnlyDbContextScope((ctx) =>
             {
                // add the suggestion they rejected
                var rejectedSuggestion = ctx.Suggestions.FirstOrDefault(s => s.FaceId == entity.Id);

                 if (rejectedSuggestion != null)
                 {
                     result.SuggestionId = rejectedSuggestion.Id;
                 }

                // NumFacesInCluster counts every face pointing at the person, with no Deleted
                // filter. Example: a person with three linked faces gives 3.
                if (result.PersonId.HasValue)
                {
                    // get the person
                    var person = ctx.People.Find(result.PersonId.Value);
                    result.IdentificationStatus = person.IdentificationStatus;

                    result.NumFacesInCluster = ctx.Faces.Count(x => x.PersonId == (long?)person.Id);
                }
                else
                {
                    // A face without a person is treated as a cluster of one that is not
                    // identified.
                    result.NumFacesInCluster = 1;
                    result.IdentificationStatus = PersonIdentificationStatus.NotIdentified;
                }
            });

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCountOfSuggestionCandidateFacesByPerson(long? personId)
        {
            // A null person id yields 0 and no query runs.
            if (!personId.HasValue)
            {
                return 0;
            }
            else
            {
                    using (var scope = DbContextScopeFactory.CreateReadOnly())
                        return GetQueryable().Count(x => x.PersonId == personId && x.SuggestionCandidate);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCountOfActiveFaces(long? personId = null)
        {
            // A null person id yields 0. Otherwise only that person's non-deleted faces are
            // counted.
            if(!personId.HasValue)
            {
                return 0;
            }
            else
            {
                using (var scope = DbContextScopeFactory.CreateReadOnly())
                    return personId == null ?
                        GetQueryable().Count(x => !x.Deleted) :
                        GetQueryable().Count(x => x.PersonId == personId && !x.Deleted);
                }
        }
    }
}
