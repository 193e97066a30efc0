/*
 * Asks the thumbnail service to rebuild the face thumbnails for a set of face ids; the command
 * cannot be undone, so Undo and Redo do nothing.
 */
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using NLog;
using System.Threading.Tasks;
using MvvmCross;

namespace Nordetia.Core.Commands.Special
{
    public class RegenerateFaceThumbnailCommand : UndoableCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        private long[] faceIds;
        private IThumbnailService thumbnailService
            = Mvx.IoCProvider.Resolve<IThumbnailService>();


        /// <summary>
        /// Keeps the caller's array by reference, so changes the caller makes to it before Execute
        /// runs are seen.
        /// </summary>
        public RegenerateFaceThumbnailCommand(long[] faceIds)
        {
            this.faceIds = faceIds;
        }

        public override Task<bool> CanUndo() => Task.FromResult(false);

        public override async Task Execute()
        {
            await thumbnailService.RegenerateFaceThumbnails(faceIds);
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
