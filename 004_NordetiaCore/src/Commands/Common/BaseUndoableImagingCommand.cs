using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using NordetiaImage = Nordetia.Repository.Models.NordetiaImage;

namespace Nordetia.Core.Commands.Common
{
    /// <summary>
    /// Abstract base for commands that modify image tag assignments (face/object associations).
    /// Provides shared undo validation logic to detect if the command's effects have been
    /// mutated by subsequent scans or other user actions.
    /// </summary>
    public abstract partial class BaseUndoableImagingCommand : UndoableCommand
    {
        private IPeopleService peopleService;
        private INordetiaImageService nordetiaImageService;
        private IFaceRecognitionService faceRecognitionService;
        private IFaceService faceService;

        /// <summary>
        /// Captured state of images affected by this command (before execution).
        /// Used to validate if the command can still be safely undone.
        /// </summary>
        protected Dictionary<long, NordetiaImage> affectedImages = new Dictionary<long, NordetiaImage>();

        /// <summary>
        /// Each service is resolved on first use and cached, so a command can be constructed before
        /// the IoC container is ready.
        /// </summary>
        protected IPeopleService PeopleService
            => peopleService ?? (peopleService = Mvx.IoCProvider.Resolve<IPeopleService>());

        protected INordetiaImageService NordetiaImageService
            => nordetiaImageService ?? (nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>());

        protected IFaceRecognitionService FaceRecognitionService
            => faceRecognitionService ?? (faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>());

        protected IFaceService FaceService
            => faceService ?? (faceService = Mvx.IoCProvider.Resolve<IFaceService>());

        /// <summary>
        /// Check if this command can still be safely undone by comparing current image state
        /// against the snapshot captured at command execution time.
        /// Returns false if any image has been modified (e.g., via new scans) since this command executed.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            // An empty snapshot means nothing was captured, so there is no image state that could
            // have drifted and undo is allowed.
            if (affectedImages == null || affectedImages.Count == 0)
                return Task.FromResult(true);

            // Keys are copied to an array so the same ids drive both the query and the comparison
            // loop.
            var ids = affectedImages.Keys.ToArray();
            Dictionary<long, NordetiaImage> currentImages;

            // The read-only scope is disposed before comparing; the snapshot and current values
            // are already materialized in the dictionaries.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                currentImages = GetAffectedImages(ids);
            }

            // Every captured image must still exist and match; the first mismatch refuses undo
            // without checking the rest.
            foreach (var id in ids)
            {
                // If the image was deleted, undo is no longer possible
                if (!currentImages.ContainsKey(id))
                    return Task.FromResult(false);

                var original = affectedImages[id];
                var current = currentImages[id];

                // Compare pixel hash - any change means the image content has been modified
                if (original.PixelHash != current.PixelHash)
                    return Task.FromResult(false);

                // Compare status - if status changed, the state is no longer what we recorded
                if (original.Status != current.Status)
                    return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Capture the current state of images affected by this command.
        /// Call this BEFORE making any modifications so the snapshot reflects the pre-execution state.
        /// </summary>
        /// <param name="imageIds">IDs of images affected by this command.</param>
        protected void SetAffectedImages(long[] imageIds)
        {
            // This replaces any earlier snapshot rather than merging, so call it once with the
            // full id set before changing anything.
            affectedImages = GetAffectedImages(imageIds);
        }

        private Dictionary<long, NordetiaImage> GetAffectedImages(long[] imageIds)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var dictionary = new Dictionary<long, NordetiaImage>();
                // Ids with no matching row are simply absent from the result, which is how a
                // deleted image is later detected.
                foreach (var image in NordetiaImageService.GetQueryable().Where(i => imageIds.Contains(i.Id)))
                {
                    dictionary.Add(image.Id, image);
                }
                return dictionary;
            }
        }
    }
}
