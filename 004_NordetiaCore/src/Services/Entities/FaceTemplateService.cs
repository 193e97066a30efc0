/*
 * Picks which of a person's detected faces serve as reference faces for a face recognition
 * service, registers or deletes their templates there, and mirrors the choice in each face's
 * SuggestionCandidate flag in the database. SetSubjectForUpgradeFaceTemplate picks a quota spread
 * across image years. The SetSubjectForFaces overloads cap the count by how many candidates the
 * person already has. The batch paths record the outcome through UpdateSuggestionCandidate, which
 * saves flag changes in a write scope and publishes them through the entity change tracker.
 * Recognition calls can instead be chained on one background task queue, so queued items run one
 * after another and a failure is logged without stopping later items.
 */
using System.Collections.Immutable;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class FaceTemplateService : IFaceTemplateService
    {
        /// <summary>
        /// Upper bound on suggestion candidate faces per person for automatic selection. The
        /// constructor copies it into maxAutoSuggestion, while the single-face SetSubjectForFaces
        /// overload reads this field directly.
        /// </summary>
        public static int MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE = 50;
        /// <summary>
        /// Higher bound used when a caller passes overrideLimit; the constructor copies it into
        /// maxTaggedSuggestion.
        /// </summary>
        public static int MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE = 100;

        private IFaceService faceService;
        private readonly IFaceRecognitionService faceRecognitionService;
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly ISettingsService settingsService;
        private readonly IPeopleService peopleService;
        private readonly ILicenseManagerService licenseManagerService;

        /// <summary>
        /// recognitionApiQueue is the tail of a chain of background recognition calls. Each enqueue
        /// replaces it while holding this lock, so concurrent callers append in a fixed order.
        /// </summary>
        private readonly object recognitionApiQueueLock = new();
        private Task recognitionApiQueue = Task.CompletedTask;

        /// <summary>
        /// Per-instance caps set once in the constructor. They decide the remaining room in the
        /// TrackedFace overloads and in GetRemainingAutoSuggestionCandidateCount.
        /// </summary>
        private int maxAutoSuggestion;
        private int maxTaggedSuggestion;

        public FaceTemplateService(
            IDbContextScopeFactory dbContextScopeFactory,
            IFaceService faceService,
            IFaceRecognitionService faceRecognitionService,
            ISettingsService settingsService,
            IPeopleService peopleService,
            ILicenseManagerService licenseManagerService
        )
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.faceService = faceService;
            this.faceRecognitionService = faceRecognitionService;
            this.settingsService = settingsService;
            this.peopleService = peopleService;
            this.licenseManagerService = licenseManagerService;

            var licenseType = licenseManagerService.GetLicenseType();

            maxAutoSuggestion = MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE;
            maxTaggedSuggestion = MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE;
        }

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        ///Called from repository service to update suggestion candidate faces
        public async Task<bool> SetSubjectForUpgradeFaceTemplate(
            Face[] personFaces,
            string? personNewName = null)
        {
            // Null or empty input returns false without touching the recognition service or the
            // database.
            if (personFaces == null || !personFaces.Any())
            {
                logger.Warn("SetSubjectForSuggestionFaces() did not include any faces..");
                return false;
            }

            var minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            var minSubmitQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;

            string personName = string.Empty;

            // A non-empty new name wins. Otherwise the first face's linked person name is used,
            // and a missing person or name ends up as an empty string.
            if (!string.IsNullOrEmpty(personNewName))
                personName = personNewName;
            else
                personName = personFaces.FirstOrDefault()?.Person?.Name;

            personName = personName ?? string.Empty;

            var face = personFaces.FirstOrDefault();

            logger.Debug($"SetSubjectForSuggestedFaces() => Name: '{personName}'");

            List<Face> facesToSetSubject = new();
            List<Face> facesToRemove = new();

            // Faces are bucketed by the year of their image date, and a face whose image has no
            // date falls into year 1 through GetValueOrDefault. Each face needs a loaded
            // NordetiaImage here.
            var groupedByYear = personFaces.GroupBy(f => f.NordetiaImage.ImageDate.GetValueOrDefault().Year).ToArray();

            var amountFacesByYear = new List<int>();
            foreach (var totalByYear in groupedByYear)
            {
                // Each year's quota is its share of all faces times maxAutoSuggestion, rounded.
                // For example, with 200 faces and a cap of 50, a year holding 60 faces gets
                // 60/200*50 = 15. A year with a single face gets round(0.25) = 0, which the next
                // check raises to 1.
                var facesAmountToSelect = (int)Math.Round(
                    Convert.ToDouble(totalByYear.Count()) / personFaces.Length * maxAutoSuggestion);
                if (facesAmountToSelect == 0)
                    facesAmountToSelect = 1;

                amountFacesByYear.Add(facesAmountToSelect);

                // Quota building stops once the running total reaches the cap, so later year
                // groups get no entry and contribute no faces. Because of the minimum of 1 per
                // year, the last addition can push the total above the cap.
                if (amountFacesByYear.Sum() >= maxAutoSuggestion)
                    break;
            }

            var finalFacesSet = new List<Face>();
            // amountFacesByYear lines up by index with the first groups of groupedByYear. Within
            // each of those years the highest-quality faces fill its quota, and Take returns fewer
            // faces when the group is smaller.
            for (var i = 0; i < amountFacesByYear.Count(); i++)
            {
                foreach (var groupedFace in groupedByYear[i].OrderByDescending(d => d.Quality).Take(amountFacesByYear[i]))
                    finalFacesSet.Add(groupedFace);
            }

            facesToSetSubject = finalFacesSet;

            //Filter out faces NOT included in the 'groupedFaces' to be deleted
            facesToRemove = personFaces.Except(facesToSetSubject).ToList();

            logger.Debug(
                $"Of {personFaces.Length} faces submitted, {facesToSetSubject.Count} will be added as reference faces for '{personName}' (Id: {face.Id}). Conversely, {facesToRemove.Count} will be deleted from the sdk.");

            // Selected faces are first added to the recognition service, then given the person's
            // name, and only then flagged as candidates locally.
            if (facesToSetSubject
                .Any())
            {
                var externalFaceIds = facesToSetSubject
                    .Select(f => f.ExternalId)
                    .ToArray();

                await faceRecognitionService.AddFaces(externalFaceIds);
                await faceRecognitionService.SetSubject(externalFaceIds, personName);
                await UpdateSuggestionCandidate(
                    facesToSetSubject.Select(f => f.Id).ToArray(),
                    true);
            }

            // Every submitted face left out of the selection has its template deleted and its
            // candidate flag cleared, so only the selected faces stay candidates.
            if (facesToRemove.Any())
            {
                var externalFaceIds = facesToRemove
                    .Select(f => f.ExternalId)
                    .ToArray();

                //Remove the face/template from the append only database, which will also delete it from the recognition API
                await faceRecognitionService.DeleteFaces(externalFaceIds);
                await UpdateSuggestionCandidate(
                    facesToRemove.Select(f => f.Id).ToArray(),
                    false);
            }

            return true;
        }

        /// <summary>
        /// Single-face path. The face becomes a reference only if the person has room below the
        /// static auto cap and the face passes the suggestion quality check. The returned flag is
        /// the only record of the outcome, since this overload does not update SuggestionCandidate.
        /// </summary>
        public async Task<bool> SetSubjectForFaces(Face face, Person person)
        {
            if (face == null || person == null)
                return false;

            var minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            logger.Debug($"SetSubjectForFaces() => Name: '{person.Name}'");

            var actualSCFacesCount = faceService.GetCountOfSuggestionCandidateFacesByPerson(person.Id);
            var maxSCAllowed = MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE - actualSCFacesCount;

            bool isSuggestionCandidate = false;

            if (maxSCAllowed > 0)
            {
                // While room remains, a face below the quality threshold is left untouched in the
                // recognition service, and the method returns false.
                if (face.IsSuitableForRecognition(minFaceQuality))
                {
                    await this.faceRecognitionService.AddFaces([face.ExternalId]);
                    await this.faceRecognitionService.SetSubject([face.ExternalId], person.Name);

                    isSuggestionCandidate = true;
                }
            }
            else
            {
                // We don't want this face, try removing it in case the people list is not saturated
                if (!string.IsNullOrEmpty(face.ExternalId))
                {
                    ////Remove the face/template from the append only database, which will also delete it from the recognition API
                    await this.faceRecognitionService.DeleteFaces([face.ExternalId]);
                }
            }

            return isSuggestionCandidate;
        }

        ///Called from faceboard to update suggestion candidate faces to limit suggestion capability
        ///DONT FORGET TO PUBLISH onPeopleRecalculateRequested AFTER YOU FINISH
        public async Task SetSubjectForFaces(
            TrackedFace[] faces,
            long personId,
            bool overrideLimit = false)
        {
            Person? person;
            // The person is loaded inside a read-only scope that is disposed before the main
            // overload runs, which opens its own scopes. An unknown id does nothing.
            using (var dbContext = dbContextScopeFactory.CreateReadOnly())
            {
                person = await this.peopleService.FindAsync(personId);
            }

            if (person != null)
                await SetSubjectForFaces(faces, person, overrideLimit);
        }

        ///DONT FORGET TO PUBLISH onPeopleRecalculateRequested AFTER YOU FINISH
        public async Task SetSubjectForFaces(
            TrackedFace[] faces,
            Person person,
            bool overrideLimit = false,
            bool waitForRecognitionApi = true)
        {
            // Empty faces, a null person, or a person not in Identified status end the call with
            // only a log entry.
            if (faces == null || !faces.Any())
            {
                logger.Debug("No faces passed to function");
                return;
            }

            if (person == null)
            {
                logger.Warn("Person was null");
                return;
            }

            if (person.IdentificationStatus != PersonIdentificationStatus.Identified)
            {
                logger.Warn($"Person with Id {person.Id} was not an identified person!");
                return;
            }

            //min quality
            var minSubmitQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            var minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            // overrideLimit swaps the suggestion quality threshold for the submit threshold and
            // raises the cap to maxTaggedSuggestion.
            if (overrideLimit)
                minFaceQuality = minSubmitQuality;

            var personName = person.Name ?? string.Empty;

            logger.Debug($"SetSubjectForFaces() => Name: '{personName}'");

            var actualSCFacesCount = faceService.GetCountOfSuggestionCandidateFacesByPerson(person.Id);
            int maxSCAllowed = 0;
            // Room left is the cap minus the person's current candidates. With cap 50 and 47
            // candidates already, 3 more can be added; at 50 or above nothing is added.
            if (overrideLimit)
                maxSCAllowed = maxTaggedSuggestion - actualSCFacesCount;
            else
                maxSCAllowed = maxAutoSuggestion - actualSCFacesCount;

            TrackedFace[] facesToRemove = [];
            TrackedFace[] facesToAdd = [];
            if (maxSCAllowed > 0)
            {
                // Suitable faces are taken in input order, not by quality, up to the remaining
                // room.
                facesToAdd = faces
                        .Where(f => f.IsSuitableForRecognition(minFaceQuality))
                        .Take(maxSCAllowed)
                        .ToArray();

                // Faces not chosen are dropped from candidates only when the caller waits for the
                // recognition service. The background path leaves them as they are.
                if (waitForRecognitionApi)
                    facesToRemove = faces.Except(facesToAdd).ToArray();

                logger.Debug($"Of {faces.Length} faces submitted, {facesToAdd.Length} will be added as reference faces for '{personName}'. Conversely, {facesToRemove.Length} will be removed");
            }
            else if (waitForRecognitionApi)
            {
                // With no room left, every passed face is removed, but only when waiting.
                facesToRemove = faces;
            }
            else
            {
                logger.Debug($"SetSubjectForFaces() skipped add for '{personName}': favorite limit reached");
            }

            // Faces without an external id still get their database flag changed, but they are
            // skipped in recognition calls.
            var externalFaceIdsToAdd = facesToAdd
                .Where(f => !string.IsNullOrEmpty(f.ExternalId))
                .Select(f => f.ExternalId)
                .ToArray();

            var externalIdsToRemove = facesToRemove
                .Where(f => !string.IsNullOrEmpty(f.ExternalId))
                .Select(f => f.ExternalId)
                .ToArray();

            // Waiting callers see the recognition updates finish before the database flags change,
            // and an exception from the recognition service prevents the flag update. Otherwise
            // the flags are written first and the recognition work is queued behind earlier
            // background items, so this call returns before the service is updated.
            if (waitForRecognitionApi)
            {
                await UpdateRecognitionTemplatesAsync();

                if (facesToAdd.Length > 0)
                    await UpdateSuggestionCandidate(facesToAdd.Select(f => f.Id).ToArray(), true);
                if (facesToRemove.Length > 0)
                    await UpdateSuggestionCandidate(facesToRemove.Select(f => f.Id).ToArray(), false);
            }
            else
            {
                if (facesToAdd.Length > 0)
                    await UpdateSuggestionCandidate(facesToAdd.Select(f => f.Id).ToArray(), true);
                if (facesToRemove.Length > 0)
                    await UpdateSuggestionCandidate(facesToRemove.Select(f => f.Id).ToArray(), false);

                EnqueueRecognitionApiWork(UpdateRecognitionTemplatesAsync);
            }

            // This local function captures the id arrays and personName computed above, so the
            // queued run uses the same values as a direct call. It adds and names the new
            // references first, then deletes.
            async Task UpdateRecognitionTemplatesAsync()
            {
                if (externalFaceIdsToAdd.Length > 0)
                {
                    await this.faceRecognitionService.AddFaces(externalFaceIdsToAdd);
                    await this.faceRecognitionService.SetSubject(externalFaceIdsToAdd, personName);
                }

                if (externalIdsToRemove.Length > 0)
                    await this.faceRecognitionService.DeleteFaces(externalIdsToRemove);
            }
        }

        /// <summary>
        /// Blank and null ids are dropped, and a null array counts as empty; with nothing left, an
        /// already completed task is returned. By default the deletion is queued, and the returned
        /// task does not reflect its outcome.
        /// </summary>
        public Task RemoveRecognitionTemplatesAsync(string[] externalFaceIds, bool waitForRecognitionApi = false)
        {
            var ids = (externalFaceIds ?? [])
                .Where(id => !string.IsNullOrEmpty(id))
                .ToArray();

            if (ids.Length == 0)
                return Task.CompletedTask;

            return RunRecognitionApiWork(() => this.faceRecognitionService.DeleteFaces(ids), waitForRecognitionApi);
        }

        /// <summary>
        /// Chains the work after the current tail, so each new item starts only after the previous
        /// one ends. The lock guards only the swap of the tail, not the running of the work.
        /// </summary>
        private void EnqueueRecognitionApiWork(Func<Task> work)
        {
            lock (recognitionApiQueueLock)
            {
                recognitionApiQueue = RunQueuedRecognitionApiWork(recognitionApiQueue, work);
            }
        }

        /// <summary>
        /// Awaits the previous item first and swallows its failure, so one failed call does not
        /// stop the rest of the chain. It then runs this item and logs its exception instead of
        /// rethrowing it, so the stored tail task does not end faulted.
        /// </summary>
        private static async Task RunQueuedRecognitionApiWork(Task previous, Func<Task> work)
        {
            try
            {
                await previous.ConfigureAwait(false);
            }
            catch
            {
                // Ignore failures from previous work item to keep queue alive.
            }

            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Background face recognition API update failed");
            }
        }

        /// <summary>
        /// With wait set, the caller gets the work's own task, including its errors. Otherwise the
        /// work is queued and a completed task is returned at once.
        /// </summary>
        private Task RunRecognitionApiWork(Func<Task> work, bool wait)
        {
            if (wait)
                return work();

            EnqueueRecognitionApiWork(work);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets SuggestionCandidate to the given value for the given faces and publishes the changes
        /// </summary>
        private async Task UpdateSuggestionCandidate(long[] faceIds, bool isSuggestionCandidate)
        {
            // Null or empty ids return immediately.
            if (faceIds == null || !faceIds.Any()) return;

            logger.Debug($"UpdateSuggestionCandidate(TotalFaces: {faceIds.Length}; isSuggestionCandidate: {isSuggestionCandidate} )");
            // The change tracker is resolved from the MvvmCross container on each call.
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            bool anyFaceUpdated = false;
            // All faces are loaded and changed in one write scope. Faces already holding the
            // target value are skipped, so a repeated call neither writes nor publishes.
            using (var scope = dbContextScopeFactory.Create())
            {
                for (int i = 0; i < faceIds.Length; ++i)
                {
                    var face = await this.faceService.FindAsync(faceIds[i]);
                    if (face == null)
                    {
                        logger.Warn($"Attempted to load Face with Id {faceIds[i]} but it couldn't be found in the database");
                        continue;
                    }

                    if (face.SuggestionCandidate != isSuggestionCandidate)
                    {
                        anyFaceUpdated = true;
                        face.SuggestionCandidate = isSuggestionCandidate;
                        entityChangeTracker.AddModifiedFace(face);
                        // With immediateCommit set, UpdateAsync runs through
                        // GenericEntityService.ExecuteInDbContextScope, which opens a scope and
                        // saves it.
                        await this.faceService.UpdateAsync(face, true);

                    }
                }
                if (anyFaceUpdated)
                {
                    // The outer scope is saved only when at least one face changed, through
                    // SqliteBusyRetry.RunAsync with a label for logging.
                    await SqliteBusyRetry.RunAsync(
                        () => scope.SaveChangesAsync(),
                        logger,
                        "UpdateSuggestionCandidate SaveChanges");
                }
            }

            // Publishing happens after the save, so listeners are told only of changes that have
            // been written.
            if (anyFaceUpdated)
                await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Returns the remaining room for automatic candidates, clamped at 0 when the person
        /// already holds more than the cap; for example, 55 with a cap of 50 gives 0. The count is
        /// read inside its own read-only scope.
        /// </summary>
        public int GetRemainingAutoSuggestionCandidateCount(long personId)
        {
            using var _ = dbContextScopeFactory.CreateReadOnly();
            var actualSCFacesCount = this.faceService.GetCountOfSuggestionCandidateFacesByPerson(personId);
            return Math.Max(0, maxAutoSuggestion - actualSCFacesCount);
        }
    }
}
