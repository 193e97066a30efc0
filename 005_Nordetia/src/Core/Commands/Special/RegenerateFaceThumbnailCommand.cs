/*
 * Regenerates thumbnails for the face IDs given at construction by handing the whole array to the
 * thumbnail service resolved from the IoC container. The command cannot be undone: CanUndo returns
 * false and Undo and Redo do nothing.
 */
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Commands.Special
{
    public class RegenerateFaceThumbnailCommand : UndoableCommand
    {
        static ILogger Logger = LogManager.GetCurrentClassLogger();
        readonly long[] faceIds;
        readonly IThumbnailService thumbnailService;

        public RegenerateFaceThumbnailCommand(long[] faceIds)
        {
            this.faceIds = faceIds;
            thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
        }

        public override Task<bool> CanUndo() => Task.FromResult(false);
        public override async Task Execute() => await thumbnailService.RegenerateFaceThumbnails(faceIds);
        public override Task Redo() => Task.CompletedTask;
        public override Task Undo() => Task.CompletedTask;
    }
}
