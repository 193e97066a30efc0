using System.Threading.Tasks;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Contract for creation, persistence, and people-detection of NordetiaImage instances.
    /// Implementations own EF object lifecycle (attach/save/detach).
    /// </summary>
    public interface INordetiaImageFileProcessor
    {
        /// <summary>
        /// Creates a new NordetiaImage with file attributes. Does NOT persist — caller owns addition to repository and SaveChanges.
        /// </summary>
        Task<NordetiaImage> ProcessNordetiaImage(ImageFileOperationResult imageFileOperationResult, ImageFaceDetectionResult imageFaceDetectionResult, bool submitSdkFaces = true, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces, bool forceRescan = false);

        /// <summary>
        /// Updates an existing NordetiaImage with SDK detection results (Phase C - people-made-known).
        /// Processor persists and manages detachment internally.
        /// </summary>
        Task<NordetiaImage> ProcessJalroliaImage(ImageFaceDetectionResult imageFaceDetectionResult);

        /// <summary>
        /// Removes a NordetiaImage and all its in-DB resources, deleting it within the caller-owned tracking context.
        /// </summary>
        Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage);
        /// <summary>
        /// Overload for callers that pass their own change tracker, so the removal is staged within
        /// that tracker's context rather than a separate one.
        /// </summary>
        Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage, IEntityChangeTracker entityChangeTracker);
    }
}
