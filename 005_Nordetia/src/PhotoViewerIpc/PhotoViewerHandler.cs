using System;
using System.Collections.Generic;
using System.Linq;
using Zejji.Entity;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels;
using Nordetia.Windows.Ipc;
using Nordetia.Windows.Tray;
using Nordetia.Windows.Tray.Ipc;
using System.Windows;

namespace PhotoViewerIpc;

internal class PhotoViewerHandler : PipeHandlerBase
{
    private static readonly ILogger Logger;

    public override string CommandName
    {
        get { return PipeMessage.MSG_ID_VIEW_PHOTO; }
    }

    public override PipeMessage HandleMessage(PipeMessage message)
    {
        PhotoViewerHandler.PhotoViewerContext viewerContext = new PhotoViewerHandler.PhotoViewerContext();
        Logger.Debug("Received `SHOW_PHOTO_VIEWER` request");
        Logger.Trace("input message: {message}", message.ToString());
        // The payload is reduced to the paths that pass the server's character checks before it is
        // split, so a path whose file name has an invalid character never reaches the library
        // lookup below.
        string validPayload = Mvx.IoCProvider.Resolve<IPipeServer>().RemoveInvalidFilePathFromPipeMessage(message.Payload);
        message = PipeMessage.CreatePipeMessage(message.MessageType, validPayload);
        Logger.Trace("output message: {message}", message.ToString());
        string[] filePaths = message.Payload.Split(new char[]
        {
            '|'
        });
        // String.Split never returns null or an empty array, so in practice only the
        // empty-first-entry check below can reject the input.
        if (filePaths == null || filePaths.Length == 0)
        {
            return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, "Did not receive any file paths");
        }
        // An empty payload, or one emptied by the filtering above, splits into a single empty
        // string and is reported here.
        if (string.IsNullOrEmpty(filePaths[0]))
        {
            return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, string.Format("{0} is empty. Multiple file paths should be delimited with the character {1}. Example: {2}", new object[]
            {
                    "Photos to view",
                    '|',
                    "C:/Folder/Path/ImageFile.jpng|C:/Folder/Path/ImageFile2.jpng"
            }));
        }
        ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
        INordetiaImageService nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
        viewerContext.NavigationService = Mvx.IoCProvider.Resolve<MvvmCross.Navigation.IMvxNavigationService>();
        bool foundAny = false;
        List<ImageFile> imageFiles = new List<ImageFile>();
        for (int i = 0; i < filePaths.Length; i++)
        {
            ImageMatchContext imageMatchContext = new ImageMatchContext();
            imageMatchContext.Library = libraryService.FindLibraryFromPath(filePaths[i]);
            if (imageMatchContext.Library == null)
            {
                continue;
            }
            // Each lookup joins any ambient read-only DbContext scope, so ImageFiles can still be
            // read while the scope is open.
            using (GetScopeFactory().CreateReadOnly(DbContextScopeOption.JoinExisting))
            {
                NordetiaImage nordetiaImage = nordetiaImageService.GetNordetiaImage(imageMatchContext.Library, filePaths[i]);
                if (nordetiaImage == null)
                {
                    continue;
                }
                // The path is lowered once and compared with each file's lowered absolute path,
                // which makes the match case-insensitive.
                imageMatchContext.ImagePath = filePaths[i].ToLower();
                ImageFile imageFile = nordetiaImage.ImageFiles.FirstOrDefault(imageMatchContext.MatchesImagePath);
                if (imageFile == null)
                {
                    continue;
                }
                // A path is skipped when it has no library, no stored image or no matching file,
                // so only paths that pass all three checks are shown.
                foundAny = true;
                imageFiles.Add(imageFile);
            }
        }
        if (foundAny)
        {
            viewerContext.ViewerParams = new PhotoViewerViewModelParams
            {
                ImageFiles = imageFiles
            };
            // The pipe is served on a background thread, so the viewer navigation is posted to the
            // WPF dispatcher, and the reply is sent without waiting for the viewer to open.
            Application.Current.Dispatcher.BeginInvoke(new Action(viewerContext.OpenViewer));
            // Success is sent with the same response type as the errors, and only the text tells it
            // apart.
            return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, "Photo Viewer opened.");
        }
        // This is reached when every path was skipped, and the reply is the same as for an empty
        // payload.
        return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, string.Format("{0} is empty. Multiple file paths should be delimited with the character {1}. Example: {2}", new object[]
        {
                "Photos to view",
                '|',
                "C:/Folder/Path/ImageFile.jpng|C:/Folder/Path/ImageFile2.jpng"
        }));
    }

    static PhotoViewerHandler()
    {
        Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Carries the navigation service and parameters into the callback that runs later on the UI
    /// thread.
    /// </summary>
    private sealed class PhotoViewerContext
    {
        public MvvmCross.Navigation.IMvxNavigationService NavigationService;

        public PhotoViewerViewModelParams ViewerParams;

        internal void OpenViewer()
        {
            NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(ViewerParams);
        }
    }

    /// <summary>
    /// Holds the library and lowered path used by the FirstOrDefault predicate for one requested
    /// path.
    /// </summary>
    private sealed class ImageMatchContext
    {
        public Library Library;

        public string ImagePath;

        internal bool MatchesImagePath(ImageFile imageFile)
        {
            return imageFile.GetAbsoluteFilePath(Library).ToLower() == ImagePath;
        }
    }
}
