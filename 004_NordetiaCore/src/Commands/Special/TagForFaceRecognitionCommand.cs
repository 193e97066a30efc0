/*
 * Assigns tracked faces to a person for face recognition and takes them out again on Undo. Execute
 * looks up the person from the first tracked face, passes all faces and that person to the
 * template service, saves, publishes the changes and refreshes the monitored subject list. Undo
 * finds each face by its ExternalId, clears SuggestionCandidate, saves, publishes, refreshes the
 * monitor list and then removes the faces' recognition templates. Redo simply repeats Execute.
 */
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using NLog;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities.Interfaces;
using System.Linq;
using System.Collections.Generic;
using Nordetia.Core.Models;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;
using MvvmCross;

namespace Nordetia.Core.Commands.Special
{
    public class TagForFaceRecognitionCommand : UndoableCommand
    {
        private readonly static ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly IFaceService faceService;
        private readonly IPeopleService peopleService;
        private IFaceTemplateService faceTemplateService;
        private TrackedFace[] trackedFaces;


        public TagForFaceRecognitionCommand(List<TrackedFace> trackedFaces)
        {
            // ToArray copies the caller's list, so later changes to that list don't affect this
            // command; a null list throws here.
            this.trackedFaces = trackedFaces.ToArray();
            this.faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            this.faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
            this.peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
        }

        public override async Task<bool> CanUndo() => await Task.FromResult<bool>(true);

        public override async Task Execute()
        {
            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                // Only the first face's PersonId is used, and every tracked face is given that one
                // person.
                long? personId = trackedFaces.Select(f => f.PersonId).FirstOrDefault();

                var person = await peopleService.FindAsync(personId);

                await faceTemplateService.SetSubjectForFaces(trackedFaces, person, true, false);
                // Saved inside the scope; publishing and the monitor-list refresh follow only
                // after the scope is disposed.
                await scope.SaveChangesAsync();
            }

            // Notify other application parts of the modified data
            await entityChangeTracker.PublishChangesToDataProvider();

            // Add person names or person ids to the list of subject names to monitor
            AddExternalFacesToMonitorList(trackedFaces.Select(tf => tf.ExternalId).ToArray());
        }

        public override Task Redo() => Execute();

        public override async Task Undo()
        {
            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            string[] faceIds = trackedFaces.Select(tf => tf.ExternalId).ToArray();
            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                for (int i = 0; i < faceIds.Length; i++)
                {
                    // Faces are looked up by ExternalId here, whereas Execute hands the tracked
                    // faces straight to the template service; a face that is not found is logged
                    // and skipped.
                    Face face = faceService.GetFaceWithExternalId(faceIds[i]);

                    if (face == null)
                    {
                        logger.Warn($"Attempted to load Face with Id {faceIds[i]} but it couldn't be found in the database");
                    }
                    else
                    {
                        face.SuggestionCandidate = false;

                        entityChangeTracker.AddModifiedFace(face);
                        faceService.Update(face);
                    }
                }

                await scope.SaveChangesAsync();
            }

            // Notify other application parts of the modified data
            await entityChangeTracker.PublishChangesToDataProvider();

            // Since we didn't include the person name, we need to check
            // whether we can remove any other subject names we are monitoring
            AddExternalFacesToMonitorList(faceIds);

            // Templates are removed last, after the database changes have been saved and
            // published.
            await faceTemplateService.RemoveRecognitionTemplatesAsync(faceIds, false);
        }
    }
}
