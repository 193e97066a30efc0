/*
 * Result holders for face reconciliation. An item pairs a face from the detection API with a face
 * region read from image metadata; one level up, an item pairs a stored Face with such a pair. The
 * computed properties split AllResults into one-sided groups by checking which side is null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Each constructor fills one side; the other stays null until assigned, so an item with both
    /// set is a matched pair.
    /// </summary>
    public class MetadataFaceReconciliationItem
    {
        public FaceDetectionResult ApiFace { get; set; }
        public MetadataFaceRegion MetadataFace { get; set; }

        public MetadataFaceReconciliationItem(FaceDetectionResult apiFace)
        {
            ApiFace = apiFace;
        }

        public MetadataFaceReconciliationItem(MetadataFaceRegion metadataFace)
        {
            MetadataFace = metadataFace;
        }
    }

    public class DbFaceReconciliationItem
    {
        public Face DbFace { get; set; }
        public MetadataFaceReconciliationItem ReconciledMetadataFace { get; set; }

        public DbFaceReconciliationItem(Face dbface)
        {
            DbFace = dbface;
        }

        public DbFaceReconciliationItem()
        {
        }
    }

    public class MetadataFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }
        public MetadataFaceReconciliationItem[] AllResults { get; set; }

        /// <summary>
        /// Both return null when AllResults is null, and an item with both faces set appears in
        /// neither array.
        /// </summary>
        public MetadataFaceRegion[] MetadataOnly => AllResults?.Where(r => r.ApiFace == null).Select(r => r.MetadataFace).ToArray();
        public FaceDetectionResult[] ApiOnly => AllResults?.Where(r => r.MetadataFace == null).Select(r => r.ApiFace).ToArray();
    }

    public class DbFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }
        public DbFaceReconciliationItem[] AllResults { get; set; }

        /// <summary>
        /// Unlike the metadata result, these read AllResults with no null check, so it must be set
        /// first; DbOnly keeps items with no reconciled pair.
        /// </summary>
        public DbFaceReconciliationItem[] ApiOrMetadataOnly => AllResults.Where(r => r.DbFace == null).ToArray();
        public Face[] DbOnly => AllResults.Where(r => r.ReconciledMetadataFace == null).Select(r => r.DbFace).ToArray();
        /// <summary>
        /// Only items without a DbFace are considered: one whose reconciled pair has only a
        /// MetadataFace lands here, while a pair with both sides lands in neither MetadataOnly nor
        /// ApiOnly.
        /// </summary>
        public MetadataFaceRegion[] MetadataOnly => ApiOrMetadataOnly?.Where(r => r.ReconciledMetadataFace != null && r.ReconciledMetadataFace.ApiFace == null).Select(r => r.ReconciledMetadataFace.MetadataFace).ToArray();
        public FaceDetectionResult[] ApiOnly => ApiOrMetadataOnly?.Where(r => r.ReconciledMetadataFace != null && r.ReconciledMetadataFace.MetadataFace == null).Select(r => r.ReconciledMetadataFace.ApiFace).ToArray();
    }

    public class ApiFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }
        public FaceDetectionResult[] AllApiFaces { get; set; }
        public FaceDetectionResult[] DesiredApiFaces { get; set; }
        public FaceDetectionResult[] ExcludedApiFaces { get; set; }
    }
}
