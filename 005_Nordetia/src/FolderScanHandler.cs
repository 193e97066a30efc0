/*
 * Handles a pipe command whose payload is one folder path. It finds the library that contains the
 * path, queues a folder scan for it and replies with a success or failure message. Services are
 * resolved from the container on each message, and the static constructor sets the logger once.
 */
using System;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Windows.Ipc;
using MvvmCross;
using NLog;

internal class FolderScanHandler : PipeHandlerBase
{
    static ILogger logger;

    public override string CommandName() { return StringTables.Strings.dAxqI50kKCb(564); }

    public override PipeMessage HandleMessage(PipeMessage message)
    {
        logger.Debug(StringTables.Strings.dAxqI50kKCb(69454));

        var messages = message.Payload.Split('|');

        // Exactly one segment is accepted, so a payload containing '|' is rejected as malformed.
        if (messages == null || messages.Length != 1)
        {
            return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69060));  
        }

        var libraryService = Mvx.Resolve<ILibraryService>();
        var imageFileManager = Mvx.Resolve<IImageFileManagerService>();
        var jobQueue = Mvx.Resolve<IJobQueue>();

        var path = messages[0];

        // If the lookup or the enqueue throws, the error is logged and the caller gets the same
        // reply as for a path outside every library.
        try
        {
            var library = libraryService.FindLibraryFromPath(path);

            if (library != null)
            {
                jobQueue.EnqueueFolderScan(library.Id, path, false);
            }
            else
            {
                return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69174));  
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, StringTables.Strings.dAxqI50kKCb(69488));
            return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69174));   
        }

        return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69144));  
    }

    static FolderScanHandler() { logger = LogManager.GetCurrentClassLogger(); }
}
