/*
 * Provides a base for undoable commands that work on library images: a subclass records a snapshot
 * of the images it touches, and CanUndo later refuses to undo if those images have changed in the
 * database since then. SetAffectedImages loads the current rows into affectedImages, and CanUndo
 * reloads the same ids and compares each one. The protected service properties resolve their
 * services from the MvvmCross container on first use.
 */
using EntityFrameworkCore.DbContextScope;

using MvvmCross;

using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public abstract class BaseUndoableImagingCommand : UndoableCommand
    {
        /// <summary>
        /// Snapshot of the images as they were when SetAffectedImages ran, keyed by image Id; an
        /// empty map means there is nothing to check before undoing.
        /// </summary>
        protected Dictionary<long, NordetiaImage> affectedImages = new Dictionary<long, NordetiaImage>();

        private IPeopleService _peopleService;
        protected IPeopleService PeopleService
        {
            // Resolved on first access and cached in the field, so later reads reuse the same
            // instance.
            get
            {
                if (_peopleService == null)
                {
                    _peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
                }
                return _peopleService;
            }
        }

        private INordetiaImageService _imageService;
        protected INordetiaImageService NordetiaImageService
        {
            get
            {
                if (_imageService == null)
                {
                    _imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
                }
                return _imageService;
            }
        }

        private IFaceRecognitionService _dataService;
        protected IFaceRecognitionService FaceRecognitionService
        {
            get
            {
                if (_dataService == null)
                {
                    _dataService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
                }
                return _dataService;
            }
        }

        private IFaceService _faceService;
        protected IFaceService FaceService
        {
            get
            {
                if (_faceService == null)
                {
                    _faceService = Mvx.IoCProvider.Resolve<IFaceService>();
                }
                return _faceService;
            }
        }

        public override Task<bool> CanUndo()
        {
            // With no snapshot there is nothing that could have drifted, so undo is allowed.
            if (affectedImages == null || !affectedImages.Any())
            {
                return Task.FromResult(true);
            }
            var imageIds = affectedImages.Keys.ToArray();
            Dictionary<long, NordetiaImage> imagesFromLibrary;
            // Only reads rows for comparison, so a read-only scope is used and nothing is saved.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                imagesFromLibrary = GetLibraryImagesForHistoryIntegrityCheck(imageIds);
            }

            foreach (var imageId in imageIds)
            {
                // Ids missing from the database are simply absent from the reloaded map, e.g.
                // snapshot {5, 7} with only image 5 still stored returns false at id 7.
                if (!imagesFromLibrary.ContainsKey(imageId))
                {
                    //no longer in db so cant undo
                    return Task.FromResult(false);
                }
                var existingImage = affectedImages[imageId];
                var currentImage = imagesFromLibrary[imageId];

                //now check critical properties of image to ensure image wasnt processed again unknowningly
                if (existingImage.PixelHash != currentImage.PixelHash)
                {
                    //data pixels no longer same so we cant undo
                    return Task.FromResult(false);
                }
                if (existingImage.Status != currentImage.Status)
                {
                    //status no longer same so bad analysis or data
                    return Task.FromResult(false);
                }
            }

            return Task.FromResult(true);
        }

        protected void SetAffectedImages(long[] imageIds)
        {
            // Replaces any earlier snapshot, and ids that are not found in the database are left
            // out of it.
            affectedImages = GetLibraryImagesForHistoryIntegrityCheck(imageIds);
        }

        private Dictionary<long, NordetiaImage> GetLibraryImagesForHistoryIntegrityCheck(long[] imageIds)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var dictionary = new Dictionary<long, NordetiaImage>();
                // One query filters on the whole id array; each returned row is added under its
                // Id.
                foreach (var image in NordetiaImageService.GetQueryable().Where(i => imageIds.Contains(i.Id)))
                {
                    dictionary.Add(image.Id, image);
                }
                return dictionary;
            }
        }
    }
}
