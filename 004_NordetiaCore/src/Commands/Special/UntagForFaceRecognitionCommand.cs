/*
 * Takes tracked faces out of face recognition suggestions, and gives them back to the template
 * service on Undo. Execute loads each face by its local Id and clears SuggestionCandidate. Only if
 * at least one face was found does it save, refresh the monitor list and remove the recognition
 * templates for every tracked face's ExternalId, all while the scope is still open. Undo hands the
 * faces back to the template service with no person and refreshes the monitor list.
 */
using NLog;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository.Models;
using System.Collections.Generic;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;
using MvvmCross;

namespace Nordetia.Core.Commands.Special
{
    public class UntagForFaceRecognitionCommand : UndoableCommand
    {
        private readonly static ILogger logger = LogManager.GetCurrentClassLogger();
        private TrackedFace[] trackedFaces;
        private IFaceService faceService;
        private IFaceTemplateService faceTemplateService;

        public UntagForFaceRecognitionCommand(List<TrackedFace> trackedFaces)
        {
            this.trackedFaces = trackedFaces.ToArray();
            this.faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            this.faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        }

        public override async Task<bool> CanUndo() => await Task.FromResult<bool>(true);

        public override async Task Execute()
        {
            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Stays false when no tracked face exists in the database; in that case nothing is
            // saved, removed or published.
            bool faceUpdated = false;
            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                foreach (TrackedFace trackedFace in trackedFaces)
                {
                    Face face = faceService.Find(trackedFace.Id);

                    if (face == null)
                    {
                        logger.Warn($"Attempted to load Face with Id {trackedFace.Id} but it couldn't be found in the database");
                    }
                    else
                    {
                        face.SuggestionCandidate = false;
                        faceService.Update(face);

                        entityChangeTracker.AddModifiedFace(face);

                        faceUpdated = true;
                    }
                }

                if (faceUpdated)
                {
                    await scope.SaveChangesAsync();

                    // The ids come from all tracked faces, including those that were not found
                    // above.
                    string[] faceIds = trackedFaces.Select(tf => tf.ExternalId).ToArray();

                    // Add person names or person ids to the list of subject names to monitor
                    AddExternalFacesToMonitorList(faceIds);

                    await faceTemplateService.RemoveRecognitionTemplatesAsync(faceIds, false);
                }
            }

            // Publishing waits until the scope has been disposed.
            if (faceUpdated)
                // Notify other application parts of the modified data
                await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Redo reruns Execute, which loads the faces fresh by Id.
        /// </summary>
        public override Task Redo() => Execute();

        public override async Task Undo()
        {
            // No scope is created here: the template service is called directly, and then the
            // monitor list is refreshed.
            await faceTemplateService.SetSubjectForFaces(trackedFaces, null, true, true);

            // Add person names or person ids to the list of subject names to monitor
            AddExternalFacesToMonitorList(trackedFaces.Select(tf => tf.ExternalId).ToArray());
        }
    }
}
