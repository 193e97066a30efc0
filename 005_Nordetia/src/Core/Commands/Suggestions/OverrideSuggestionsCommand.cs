using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Suggestions
{
    public class OverrideSuggestionsCommand : BaseSuggestionCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private readonly string personName;
        private readonly IRecentlyUsedPeopleService recentlyUsedPeopleService;

        public OverrideSuggestionsCommand(long[] suggestionIds, string personName) : base(suggestionIds)
        {
            recentlyUsedPeopleService = MvvmCross.Mvx.Resolve<IRecentlyUsedPeopleService>();
            this.personName = personName;
        }

        public override async Task Execute()
        {
            logger.Debug("Executing OverrideSuggestionsCommand");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Executing OverrideSuggestionsCommand for Suggestions: {0}", string.Join(",", trackedSuggestions.Select(s => s.Id).ToArray()));
            }

            var entityChangeTracker = MvvmCross.Mvx.Resolve<IEntityChangeTracker>();
            // Computed before any face is reassigned, so the ids reflect the faces as they were
            // when suggested.
            var distinctFaceIDsToSubjects = GetDistinctFaceIdsToSubjects();
            var unconfirmedFaceIds = distinctFaceIDsToSubjects.SelectMany(t => t.Item2).ToArray();

            Person person = await PeopleService.GetPersonWithNameAsync(personName);
            if (person == null)
            {
                logger.Debug("No person with name {0} .. assuming new.", personName);

                // If this person does not exist, create it
                using (var context = DbContextScopeFactory.Create())
                {
                    // A new person takes its thumbnail from the first suggestion's face, so at
                    // least one suggestion is required and that face must have a ThumbnailId.
                    var face = FaceService.Find(trackedSuggestions[0].FaceId);
                    person = PeopleService.CreateNewIdentifiedPerson(personName, face.ThumbnailId.Value);
                    await PeopleService.AddAsync(person);
                    // Saved in its own scope so person.Id is set before faces are pointed at it
                    // below.
                    await context.SaveChangesAsync();
                }
                entityChangeTracker.AddNewPerson(person);
            }
            else
            {
                entityChangeTracker.AddModifiedPerson(person);
            }

            // Assign all TrackedSuggestions to that person and delete all TrackedSuggestions
            using (var context = DbContextScopeFactory.Create())
            {
                foreach(var trackedSuggestion in trackedSuggestions)
                {
                    var face = FaceService.Find(trackedSuggestion.FaceId);
                    // A face already owned by someone else leaves that person changed and possibly
                    // without faces, so both are recorded.
                    if(face.PersonId.HasValue)
                    {
                        // We are modifying a face pointing to another person.
                        // We need to delete the assignment point of all suggestions
                        // pointing to the old person.
                        var oldPerson = PeopleService.Find(face.PersonId.Value);
                        entityChangeTracker.AddModifiedPerson(oldPerson);
                        entityChangeTracker.AddOrphanedPersonId(oldPerson.Id);
                    }
                    face.PersonId = person.Id;
                    await FaceService.UpdateAsync(face);
                    entityChangeTracker.AddModifiedFace(face);

                    // The person attached to the suggestion will not exist anymore
                    var personToDelete = affectedPeople[trackedSuggestion.PersonId];
                    entityChangeTracker.AddModifiedPerson(personToDelete);
                    entityChangeTracker.AddOrphanedPersonId(personToDelete.Id);

                    var suggestion = trackedSuggestion.ToSuggestion();

                    await SuggestionService.DeleteAsync(suggestion);
                    entityChangeTracker.DeleteSuggestion(suggestion);

                    // Only faces tied to an image need their face-region metadata rewritten.
                    if(face.NordetiaImageId.HasValue)
                    {
                        entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
                    }
                }
                // One save covers every reassignment and deletion in this loop.
                await context.SaveChangesAsync();
            }

            recentlyUsedPeopleService.AddPerson(person.Id, person.Name);

            // Set the subject id to train the face on
            await FaceRecognitionService.SetSubject(unconfirmedFaceIds, personName);

            // We moved some faces in a folder that was not directly monitored. 
            // We have to add this folder explicitly so that subsequent suggestion override
            // wont have to do it.
            AddExternalFacesToMonitorList(unconfirmedFaceIds);

            // Published last so listeners see the final person, face and suggestion state
            // together.
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Redo repeats the whole execution, looking the person up again by name.
        /// </summary>
        public override Task Redo()
        {
            return Execute();
        }

        /// <summary>
        /// Only the recognizer training is reverted; face assignments and deleted suggestions stay
        /// as they are.
        /// </summary>
        public override async Task Undo()
        {
            // Reset the subject id
            var unconfirmedFaceIds = GetDistinctFaceIdsToSubjects().SelectMany(t => t.Item2).ToArray();
            await FaceRecognitionService.ResetSubject(unconfirmedFaceIds);
            AddExternalFacesToMonitorList(unconfirmedFaceIds);
        }
   }
}
