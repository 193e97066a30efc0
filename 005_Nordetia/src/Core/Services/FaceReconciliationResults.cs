using System.Collections.Concurrent;
using System.Linq;
using EntityFrameworkCore.DbContextScope.Interfaces;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Helpers;
using Nordetia.Core.Messages;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Api.Exceptions;
using Nordetia.Core.ViewModels.WatchLocations;
using Nordetia.Core.ViewModels.WatchLocations.Primitives;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// A set of face regions that represent a single face. This can have any or all of the available properties that represent a face.
    /// </summary>
    public class MetadataFaceReconciliationItem
    {
        /// <summary>
        /// The face deteceted and returned from the API. This could be null if not found by the API
        /// </summary>
        public FaceDetectionResult ApiFace { get; set; }

        /// <summary>
        /// The face region found within the metadata. This could be null if this particular face wasn't found within metadata
        /// </summary>
        public MetadataFaceRegion MetadataFace { get; set; }

        /// <summary>
        /// Each constructor fills one source; the other stays null until a match from the other
        /// source is assigned.
        /// </summary>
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
        /// <summary>
        /// The face retrieved from the database
        /// </summary>
        public Face DbFace { get; set; }

        /// <summary>
        /// The face info retrieved and reconciled (potentially) from the api or metadata. 
        /// </summary>
        public MetadataFaceReconciliationItem ReconciledMetadataFace { get; set; }

        public DbFaceReconciliationItem(Face dbface)
        {
            DbFace = dbface;
        }

        /// <summary>
        /// Leaves DbFace null, marking a face absent from the database.
        /// </summary>
        public DbFaceReconciliationItem()
        {

        }
    }

    /// <summary>
    /// The result of carefully reconciling and comparing face info found within metadata. This compares the potential metadata regions and api results for faces.
    /// </summary>
    public class MetadataFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }

        public MetadataFaceReconciliationItem[] AllResults { get; set; } = null;

        public MetadataFaceRegion[] MetadataOnly
        {
            get
            {
                // Null when AllResults is null. An item whose ApiFace and MetadataFace are both
                // null counts here and adds a null entry to the array.
                return this.AllResults?.Where(a => a.ApiFace == null)?.Select(a => a.MetadataFace)?.ToArray();
            }
        }

        public FaceDetectionResult[] ApiOnly
        {
            get
            {
                // Mirror of MetadataOnly: items lacking a metadata region are taken as API-only,
                // so an item holding neither face yields a null entry here as well.
                return this.AllResults?.Where(a => a.MetadataFace == null)?.Select(a => a.ApiFace)?.ToArray();
            }
        }
    }

    /// <summary>
    /// This contains the result of a carefully reconciled list of face regions from both the metadata and api. Together, these items are reconciled to what currently exists within the db. This can also be described as the "delta" between the three.
    /// </summary>
    public class DbFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }

        public DbFaceReconciliationItem[] AllResults { get; set; }

        public DbFaceReconciliationItem[] ApiOrMetadataOnly
        {
            // Unlike the metadata result, AllResults is read without a null check, so this and
            // every property built on it throws if AllResults was never set.
            get { return this.AllResults.Where(a => a.DbFace == null).ToArray(); }
        }

        public Face[] DbOnly
        {
            // An item with neither a DbFace nor a ReconciledMetadataFace appears in both
            // ApiOrMetadataOnly and DbOnly, and contributes a null Face here.
            get { return this.AllResults.Where(a => a.ReconciledMetadataFace == null).Select(a => a.DbFace).ToArray(); }
        }

        public MetadataFaceRegion[] MetadataOnly
        {
            get
            {
                var items = this.ApiOrMetadataOnly;
                // ApiOrMetadataOnly always returns an array or throws, so this branch is not
                // reached by the shown getter.
                if (items == null)
                    return null;

                // Only items missing from the database are considered, so a face matched to a
                // DbFace is never reported as metadata-only even if the API missed it.
                return items.Where(a => a.ReconciledMetadataFace != null && a.ReconciledMetadataFace.ApiFace == null)
                            .Select(a => a.ReconciledMetadataFace.MetadataFace).ToArray();
            }
        }

        public FaceDetectionResult[] ApiOnly
        {
            get
            {
                var items = this.ApiOrMetadataOnly;
                if (items == null)
                    return null;

                // Items whose ReconciledMetadataFace is null are skipped by both this and
                // MetadataOnly.
                return items.Where(a => a.ReconciledMetadataFace != null && a.ReconciledMetadataFace.MetadataFace == null)
                            .Select(a => a.ReconciledMetadataFace.ApiFace).ToArray();
            }
        }

    }

    public class ApiFaceReconciliationResult
    {
        public NordetiaImage NordetiaImage { get; set; }

        public FaceDetectionResult[] AllApiFaces { get; set; }

        public FaceDetectionResult[] DesiredApiFaces { get; set; }

        public FaceDetectionResult[] ExcludedApiFaces { get; set; }
    }

    public class ImageFileManagerServiceOptions
    {
        /// <summary>
        /// True to report called tasks to the background task manager, which displays them in the GUI. Set to false to prevent this (like when the task itself is being reported elsewhere)
        /// </summary>
        public bool ReportTask { get; set; } = true;
    }
}
