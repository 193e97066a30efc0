/*
 * Handles a pipe command whose payload holds one or more file paths separated by '|'. It validates
 * the payload, replies at once and does the work on a thread-pool thread. The pipe server cleans
 * the payload first. For each path it finds the owning library, then has the image file manager
 * create a database record or bumps the version of the existing one. It saves the change and
 * queues a very-high-priority file scan. The caller only sees the immediate reply, never the
 * outcome for each path.
 */
using System;
using System.Threading;
using NLog;

namespace FileScanHandlers {
    using Zejji.Entity;

    using Nordetia.Windows.Ipc;

    using Mvx = MvvmCross.Mvx;

    internal class FileScanPipeHandler: PipeHandlers.Base.PipeHandlerBase {
        private static ILogger Logger = LogManager.GetCurrentClassLogger();
        public override string CommandName => StringTable.StringTable.GetResourceString(670);

        public override PipeMessage HandleMessage(PipeMessage message) {
            Logger.Debug(StringTable.StringTable.GetResourceString(87220));
            Logger.Trace(StringTable.StringTable.GetResourceString(86708), message.ToString());
            var pipeServer = Mvx.IoCProvider.Resolve<Nordetia.Windows.Tray.Ipc.IPipeServer>();
            // The message is rebuilt with the cleaned payload and the same type, so the later log
            // line and the split both see the cleaned text.
            string cleanedPayload = pipeServer.RemoveInvalidFilePathFromPipeMessage(message.Payload);
            message = PipeMessage.CreatePipeMessage(message.MessageType, cleanedPayload);
            Logger.Trace(StringTable.StringTable.GetResourceString(86772), message.ToString());
            // Split keeps empty entries: "a|b" gives two paths, and "" gives one empty entry
            // rather than none. A null payload gives null.
            var paths = message.Payload?.Split(new[] {'|'});
            if ( paths == null || paths.Length == 0 ) {
                return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
            }

            // Only the first entry is checked, so "a||b" passes and its empty middle entry still
            // reaches the loop.
            if ( string.IsNullOrEmpty(paths[ 0 ]) ) {
                return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), string.Format(StringTable.StringTable.GetResourceString(86498), StringTable.StringTable.GetResourceString(86520), '|', StringTable.StringTable.GetResourceString(86846)));
            }

            Logger.Debug(StringTable.StringTable.GetResourceString(87584), paths.Length);
            // The reply below is returned before this work runs, so it means the paths were
            // accepted, not that they were processed.
            ThreadPool.QueueUserWorkItem(state => {
                try {
                    var localLibraryService = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.ILibraryService>();
                    var fileService = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.INordetiaImageService>();
                    var imageFileManager = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.IImageFileManagerService>();
                    var jobQueue = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Jobs.IJobQueue>();
                    for ( int i = 0; i < paths.Length; i++ ) {
                        string path = paths[ i ];
                        Logger.Debug(StringTable.StringTable.GetResourceString(89388), path);
                        // A path outside every known library is skipped with a warning, and no
                        // scan is queued for it.
                        var library = localLibraryService.FindLibraryFromPath(path);
                        if ( library == null ) {
                            Logger.Warn(StringTable.StringTable.GetResourceString(89430), path);
                            continue;
                        }

                        // Each path is saved in its own scope before its scan is queued, so
                        // earlier paths stay saved if a later one fails.
                        using ( var dbScope = GetScopeFactory().Create(DbContextScopeOption.JoinExisting) ) {
                            var dbFile = fileService.GetNordetiaImage(library, path);
                            if ( dbFile == null ) {
                                Logger.Info(StringTable.StringTable.GetResourceString(89496));
                                imageFileManager.FileCreated(library, path);
                            }
                            else {
                                Logger.Debug(StringTable.StringTable.GetResourceString(90298), path);
                                // An existing record has its Version incremented and is passed to
                                // Update, and no new record is created.
                                dbFile.Version++;
                                fileService.Update(dbFile);
                            }

                            dbScope.SaveChanges();
                        }

                        // The result only decides the debug log line. A false result neither stops
                        // the loop nor changes the reply.
                        bool enqueued = jobQueue.EnqueueFileScan(library.Id, path, false, Nordetia.Core.Services.Jobs.JobPriority.VeryHigh);
                        if ( enqueued ) {
                            Logger.Debug(StringTable.StringTable.GetResourceString(89740));
                        }
                    }
                }
                catch (Exception ex) {
                    // The try wraps the whole loop, so one exception skips all remaining paths. It
                    // is only logged.
                    Logger.Error(ex, StringTable.StringTable.GetResourceString(89802));
                }
            });

            return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
        }
    }
}
