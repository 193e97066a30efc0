/*
 * Passes a set of people IDs and a destination folder to the thumbnail service, which does the
 * export; the command reports that it cannot be undone, and its Undo and Redo do nothing.
 */
using MvvmCross;
using NLog;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Commands.Common
{
    public class ExportFaceIdentifyingThumbnailsCommand : UndoableCommand
    {
        static NLog.ILogger log = LogManager.GetCurrentClassLogger();

        private long[] peopleIds;
        private string destFolder;
        private IThumbnailService thumbnailService;
        
        public ExportFaceIdentifyingThumbnailsCommand(
            long[] peopleIds,
            string destFolder)
        {
            this.peopleIds = peopleIds;
            this.destFolder = destFolder;
            // The service is resolved once, in the constructor, so it must be registered in the
            // IoC container before the command is created.
            this.thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public async override Task Execute()
        {
            log.Debug("Exporting thumbnails for #{0}, IDs = {1}", peopleIds.Length, peopleIds.ToCommaSeparatedString());
            
            await thumbnailService.ExportFaceIdentifyingThumbnails(peopleIds, destFolder);
        }

        public override Task Redo()
        {
            // Does not call the thumbnail service again, so the export happens only through
            // Execute.
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            return Task.CompletedTask;
        }
    }
}
