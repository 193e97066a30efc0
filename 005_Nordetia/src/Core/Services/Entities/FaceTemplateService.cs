using EntityFrameworkCore.DbContextScope;
using LinqKit;

using MvvmCross;
using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

 

using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities.BusinessLogic;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.Repository.Queries;

namespace Nordetia.Core.Services.Entities
{
    public class FaceTemplateService : IFaceTemplateService
    {
        public static int MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE = 50;
        public static int MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE = 100;

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private IFaceService _faceService;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly ISettingsService _settingsService;
        private readonly IPeopleService _peopleService;
        private readonly ILicenseManagerService _licenseManagerService;
		
		private int maxPeopleAutoSuggestionCandidateFace;
		private int maxPeopleTaggedSuggestionCandidateFace;

        public FaceTemplateService(IDbContextScopeFactory dbContextScopeFactory, IFaceService faceService, 
            IFaceRecognitionService faceRecognitionService, ISettingsService settingsService, 
            IPeopleService peopleService, ILicenseManagerService licenseManagerService)
        {
            _dbContextScopeFactory = dbContextScopeFactory;
            _faceService = faceService;
            _faceRecognitionService = faceRecognitionService;
            _settingsService = settingsService;
            _peopleService = peopleService;
            _licenseManagerService = licenseManagerService;

            var licenseType = _licenseManagerService.GetLicenseType();
            maxPeopleAutoSuggestionCandidateFace = MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE;
            maxPeopleTaggedSuggestionCandidateFace = MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE;
        }

        /// <summary>
        /// Find suggestion candidate faces from the matched results of the added face/person. 
        /// If the person has less suggestion candidate faces than <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b>, 
        /// add suitable matched faces to the suggestion candidate faces of the matched person.
        /// </summary>
        /// <param name="face">The face just submitted for identification.</param>
        /// <param name="person">Matched person with the submitted face.</param>
        /// <returns>True, if the matched person added the suggestion candidate face.</returns>
        public async Task<bool> SetSubjectForFaces(Face face, Person person)
        {
            if (face == null || person == null) return false;

            float temp = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            logger.Debug(Strings.FaceTemplateService_SearchAndReportCandidateFaces_identified_ + person.Name + Strings.FaceTemplateService_SearchAndReportCandidateFaces_Terminal);

            // 2022-03-18, Make sure the person doesn't have more than our pre-defined max suggestion candidate faces.
            // Check if the matched person already has max suggestion candidate faces, then don't have any false positive add (auto suggestion) to it.
            int candidateFacesCount = _faceService.GetCountOfSuggestionCandidateFacesByPerson(person.Id);
            // This uses the static limit, not the per-instance copy used by the overloads below.
            // The count can exceed the limit, so the difference may be negative.
            int remainingCandidateFaces = MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE - candidateFacesCount;
            bool result = false;
            if (remainingCandidateFaces > 0)
            {
                // When a slot is free but the face fails the quality check, nothing is sent,
                // deleted or flagged.
                bool isSuitableForSuggestion = face.IsSuitableForRecognition(temp);
                if (isSuitableForSuggestion)
                {
                    await _faceRecognitionService.AddFaces(new string[] { face.ExternalId });
                    await _faceRecognitionService.SetSubject(new string[] { face.ExternalId }, person.Name);
                    result = true;
                }
            }
            else if (!string.IsNullOrEmpty(face.ExternalId))
            {
                // At or over the limit, the submitted face is removed from the backend rather than
                // left without a subject.
                await _faceRecognitionService.DeleteFaces(new string[] { face.ExternalId });
            }
            return result;
        }

        /// <summary>
        /// Add the matched faces as suggestion candidate faces of the person.
        /// Matched faces will only be added if it has exceeded the minimum quality score for suggestion faces and doesn't exceed <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b>.
        /// </summary>
        /// <param name="faces">Matched faces of the person.</param>
        /// <param name="personId">The matched person id.</param>
        /// <param name="overrideLimit">True, to add more faces than remaining count (based on <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b> and <b>MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE</b>).</param>
        /// <returns>Awaitable Task.</returns>
        public async Task SetSubjectForFaces(TrackedFace[] faces, long personId, bool overrideLimit = false)
        {
            Person person = null;
            // The read-only scope covers only the lookup. The write happens later in a separate
            // scope inside the helper.
            using (_dbContextScopeFactory.CreateReadOnly())
            {
                person = await _peopleService.FindAsync(personId);
            }
            if (person != null) await SetSubjectForFaces(faces, person, overrideLimit);
        }


        /// <summary>
        /// Add the matched faces as suggestion candidate faces of the person.
        /// Matched faces will only be added if it has exceeded the minimum quality score for suggestion faces and doesn't exceed <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b>.
        /// </summary>
        /// <param name="faces">Matched faces of the person.</param>
        /// <param name="person">The matched person.</param>
        /// <param name="overrideLimit">True, to add more faces than remaining count (based on <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b> and <b>MAX_PEOPLE_TAGGED_SUGGESTION_CANDIDATE_FACE</b>).</param>
        /// <returns>Awaitable Task.</returns>
        public async Task SetSubjectForFaces(TrackedFace[] faces, Person person, bool overrideLimit = false)
        {
            if (faces == null || !faces.Any())
            {
                logger.Debug(Strings.FaceTemplateService_SetFinalCandidateFaces_Boolean_matched_faces_null_or_empty);
                return;
            }

            if (person == null)
            {
                logger.Warn(Strings.FaceTemplateService_SearchAndReportCandidateFaces_matched_person_null);
                return;
            }

            // Only identified persons receive candidate faces. Any other status leaves both the
            // backend and the flags unchanged.
            if (person.IdentificationStatus != PersonIdentificationStatus.Identified)
            {
                logger.Warn($"Could not set person suggestion face for unidentified person {person.Id}.");
                return;
            }

            float minFaceQualitySubmit = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            float minFaceQualitySuggestion = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            if (overrideLimit)
            {
                // Tagged faces may use the lower submit threshold and the larger tagged limit, so
                // faces the user confirmed can fill more slots than automatic matches.
                minFaceQualitySuggestion = minFaceQualitySubmit;
            }

            logger.Debug(Strings.FaceTemplateService_SearchAndReportCandidateFaces_identified_ + person.Name + Strings.FaceTemplateService_SearchAndReportCandidateFaces_Terminal);
            int candidateFacesCount = _faceService.GetCountOfSuggestionCandidateFacesByPerson(person.Id);
            int remainingCandidateFaces = 0;
            if (overrideLimit)
            {
                // The count can already be above the limit. The result is then zero or negative,
                // and every face goes to the release branch below.
                remainingCandidateFaces = maxPeopleTaggedSuggestionCandidateFace - candidateFacesCount;
            }
            else
            {
                remainingCandidateFaces = maxPeopleAutoSuggestionCandidateFace - candidateFacesCount;
            }
            TrackedFace[] addAsAutoSuggestionCandidateFaces = null;

            if (remainingCandidateFaces > 0)
            {
                // Only the first faces in array order that pass the quality check are taken, up to
                // the remaining slots. Higher quality faces later in the array are not preferred.
                var suitableFacesForSuggestion = faces.Where(x => x.IsSuitableForRecognition(minFaceQualitySuggestion)).Take(remainingCandidateFaces).ToArray();

                //we should not suggest any remaining high quality faces
                addAsAutoSuggestionCandidateFaces = faces.Except(suitableFacesForSuggestion).ToArray();
                logger.Debug(string.Format(Strings.FaceTemplateService_SearchAndReportCandidateFaces_total_matched_x_suitable_w_identified_created_y_left_z, faces.Length, suitableFacesForSuggestion.Length, person.Name, addAsAutoSuggestionCandidateFaces.Length));

                if (suitableFacesForSuggestion.Any())
                {
                    //Add all the suitable candidate faces to RC.
                    int count = suitableFacesForSuggestion.Length;
                    string[] externlIds = suitableFacesForSuggestion.Select(x => x.ExternalId).ToArray();
                    await _faceRecognitionService.AddFaces(externlIds);
                    await _faceRecognitionService.SetSubject(externlIds, person.Name);
                    // The backend is updated before the database flag. If a backend call throws,
                    // the flags stay as they were.
                    await SetSubjectForFaces(suitableFacesForSuggestion.Select(x => x.Id).ToArray(), true);
                }
            }
            else
            {
                addAsAutoSuggestionCandidateFaces = faces;
            }

            //10/7/2022, Delete the faces that is not going to be set as suggestion candidates
            if (addAsAutoSuggestionCandidateFaces != null && addAsAutoSuggestionCandidateFaces.Any())
            {
                // Faces without an ExternalId were never sent to the backend and are skipped for
                // deletion. Their database flag is still cleared below.
                var noExtIdFaces = addAsAutoSuggestionCandidateFaces.Where(x => !string.IsNullOrEmpty(x.ExternalId)).Select(t => t.ExternalId).ToArray();
                if (noExtIdFaces.Any())
                {
                    await _faceRecognitionService.DeleteFaces(noExtIdFaces);
                }
                // The flag is cleared even for faces that never had it. The helper only writes
                // faces whose flag actually changes.
                await SetSubjectForFaces(addAsAutoSuggestionCandidateFaces.Select(x => x.Id).ToArray(), false);
            }
        }

        /// <summary>
        /// Change the suggestion candidate flag of the faces.
        /// </summary>
        /// <param name="faceIds">Ids of the faces to modify.</param>
        /// <param name="isSuggestionCandidate">Value to set to suggestion candidate flag.</param>
        /// <returns>Awaitable Task.</returns>
        private async Task SetSubjectForFaces(long[] faceIds, bool isSuggestionCandidate)
        {
            if (faceIds != null && faceIds.Length > 0)
            {
                logger.Debug(string.Format(Strings.FaceTemplateService_SetSuggestionFlagOfFaces_x_l, faceIds.Length, isSuggestionCandidate));
                var ect = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                bool hasModified = false;
                using (IDbContextScope scope = _dbContextScopeFactory.Create())
                {
                    for (int i = 0; i < faceIds.Length; ++i)
                    {
                        var face = await _faceService.FindAsync(faceIds[i]);
                        if (face == null)
                        {
                            logger.Warn(string.Format(Strings.FaceTemplateService_SetSuggestionFlagOfFaces_Could_not_find_face_x, faceIds[i]));
                            continue;
                        }

                        // Faces that already carry the wanted flag are neither updated nor
                        // tracked, so a call that changes nothing causes no save and no publish.
                        if (face.SuggestionCandidate != isSuggestionCandidate)
                        {
                            hasModified = true;
                            face.SuggestionCandidate = isSuggestionCandidate;
                            ect.AddModifiedFace(face);
                            await _faceService.UpdateAsync(face, true);
                        }
                        face = null;
                    }
                    // The save runs once, only after all faces have been processed.
                    if (hasModified) await scope.SaveChangesAsync();
                }

                if (hasModified) await ect.PublishChangesToDataProvider();
            }
        }


        /// <summary>
        /// Rebuild the suggestion candidate faces of a person from all of the person's faces.
        /// The <b>MAX_PEOPLE_AUTO_SUGGESTION_CANDIDATE_FACE</b> slots are distributed over the image years,
        /// taking the faces with the highest quality of each year. All other faces are removed as candidates.
        /// </summary>
        /// <param name="personFaces">All faces of the person.</param>
        /// <param name="personNewName">Name to use as subject; if empty, the name of the person of the first face is used.</param>
        /// <returns>False, if no faces were provided; otherwise true.</returns>
        public async Task<bool> SetSubjectForUpgradeFaceTemplate(Face[] personFaces, string personNewName = null)  
        {
            if (personFaces == null || !personFaces.Any())
            {
                logger.Warn(Strings.FaceTemplateService_SetSuggestionFlagOfFaces_matched_faces_null_or_empty);
                return false;
            }

            var minSuggestionFaceScore = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            var minSubmitFaceScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;

            string personName = string.Empty;

            if (!string.IsNullOrEmpty(personNewName))
            {
                personName = personNewName;
            }
            else
            {
                // When no new name is given, the name comes from the first face's person. This
                // assumes all faces belong to that person.
                personName = personFaces.FirstOrDefault().Person?.Name;
            }

            // A missing name falls back to an empty subject name rather than null.
            personName = personName ?? string.Empty;
            var person = personFaces.FirstOrDefault();

            logger.Debug(Strings.FaceTemplateService_SearchAndReportCandidateFaces_identified_ + personName + Strings.FaceTemplateService_SearchAndReportCandidateFaces_Terminal);

            var submittedFaces = new List<Face>();
            var notSubmittedFaces = new List<Face>();

            // Faces whose image has no date are counted under the year of default(DateTime), which
            // is 1, so they form one group of their own. Every face must have a NordetiaImage
            // here, or the grouping fails.
            var faceGroupByFaceQualityScore = personFaces.GroupBy(x => x.NordetiaImage.ImageDate.GetValueOrDefault().Year).ToArray();
            var numberOfSuggestionPerImageQuality = new List<int>();

            //calculate number of suggestions by image quality
            foreach (var grpFace in faceGroupByFaceQualityScore)
            {
                // Each year's share of the slots is its share of the person's faces, rounded: with
                // 50 slots and 200 faces, a year holding 30 faces gets round(30 / 200 * 50) =
                // round(7.5) = 8. Math.Round rounds halves to even, so 2.5 becomes 2, and the
                // shares can add up to a little more or less than the limit.
                var numberofImages = (int)Math.Round((Convert.ToDouble(grpFace.Count()) / personFaces.Length) * maxPeopleAutoSuggestionCandidateFace);
                // A year with too few faces to earn a slot, such as 1 face out of 200 (0.25
                // rounded to 0), still gets one slot, so every year that is reached stays
                // represented. These minimum slots can push the total over the limit.
                if (numberofImages == 0)
                    numberofImages = 1;

                numberOfSuggestionPerImageQuality.Add(numberofImages);

                // Years are visited in the order their first face appears in personFaces, not in
                // year order. Once the slots reach the limit, later years get no entry and none of
                // their faces are selected, so they all end up in notSubmittedFaces. The check
                // runs after the add, so the last year added can overshoot the limit.
                if (numberOfSuggestionPerImageQuality.Sum() >= maxPeopleAutoSuggestionCandidateFace)
                    break;
            }

            //Using the distributed suggestions, get the faces with highest face quality scores
            var selectedMatchedFaces = new List<Face>();
            for (int i = 0; i < numberOfSuggestionPerImageQuality.Count(); i++)
            {
                // The slot list is filled in the same order as the groups, so index i pairs each
                // year with its own slot count. Within a year the highest Quality faces win, and
                // Take returns fewer faces when a year has less than its share.
                foreach (var face in faceGroupByFaceQualityScore[i].OrderByDescending(x => x.Quality).Take(numberOfSuggestionPerImageQuality[i]))
                {
                    selectedMatchedFaces.Add(face);
                }
            }
            submittedFaces = selectedMatchedFaces;

            notSubmittedFaces = personFaces.Except(submittedFaces).ToList();

            // This passes person.Id as an extra format argument, which the other call site with
            // the same format string does not do.
            logger.Debug(string.Format(Strings.FaceTemplateService_SearchAndReportCandidateFaces_total_matched_x_suitable_w_identified_created_y_left_z, personFaces.Length, submittedFaces.Count, personName, person.Id, notSubmittedFaces.Count));

            // save high quality submitted faces
            if (submittedFaces.Any())
            {
                //Add all the suitable candidate faces to RC.
                string[] extIdSelected = submittedFaces.Select(x => x.ExternalId).ToArray();
                await _faceRecognitionService.AddFaces(extIdSelected);
                await _faceRecognitionService.SetSubject(extIdSelected, personName);
                await SetSubjectForFaces(submittedFaces.Select(x => x.Id).ToArray(), true);
            }


            // remove those low quality faces from cloud
            if (notSubmittedFaces.Any())
            {
                // Unlike the overload for tracked faces, empty ExternalIds are not filtered out
                // here before the backend delete.
                var noExtIdFaces = notSubmittedFaces.Select(t => t.ExternalId).ToArray();
                await _faceRecognitionService.DeleteFaces(noExtIdFaces);
                await SetSubjectForFaces(notSubmittedFaces.Select(x => x.Id).ToArray(), false);
            }

            return true;
        }

        /// <summary>
        /// Gets the remaining auto suggestion candidate count.
        /// </summary>
        /// <param name="personId">Id of the person for auto suggestion candidates.</param>
        /// <returns>Count of suggestion candidates that could be added for the person.</returns>
        public int GetRemainingAutoSuggestionCandidateCount(long personId)
        {
            using (_dbContextScopeFactory.CreateReadOnly())
            {
                int count = _faceService.GetCountOfSuggestionCandidateFacesByPerson(personId);
                // The stored count can exceed the limit, so the result is clamped at zero instead
                // of going negative.
                return Math.Max(0, maxPeopleAutoSuggestionCandidateFace - count);
            }
        }
    }
}
