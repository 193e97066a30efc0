/*
 * Handles a pipe command that carries '|'-separated file paths. Each path is matched to a library
 * and then to an image file record in the database, and all matches are opened together in the
 * photo viewer on the UI thread. Paths that match nothing are skipped silently, and a failure
 * reply is sent only when no path matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using MvvmCross.Navigation;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels;
using Nordetia.Windows.Ipc;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;

class LibraryImageOpenHandler : PipeHandlerBase
{
    static ILogger logger;

    public override string CommandName() { return StringTables.Strings.dAxqI50kKCb(524); }

    public override PipeMessage HandleMessage(PipeMessage message)
    {
        logger.Debug(StringTables.Strings.dAxqI50kKCb(68840), message.ToString());

        var pathCandidates = message.Payload.Split('|');

        if (pathCandidates == null || pathCandidates.Length == 0)
        {
            return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69060));    
        }

        var libraryService = Mvx.Resolve<ILibraryService>();
        var imageService = Mvx.Resolve<INordetiaImageService>();
        var navigationService = Mvx.Resolve<IMvxNavigationService>();

        var atLeastOneImageId = false;
        var imagesToEdit = new List<ImageFile>();

        // Iterate over all passed candidates. Accept the resulting view if at least one
        // corresponding image exists in the NORDETIA DB
        foreach (var pathCandidate in pathCandidates)
        {
            // A candidate outside every library is skipped rather than failing the whole message.
            var library = libraryService.FindLibraryFromPath(pathCandidate);

            if (library == null)
            {
                continue;
            }

            // Each candidate's lookups run inside their own read-only scope, which joins an
            // ambient scope if one exists and is disposed before the next candidate.
            using (var scope = L0uprf7m81().CreateReadOnly(DbContextScopeOption.JoinExisting))
            {
                var nordetiaImage = imageService.GetNordetiaImage(library, pathCandidate);

                if (nordetiaImage == null)
                {
                    continue;
                }

                // Both sides are lowercased, so the match ignores case: 'C:\Pics\A.JPG' matches a
                // record whose absolute path is 'c:\pics\a.jpg'.
                var lowerPath = pathCandidate.ToLower();

                var approximateImageFile = nordetiaImage.ImageFiles
                    .FirstOrDefault(imageFile => imageFile.GetAbsoluteFilePath(library).ToLower() == lowerPath);

                if (approximateImageFile != null)
                {
                    atLeastOneImageId = true;
                    // A path sent twice adds its file twice, since nothing removes duplicates.
                    imagesToEdit.Add(approximateImageFile);
                }
            }
        }

        // Found at least one image match in NORDETIA database == supported
        if (atLeastOneImageId)
        {
            var viewerParams = new PhotoViewerViewModelParams
            {
                ImageFiles = imagesToEdit,
                EditAllMode = true
            };

            // BeginInvoke queues the navigation on the application dispatcher and returns at once,
            // so the success reply is sent without waiting for the viewer to open.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => navigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(viewerParams)));

            return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), StringTables.Strings.dAxqI50kKCb(69144));      
        }

        return PipeMessage.CreatePipeMessage(StringTables.Strings.dAxqI50kKCb(718), String.Format(StringTables.Strings.dAxqI50kKCb(69152), StringTables.Strings.dAxqI50kKCb(69174), '|', StringTables.Strings.dAxqI50kKCb(69196)));  
    }

    static LibraryImageOpenHandler() { logger = LogManager.GetCurrentClassLogger(); }
}
