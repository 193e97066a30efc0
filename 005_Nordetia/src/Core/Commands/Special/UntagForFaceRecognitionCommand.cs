/*
 * Removes a set of tracked faces from face-recognition suggestions and deletes their external
 * recognition records. Execute marks each face that still exists in the database as no longer a
 * suggestion candidate and registers it with the change tracker. If at least one face changed, it
 * saves, passes every tracked face's external id to the monitor list and the recognition service
 * delete, and publishes the tracked changes after the scope closes. Undo restores the faces
 * through the template service, and Redo simply runs Execute again.
 */
using EntityFrameworkCore.DbContextScope;

using MvvmCross;

using NLog;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Special
{
    public class UntagForFaceRecognitionCommand : UndoableCommand
    {
        #region Fields

        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private readonly TrackedFace[] _trackedFaces;

        private readonly IFaceService _faceService;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly IFaceTemplateService _faceTemplateService;

        #endregion

        #region Constructor

        public UntagForFaceRecognitionCommand(List<TrackedFace> trackedFaces)
        {
            // Copies the caller's list so later changes to it do not alter what this command
            // untags or restores.
            _trackedFaces = trackedFaces.ToArray();

            _faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        }

        #endregion

        #region Methods

        public override Task<bool> CanUndo()
        {
            // Undo is always offered; this command keeps no snapshot to check against.
            return Task.FromResult(true);
        }

        public override async Task Execute()
        {
            var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var changes = false;
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var trackedFace in _trackedFaces)
                {
                    var existingFace = _faceService.Find(trackedFace.Id);
                    if (existingFace == null)
                    {
                        logger.Warn(string.Format(LogStrings.Untag_For_Recognition_FaceFound, trackedFace.Id));
                        // A face that no longer exists is only logged and skipped, and it does not
                        // by itself count as a change.
                        continue;
                    }
                    else
                    {
                        existingFace.SuggestionCandidate = false;
                        _faceService.Update(existingFace);
                        tracker.AddModifiedFace(existingFace);
                        changes = true;
                    }
                }

                if (changes)
                {
                    await dbContextScope.SaveChangesAsync();
                    // External ids come from every tracked face, including any skipped above, as
                    // long as at least one other face was updated.
                    var externalFaceIds = _trackedFaces.Select(f => f.ExternalId).ToArray();
                    AddExternalFacesToMonitorList(externalFaceIds);
                    // The delete runs only after the local save has succeeded.
                    await _faceRecognitionService.DeleteFaces(externalFaceIds);
                }
            }
            if (changes)
            {
                // Publishing happens outside the using block, after the scope has been disposed,
                // and only when something was changed.
                await tracker.PublishChangesToDataProvider();
            }
        }

        public override async Task Redo()
        {
            await Execute();
        }

        public override async Task Undo()
        {
            // Passes null and true to SetSubjectForFaces for the same faces, then adds their
            // external ids to the monitor list again.
            await _faceTemplateService.SetSubjectForFaces(_trackedFaces, null, true);
            AddExternalFacesToMonitorList(_trackedFaces.Select(f => f.ExternalId).ToArray());
        }

        #endregion
    }
}
