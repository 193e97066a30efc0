/*
 * Exports face thumbnails into a destination folder as a command that cannot be undone. The
 * constructor captures the IDs, name and folder and resolves the thumbnail service from the
 * MvvmCross IoC container. Execute then picks one of two service overloads depending on whether
 * people IDs were supplied.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Commands.Common
{
    public class ExportFaceThumbnailsCommand : UndoableCommand
    {
        #region Fields

        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private long[] _faceIds;
        private long[] _peopleIds;
        private string _personName;
        private string _destFolder;
        private IThumbnailService _thumbnailService;

        #endregion


        #region Life and Death

        /// <summary>
        /// Any non-null peopleIds, even an empty array, sends Execute down the group branch, where
        /// faceIds and personName are ignored. The IoC container must be ready before construction.
        /// </summary>
        public ExportFaceThumbnailsCommand(long[] faceIds, string personName, string destFolder, long[] peopleIds = null)
        {
            _faceIds = faceIds;
            _peopleIds = peopleIds;
            _personName = personName;
            _destFolder = destFolder;
            _thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
        }

        #endregion


        #region UndoableCommand Implementation

        /// <summary>
        /// Undo and Redo are no-ops, so reporting false keeps callers from offering an undo that
        /// would leave the exported files in place.
        /// </summary>
        public override Task<bool> CanUndo() => Task.FromResult(false);

        public override async Task Execute()
        {
            if (_peopleIds == null)
            {
                _logger.Debug("Starting extraction of {0} face thumbnails {1} and exporting to folder for {2}.", _faceIds.Length, _faceIds.ToCommaSeparatedString(), _personName);
                await _thumbnailService.ExportFaceThumbnails(_faceIds, _personName, _destFolder);
            }
            else
            {
                _logger.Debug("Starting extraction of {0} group thumbnails {1} and exporting to folder.", _peopleIds.Length, _peopleIds.ToCommaSeparatedString());
                // This overload receives no person name, unlike the per-person export above.
                await _thumbnailService.ExportFaceThumbnails(_peopleIds, _destFolder);
            }
        }

        public override Task Redo() => Task.CompletedTask;

        public override Task Undo() => Task.CompletedTask;

        #endregion
    }
}
