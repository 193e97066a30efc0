/*
 * Handles a pipe command whose payload must be exactly one folder path. It finds the library
 * holding that path and queues a very-high-priority folder scan. Unlike the file handler, it works
 * synchronously, so a missing library or an exception during lookup or queuing is reported in the
 * reply. Every reply uses the same string-table message type and differs only in its payload.
 */
using System;

using NLog;

namespace FolderScanHandlers {
    using MvvmCross;

    using Nordetia.Windows.Ipc;

    internal class FolderScanPipeHandler: PipeHandlers.Base.PipeHandlerBase {
        private static ILogger Logger = LogManager.GetCurrentClassLogger();
        public override string CommandName => StringTable.StringTable.GetResourceString(564);

        public override PipeMessage HandleMessage(PipeMessage message) {
            Logger.Debug(StringTable.StringTable.GetResourceString(87094));
            string[] parts = message.Payload?.Split(new[] {'|'});
            // A payload containing '|' splits into several parts and is rejected. An empty payload
            // splits into one empty part and passes this check.
            if ( parts == null || parts.Length != 1 ) {
                return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
            }

            var libraryService = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.ILibraryService>();
            var imageFileManager = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.IImageFileManagerService>();
            var jobQueue = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Jobs.IJobQueue>();
            var path = parts[ 0 ];
            try {
                var library = libraryService.FindLibraryFromPath(path);
                if ( library != null ) {
                    // The return value is ignored, so the success reply is sent whether or not a
                    // job was actually added.
                    jobQueue.EnqueueFolderScan(library.Id, path, false, Nordetia.Core.Services.Jobs.JobPriority.VeryHigh);
                }
                else {
                    return PipeMessage.CreatePipeMessage(
                                                         StringTable.StringTable.GetResourceString(718),
                                                         StringTable.StringTable.GetResourceString(86520));
                }
            }
            catch (Exception ex) {
                // A lookup or queuing exception is logged and answered with the same payload as a
                // path that has no library.
                Logger.Error(ex, StringTable.StringTable.GetResourceString(87128));
                return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86520));
            }

            return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
        }
    }
}
