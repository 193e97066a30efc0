using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the face reconciliation service.
    /// </summary>
    public interface IFaceReconciliationService
    {
        /// <summary>
        /// Determines the different set of metadata, database, and detected face actions for a particular
        /// nordetiaImage. This method is used to determine the corrective measures for refreshing a library.
        /// </summary>
        /// <param name="nordetiaImage">The NORDETIA image.</param>
        /// <param name="metadataFaces">The metadata faces.</param>
        /// <param name="apiFaces">The API faces.</param>
        MetadataFaceReconciliationResult ReconcileMetadataFaces(NordetiaImage nordetiaImage, MetadataFaceRegion[] metadataFaces, FaceDetectionResult[] apiFaces);

        /// <summary>
        /// Determines the different reconciliation results for database faces with reference metadata
        /// and face detection data. This method is used to determine the management strategy for
        /// faces during background services
        /// </summary>
        /// <param name="nordetiaImage">The NordetiaImage object</param>
        /// <param name="dbFaces">The faces associated with the NordetiaImage from the Faces table</param>
        /// <param name="metadataFaceReconciliationResult">Results of the reconciliation of the Faces/MetadataFaces tables</param>
        DbFaceReconciliationResult ReconcileDbFacesWithMetadataAndApiDetected(NordetiaImage nordetiaImage,
            Face[] dbFaces, MetadataFaceReconciliationResult metadataFaceReconciliationResult);

        /// <summary>
        /// Determines the upsert changes required for api faces and image faces.
        /// </summary>
        ApiFaceReconciliationResult ReconcileApiFaces(NordetiaImage nordetiaImage, FaceDetectionResult[] apiFaces);
    }
}
