/*
 * Wraps a thumbnail export as a command that cannot be undone. The constructor stores the ids,
 * name, target folder and name format and resolves the thumbnail service from the MvvmCross
 * container, and Execute hands them to that service in one of two modes.
 */
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class ExportFaceThumbnailsCommand : UndoableCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        private long[] faceIds;
        private long[] peopleIds;
        private string personName;
        private string destFolder;
        private PersonNameFormat nameFormat;

        private IThumbnailService thumbnailService;

        public ExportFaceThumbnailsCommand(long[] faceIds, string personName, string destFolder, long[] peopleIds = null, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            this.faceIds = faceIds;
            this.peopleIds = peopleIds;
            this.personName = personName;
            this.destFolder = destFolder;
            this.nameFormat = nameFormat;

            thumbnailService = MvvmCross.Mvx.IoCProvider.Resolve<IThumbnailService>();
        }

        public override Task<bool> CanUndo()
        {
            // Reporting false marks the export as final, so the empty Undo and Redo below need no
            // saved state.
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            // A non-null peopleIds selects per-person export, and then faceIds and personName go
            // unused. When it is null, the face ids are exported under the single personName.
            if (peopleIds == null)
            {
                logger.Debug("Executing Face Thumbnails Export for {0} face(s): {1} - {2} (Format: {3})", faceIds.Length, faceIds.ToCommaSeparatedString(), personName, nameFormat);
                await thumbnailService.ExportFaceThumbnails(faceIds, personName, destFolder, nameFormat);
            }
            else
            {
                logger.Debug("Executing People Thumbnails Export for {0} person(s): {1} (Format: {2})", peopleIds.Length, peopleIds.ToCommaSeparatedString(), nameFormat);
                await thumbnailService.ExportFaceThumbnails(peopleIds, destFolder, nameFormat);
            }
        }

        public override Task Redo()
        {
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            return Task.CompletedTask;
        }
    }
}
