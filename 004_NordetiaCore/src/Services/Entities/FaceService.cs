/*
 * Reads and maintains face records through an ambient EF Core context scope: lookups by external
 * id, image, person and thumbnail, counts of active or suggestion-candidate faces, and a
 * TrackedFace view carrying its suggestion and cluster size. Lookups either open a read-only scope
 * or join an existing one, and the inherited GetQueryable and GetAmbientDbContext read from that
 * scope. A one-time repair takes the duplicate faces chosen by DuplicateFaceCleanup, removes them
 * and their suggestions, and moves affected people off their thumbnails. It stamps an upgrade
 * setting in the same save, so later runs return at once.
 */
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Models;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class FaceService : GenericEntityService<Face, NordetiaDataContext>, IFaceService
    {
        /// <summary>
        /// Upgrade setting Key stamped once the duplicate-face / orphan-thumbnail repair has run
        /// for this database.
        /// </summary>
        public const string DuplicateFaceRepairKey = "REMOVE_DUPLICATE_FACES_OCT2026";

        public FaceService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "FaceService")
        {
        }

        /// <summary>
        /// Returns null when no face carries the external id. Suggestion and Person are
        /// eager-loaded so they are filled on the returned face.
        /// </summary>
        public Task<Face> GetFaceWithExternalIdAsync(string externalId)
        {
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                return await db.Faces.Include(f => f.Suggestion).Include(f => f.Person).Where(f => f.ExternalId == externalId).FirstOrDefaultAsync();
            });
        }

        public Face GetFaceWithExternalId(string externalId)
        {
            return ExecuteInReadOnlyDbContextScope(db =>
            {
                return db.Faces.Include(f => f.Suggestion).Include(f => f.Person).Where(f => f.ExternalId == externalId).FirstOrDefault();
            });

        }

        /// <summary>
        /// JoinExisting reuses the caller's scope when there is one. Deleted faces are not filtered
        /// out, and the image is loaded together with its image files.
        /// </summary>
        public async Task<Face> GetFaceDetails(long faceId)
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                Face face = await GetQueryable()
                    .Where(f => f.Id == faceId)
                    .Include(f => f.NordetiaImage)
                    .ThenInclude(i => i.ImageFiles)
                    .FirstOrDefaultAsync();

                return face;
            }
        }

        /// <summary>
        /// A face counts as unknown when it has no person or an unidentified one, no suggestion, is
        /// not saved for later and is not deleted. The Key of each match is returned, not the Id.
        /// </summary>
        public async Task<long[]> GetAllUnknownFaceIds()
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                long[] unknownFaces = await GetAmbientDbContext().Faces
                    .Where(f =>
                        (f.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified || f.Person == null || f.PersonId == null) &&
                        (f.Suggestion == null) &&
                        (f.SavedForLater == false) &&
                        (f.Deleted == false))
                    .Select(p => p.Key)
                    .ToArrayAsync();

                return unknownFaces;
            }
        }

        public async Task<long[]> GetAllSavedForLaterFaceIds()
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                // Soft-deleted faces are left out even when they are flagged as saved for later.
                long[] savedForLaterFaces = await GetAmbientDbContext().Faces
                  .Where(f =>
                      (f.SavedForLater == true) &&
                      (f.Deleted == false))
                  .Select(p => p.Key)
                  .ToArrayAsync();

                return savedForLaterFaces;
            }
        }

        /// <summary>
        /// Soft-deleted faces are included. The Person navigation is loaded only when includePeople
        /// is true.
        /// </summary>
        public async Task<ICollection<Face>> GetFacesByNordetiaImage(long nordetiaImageId, bool includePeople = false)
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                IQueryable<Face> q = GetQueryable();
                if (includePeople)
                    q = q.Include("Person");
                q = q.Where(f => f.NordetiaImageId == nordetiaImageId);
                return await q.ToListAsync();
            }
        }

        /// <summary>
        /// Unlike GetFacesOfPersonByImage, this includes soft-deleted faces.
        /// </summary>
        public async Task<ICollection<Face>> GetFacesByPerson(long personId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable().Where(f => f.PersonId == personId).ToListAsync();
            }
        }

        public async Task<ICollection<Face>> GetDeletedFacesByPerson(long personId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable().Where(f => f.PersonId == personId && f.Deleted == true).ToListAsync();
            }
        }

        public async Task<ICollection<Face>> GetFacesOfPersonByImage(long personId, long? imageId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable().Where(f => f.PersonId == personId && f.NordetiaImageId == imageId && f.Deleted == false).ToListAsync();
            }

        }

        /// <summary>
        /// The query runs synchronously and the result is wrapped in a completed task, so the
        /// read-only scope is disposed before the caller awaits.
        /// </summary>
        public Task<Face> GetFaceByThumbnail(long thumbnailId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                Face face = GetQueryable().Where(f => f.Deleted == false && f.ThumbnailId.HasValue && f.ThumbnailId.Value == thumbnailId).FirstOrDefault();

                return Task.FromResult(face);
            }
        }
        /// <summary>
        /// No scope is opened here, so the caller must already have an ambient context. With an
        /// external id, the first soft-deleted face sharing that id wins. Without one, a deleted
        /// face in the image must match the box exactly: a face at X=10, Y=20, 50x50 matches only a
        /// request for 10, 20, 50, 50.
        /// </summary>
        public async Task<Face> FindDeletedFace(long nordetiaImageId, string externalId, int x, int y, int width, int height)
        {
            Face existing = null;

            if (!string.IsNullOrEmpty(externalId))
            {
                List<Face> faces = await GetAmbientDbContext().Faces
                    .Where(f => f.ExternalId == externalId).ToListAsync();
                if (faces.Any())
                    existing = faces.FirstOrDefault(f => f.Deleted);
            }
            else
            {
                List<Face> facesInImage = await GetAmbientDbContext().Faces
                    .Where(f => f.NordetiaImageId == nordetiaImageId).ToListAsync();

                if (facesInImage.Any())
                {
                    existing = facesInImage.FirstOrDefault(f =>
                        f.Deleted && // Face has to have been soft deleted
                        (f.Width == width && f.Height == height && f.X == x && f.Y == y));
                }
            }
            return existing;
        }

        public Nordetia.Core.Models.TrackedFace CreateTrackedFaceEntity(Face entity)
        {
            // Values copied from the entity are then enriched inside a read-only scope.
            TrackedFace tf = TrackedFace.FromFace(entity);

            ExecuteInReadOnlyDbContextScope(db =>
            {
                Suggestion sugg = db.Suggestions.FirstOrDefault(s => s.FaceId == entity.Id);
                if (sugg != null)
                    tf.SuggestionId = sugg.Id;

                // The cluster size counts the person's faces that are neither deleted nor saved
                // for later. A face without a person is treated as its own cluster of one and as
                // not identified.
                if (tf.PersonId.HasValue)
                {
                    Person p = db.People.Find(tf.PersonId.Value);
                    tf.IdentificationStatus = p.IdentificationStatus;

                    tf.NumFacesInCluster = db.Faces.Count(f => f.PersonId == p.Id && !f.Deleted && !f.SavedForLater);
                }
                else
                {
                    tf.NumFacesInCluster = 1;
                    tf.IdentificationStatus = PersonIdentificationStatus.NotIdentified;
                }
            });

            return tf;
        }

        /// <summary>
        /// A null person short-circuits to 0 without touching the database.
        /// </summary>
        public int GetCountOfSuggestionCandidateFacesByPerson(long? personId)
        {
            if (!personId.HasValue)
                return 0;
            else
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    return GetQueryable().Count(f => f.PersonId == personId && f.SuggestionCandidate == true);
                }

        }

        /// <summary>
        /// With no person given, active faces are counted across the whole table.
        /// </summary>
        public int GetCountOfActiveFaces(long? personId = null)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                if (!personId.HasValue)
                    return GetQueryable().Count(f => f.Deleted == false);
                else
                    return GetQueryable().Count(f => f.PersonId == personId && f.Deleted == false);
            }

        }

        /// <summary>
        /// Completion means a row with the key exists, whatever its Value. The settings service is
        /// resolved from the IoC container on each call.
        /// </summary>
        public async Task<bool> IsDuplicateFaceRepairCompletedAsync()
        {
            IUpgradeSettingsService upgradeSettings = MvvmCross.Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            UpgradeSetting setting = await upgradeSettings.GetUpgradeSettingWithKey(DuplicateFaceRepairKey)
                .ConfigureAwait(false);
            return setting != null;
        }

        /// <summary>
        /// Returns the ids of the removed faces, or an empty array when the repair was already
        /// stamped. Every change is only tracked until the single SaveChangesAsync, so a
        /// cancellation before that point commits nothing.
        /// </summary>
        public async Task<long[]> RepairDuplicateFacesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            if (await IsDuplicateFaceRepairCompletedAsync().ConfigureAwait(false))
                return Array.Empty<long>();

            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                NordetiaDataContext db = dbContextScope.DbContexts.Get<NordetiaDataContext>();
                // Only non-deleted faces whose image id is not the type's default are candidates.
                // The same in-memory list is reused later to pick replacement thumbnails.
                List<Face> allFaces = await db.Faces
                    .Where(f => f.Deleted == false && f.NordetiaImageId != default)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                List<Face> removeFaces = DuplicateFaceCleanup.SelectFacesToRemove(allFaces);
                List<long> removeIds = removeFaces.Select(f => f.Id).ToList();
                // This is a set copy of the ids, for constant-time membership checks in the
                // replacement search.
                HashSet<long> removeIdSet = new HashSet<long>(removeIds);

                if (removeFaces.Count > 0)
                {
                    // Ids are sent in batches of 400 to keep each Contains list bounded. For
                    // example, 950 ids run at offsets 0, 400 and 800, giving batches of 400, 400
                    // and 150.
                    const int idBatchSize = 400;
                    for (int offset = 0; offset < removeIds.Count; offset += idBatchSize)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        List<long> batch = removeIds.Skip(offset).Take(idBatchSize).ToList();
                        // Suggestions pointing at a face being removed are deleted first, so none
                        // is left referring to a missing face.
                        List<Suggestion> suggestionsToRemove = await db.Suggestions
                            .Where(s => batch.Contains(s.FaceId))
                            .ToListAsync(cancellationToken).ConfigureAwait(false);
                        if (suggestionsToRemove.Count > 0)
                            db.Suggestions.RemoveRange(suggestionsToRemove);
                    }

                    // These are the thumbnails owned by removed faces. A person whose thumbnail is
                    // in this set needs a new one.
                    HashSet<long> thumbnailIdsToRemove = new HashSet<long>(
                        removeFaces.Where(f => f.ThumbnailId != null).Select(f => f.ThumbnailId!.Value));

                    List<long> personIdsToRepair = removeFaces
                        .Where(f => f.PersonId != null)
                        .Select(f => f.PersonId!.Value)
                        .Distinct()
                        .ToList();

                    const int personBatchSize = 400;
                    for (int offset = 0; offset < personIdsToRepair.Count; offset += personBatchSize)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        List<long> personBatch = personIdsToRepair.Skip(offset).Take(personBatchSize).ToList();
                        List<Person> people = await db.People
                            .Where(p => personBatch.Contains(p.Id))
                            .ToListAsync(cancellationToken).ConfigureAwait(false);

                        // People keep their thumbnail unless it is null or belongs to a removed
                        // face.
                        foreach (Person person in people)
                        {
                            if (person.ThumbnailId != null && !thumbnailIdsToRemove.Contains(person.ThumbnailId.Value))
                                continue;

                            // The replacement is the first surviving face of the person that has a
                            // thumbnail and is not saved for later. If there is none, the person's
                            // thumbnail becomes null.
                            Face replacement = allFaces.FirstOrDefault(f =>
                                f.PersonId == person.Id && f.ThumbnailId != null && !removeIdSet.Contains(f.Id) &&
                                f.Deleted == false && f.SavedForLater == false);
                            person.ThumbnailId = replacement?.ThumbnailId;
                        }
                    }

                    // The faces are only marked for deletion here; the rows go at the save below.
                    db.Faces.RemoveRange(removeFaces);
                }

                // Stamp the upgrade setting, then commit the data changes and settings in one transaction.
                db.UpgradeSettings.Add(new UpgradeSetting
                {
                    Key = DuplicateFaceRepairKey, Value = "Completed", BuildNumber = 0
                });
                // Removals, thumbnail reassignments and the setting row are committed together.
                // The setting is stamped even when nothing was removed, so the completion check
                // skips the repair next time.
                await dbContextScope.SaveChangesAsync().ConfigureAwait(false);

                if (removeFaces.Count > 0)
                    Logger.Warn("Removed {0} duplicate face(s) that repeated the same detection on one image.", removeFaces.Count);

                // The ids are returned only after the commit has succeeded.
                return removeIds.ToArray();
            }
        }

    }

}
