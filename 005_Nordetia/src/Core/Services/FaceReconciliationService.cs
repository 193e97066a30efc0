using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FaceExtensions;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Handles reconciling faces from different sources (e.g., the database, EXIF information, and
    /// face detection APIs).
    /// </summary>
    public class FaceReconciliationService : ServiceBase, IFaceReconciliationService
    {
        #region API Faces

        /// <summary>
        /// Called when new faces are detected. Determines whether any of the new faces overlap each other,
        /// splitting them into desired faces and excluded faces, keeping the higher-quality face of each
        /// overlapping pair.
        /// </summary>
        /// <param name="nordetiaImage">The <see cref="NordetiaImage"/> that was detected.</param>
        /// <param name="apiFaces">
        /// The API-detected faces on the image, which may be null (e.g., null may be passed when there was an
        /// error detecting the faces).
        /// </param>
        public ApiFaceReconciliationResult ReconcileApiFaces(NordetiaImage nordetiaImage, FaceDetectionResult[] apiFaces)
        {
            Logger.Debug("Reconciling API-detected faces for image ID: {0:D}", nordetiaImage.Id);

            var apiFaceReconciliationResult = new ApiFaceReconciliationResult();

            // Just bail out if there was an error calling the detection API.
            if (apiFaces == null)
            {
                // Empty arrays rather than nulls are returned, so callers can read all three
                // collections without null checks.
                apiFaceReconciliationResult.AllApiFaces        =
                apiFaceReconciliationResult.ExcludedApiFaces   =
                apiFaceReconciliationResult.DesiredApiFaces =
                    new FaceDetectionResult[0];

                return apiFaceReconciliationResult;
            }

            apiFaceReconciliationResult.AllApiFaces = apiFaces;

            // This copy is never altered. Overlap lookups run against the mutable list instead, so
            // a face already blanked there is never returned as the best match for a later
            // face.
            var rectangleToApiResult    = apiFaces.Select(a => FaceMapping.GetFaceBounds(a)).ToList();
            // This list is parallel to apiFaces by index. Rectangle.Empty marks a face as
            // discarded, and line 87 relies on that marker and on the matching index.
            var mutableApiFaceRegionList = apiFaces.Select(a => FaceMapping.GetFaceBounds(a)).ToList();

            if (Logger.IsTraceEnabled)
                Logger.Trace("Checking for overlapping face regions in the API results");

            for (var i = 0; i < mutableApiFaceRegionList.Count; i++)
            {
                // Skip already-discarded faces.
                if (mutableApiFaceRegionList[i] == Rectangle.Empty) continue;

                var intersectIndex = IndexOfMostIntersectingApiRegion(mutableApiFaceRegionList[i], mutableApiFaceRegionList, i);

                if (Logger.IsTraceEnabled)
                    Logger.Trace($"i: {i} | intersectIndex: {intersectIndex}");

                if (intersectIndex >= 0)
                {
                    // Of each overlapping pair, the lower-quality face is blanked. On equal
                    // quality, the matched face at intersectIndex is the one dropped, and face i
                    // is kept.
                    if (apiFaces[i].Quality < apiFaces[intersectIndex].Quality)
                        mutableApiFaceRegionList[i] = Rectangle.Empty;
                    else
                        mutableApiFaceRegionList[intersectIndex] = Rectangle.Empty;
                }
            }

            if (Logger.IsTraceEnabled)
                Logger.Trace("Finished checking for overlapping face regions in the API results");

            var desiredApiFaces = new List<FaceDetectionResult>();
            var excludedApiFaces = new List<FaceDetectionResult>();

            if (Logger.IsTraceEnabled)
                Logger.Trace("Determining which API faces are excluded, which are desired");

            // Every input face lands in exactly one of the two lists, in original order. The "ID"
            // in the trace lines is the array index, not FaceId.
            for (var i = 0; i < apiFaces.Length; i++)
                if (mutableApiFaceRegionList[i] == Rectangle.Empty)
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace($"Adding API face ID: {i} to excluded API faces collection");

                    excludedApiFaces.Add(apiFaces[i]);
                }
                else
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace($"Adding API face ID: {i} to desired API faces collection");

                    desiredApiFaces.Add(apiFaces[i]);
                }

            apiFaceReconciliationResult.DesiredApiFaces        = desiredApiFaces.ToArray();
            apiFaceReconciliationResult.ExcludedApiFaces = excludedApiFaces.ToArray();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Finished reconciling API-detected faces");

                if (apiFaceReconciliationResult.AllApiFaces is {Length: > 0})
                    Logger.Debug("All Api faces detected: {0:D}", apiFaceReconciliationResult.AllApiFaces.Length);

                if (apiFaceReconciliationResult.DesiredApiFaces is {Length: > 0})
                {
                    Logger.Debug("Desired Api faces: {0:D}", apiFaceReconciliationResult.DesiredApiFaces.Length);

                    if (Logger.IsTraceEnabled)
                        foreach (var desiredFace in apiFaceReconciliationResult.DesiredApiFaces)
                            Logger.Trace($"ID: {desiredFace.FaceId}, Quality: {desiredFace.Quality}");
                }

                if (apiFaceReconciliationResult.ExcludedApiFaces is {Length: > 0})
                {
                    Logger.Debug("Excluded Api faces: {0:D}", apiFaceReconciliationResult.ExcludedApiFaces?.Length);

                    if (Logger.IsTraceEnabled)
                        foreach (var excludedFace in apiFaceReconciliationResult.ExcludedApiFaces)
                            Logger.Trace($"ID: {excludedFace.FaceId}, Quality: {excludedFace.Quality}");
                }

                Logger.Debug("End of API face reconciliation summary");
            }

            return apiFaceReconciliationResult;
        }

        #endregion

        #region Database Faces With Metadata and Api

        /// <summary>
        /// Reconciles faces from the database with the results of reconciling metadata regions and API results.
        /// Each database face is matched against the metadata regions first and then against the API-detected
        /// regions; metadata/API results that match no database face are added on their own.
        /// </summary>
        /// <param name="dbFaces">
        /// Faces stored in the database, which may include both face detection and manual labeling. Required.
        /// </param>
        /// <param name="metadataFaceReconciliationResult">
        /// Metadata regions that came from reconciling metadata faces. Required.
        /// </param>
        public DbFaceReconciliationResult ReconcileDbFacesWithMetadataAndApiDetected(
            NordetiaImage                        nordetiaImage,
            Face[]                          dbFaces,
            MetadataFaceReconciliationResult metadataFaceReconciliationResult)
        {
            Logger.Debug("Reconciling DB faces with metadata and API-detected results for image ID: {0:D}", nordetiaImage.Id);

            var mutableMetadataItemList = new List<MetadataFaceReconciliationItem>(metadataFaceReconciliationResult.AllResults);

            // metaResults and apiResults are both built from AllResults in the same order. So one
            // index names the same reconciliation item in both lists, and in AllResults at line
            // 216.
            var metaResults = metadataFaceReconciliationResult.AllResults.Select(f =>
                                  f.MetadataFace == null
                                      ? Rectangle.Empty
                                      : f.MetadataFace.ToRectangle()).ToList();

            var apiResults      = metadataFaceReconciliationResult.AllResults.Select(f =>
                                  f.ApiFace == null
                                      ? Rectangle.Empty
                                      : FaceMapping.GetFaceBounds(f.ApiFace)).ToList();

            var combinedFaceReconciliationResults = new List<DbFaceReconciliationItem>();
            var usedMetadataIndices = new HashSet<int>();

            // Order all DB faces first as any face drawn by the user will always take priority over API/metadata.
            // This should help clarify when there are many faces drawn-over each other.
            foreach (var face in dbFaces.Where(a => a.Source == FaceSource.Manual))
                combinedFaceReconciliationResults.Add(new DbFaceReconciliationItem(face));

            foreach (var face in dbFaces.Where(a => a.Source != FaceSource.Manual))
                combinedFaceReconciliationResults.Add(new DbFaceReconciliationItem(face));

            if (Logger.IsTraceEnabled)
                Logger.Trace("Finding DB face intersections with metadata faces");

            for (int i = 0; i < combinedFaceReconciliationResults.Count; i++)
            {
                var startingRect = combinedFaceReconciliationResults[i].DbFace.GetRegionRectangle();
                
                // Metadata regions are tried first. The API rectangles are only consulted when no
                // metadata region overlaps by at least 60%.
                var index = IndexOfMostIntersectingApiRegion(startingRect, metaResults);

                if (Logger.IsTraceEnabled)
                    Logger.Trace($"i: {i} | API index: {index}");

                if (index < 0)
                {
                    // Manually created faces are not crossreferenced with API-detected faces.
                    if (combinedFaceReconciliationResults[i].DbFace.Source == FaceSource.Manual)
                    {
                        if (Logger.IsTraceEnabled)
                            Logger.Trace($"Database face region with index: {i} is user-created, isolating result.");
                    }
                    else
                    {
                        // Only non-manual DB faces fall back to API regions. A manual face with no
                        // metadata match stays unpaired.
                        index = IndexOfMostIntersectingApiRegion(startingRect, apiResults);

                        if (Logger.IsTraceEnabled)
                            Logger.Trace($"i: {i} | Metadata index: {index}");
                    }
                }

                if (index >= 0)
                {
                    // The HashSet keeps each index once, so line 228 never removes the same
                    // position twice.
                    if (!usedMetadataIndices.Contains(index))
                        usedMetadataIndices.Add(index);

                    combinedFaceReconciliationResults[i].ReconciledMetadataFace          = metadataFaceReconciliationResult.AllResults[index];
                    // Both parallel rectangles are blanked so each reconciliation item is paired
                    // with at most one DB face.
                    metaResults[index] = Rectangle.Empty;
                    apiResults[index]  = Rectangle.Empty;
                }
            }

            if (Logger.IsTraceEnabled)
                Logger.Trace("Finished finding DB face intersections with metadata faces. Adding api/metadata-only faces");


            // Remove used metadata/api-detected faces and add the remainder to the result.
            foreach (int index in usedMetadataIndices.OrderByDescending(a => a))
                mutableMetadataItemList.RemoveAt(index);

            // Items no DB face claimed are appended after all DB faces, each as its own result
            // without a DbFace.
            foreach (var metadataOnly in mutableMetadataItemList)
                combinedFaceReconciliationResults.Add(new DbFaceReconciliationItem {ReconciledMetadataFace = metadataOnly});


            var dbFaceReconciliationResult       = new DbFaceReconciliationResult();
            dbFaceReconciliationResult.NordetiaImage = nordetiaImage;
            dbFaceReconciliationResult.AllResults        = combinedFaceReconciliationResults.ToArray();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Finished reconciling DB faces with metadata and API-detected results");

                if (dbFaceReconciliationResult.AllResults is {Length: > 0})
                    Logger.Debug("Image faces: {0}", dbFaceReconciliationResult.AllResults?.Length);

                if (dbFaceReconciliationResult.ApiOrMetadataOnly is {Length: > 0})
                    Logger.Debug("API-detected faces: {0}", dbFaceReconciliationResult.ApiOrMetadataOnly?.Length);

                if (dbFaceReconciliationResult.DbOnly is {Length: > 0})
                    Logger.Debug("Metadata-specified faces: {0}", dbFaceReconciliationResult.DbOnly?.Length);

                Logger.Debug("End of DB face reconciliation summary");
            }

            return dbFaceReconciliationResult;
        }

        #endregion

        #region Metadata Faces

        /// <summary>
        /// Reconciles faces from an image's metadata and faces from API results. Although the user can choose to include
        /// or exclude faces from EXIF metadata, the pipeline still needs to know which ones are shown through the API
        /// results in order to keep track of whether to save them as manual faces or not.
        /// </summary>
        /// <param name="nordetiaImage">The <see cref="NordetiaImage"/> that was detected. Required.</param>
        /// <param name="metadataFaces">Faces stored in the image metadata, if any. Required.</param>
        /// <param name="apiFaces">
        /// Optional. Face API-detected faces, as returned by the <see cref="IFaceDetectionService"/>.
        /// </param>
        public MetadataFaceReconciliationResult ReconcileMetadataFaces(
            NordetiaImage                 nordetiaImage,
            MetadataFaceRegion[]    metadataFaces,
            FaceDetectionResult[] apiFaces)
        {
            Logger.Debug("Reconciling metadata faces for image ID: {0:D}", nordetiaImage.Id);

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace($"Metadata faces: {metadataFaces?.Length}");
                Logger.Trace($"API faces: {apiFaces?.Length}");
            }
            
            // Null inputs are treated as empty, so either source may be absent. With no API faces,
            // apiResults is empty, no index is ever found, and apiFaces is never indexed at line
            // 305.
            var mutableMetadataFaceList = new List<MetadataFaceRegion>(metadataFaces      ?? new MetadataFaceRegion[0]);
            var mutableApiFaces       = new List<FaceDetectionResult>(apiFaces ?? new FaceDetectionResult[0]);
            var metaResults           = mutableMetadataFaceList.Select(a => a.ToRectangle()).ToList();
            // apiResults stays parallel to apiFaces by index, which lets lines 305 and 314 read
            // apiFaces directly with the same index.
            var apiResults            = mutableApiFaces.Select(a => FaceMapping.GetFaceBounds(a)).ToList();

            var combinedFaceReconciliationResults = new List<MetadataFaceReconciliationItem>();

            // Metadata items are added first and in order, so combinedFaceReconciliationResults[i]
            // lines up with metaResults[i] in the loop below.
            foreach (var metadataFace in mutableMetadataFaceList)
                combinedFaceReconciliationResults.Add(new MetadataFaceReconciliationItem(metadataFace));

            if (Logger.IsTraceEnabled)
                Logger.Trace("Comparing metadata-specified faces with API-detected regions");

            for (int i = 0; i < metaResults.Count; i++)
            {
                int index = IndexOfMostIntersectingApiRegion(metaResults[i], apiResults);
                if (Logger.IsTraceEnabled)
                    Logger.Trace($"Index: {i} | result {index}");

                if (index >= 0)
                {
                    combinedFaceReconciliationResults[i].ApiFace = apiFaces[index];
                    // Blanking the claimed API rectangle keeps one API face from being attached to
                    // two metadata faces. Earlier metadata faces get first pick.
                    apiResults[index] = Rectangle.Empty;
                }
            }

            // Add remaining API faces to the list.
            for (int i = 0; i < apiResults.Count; i++)
            {
                // API faces that matched no metadata face are added as API-only items after all
                // metadata items.
                if (apiResults[i] != Rectangle.Empty)
                    combinedFaceReconciliationResults.Add(new MetadataFaceReconciliationItem(apiFaces[i]));
            }

            var metadataFaceReconciliationResult       = new MetadataFaceReconciliationResult();
            metadataFaceReconciliationResult.NordetiaImage = nordetiaImage;
            metadataFaceReconciliationResult.AllResults        = combinedFaceReconciliationResults.ToArray();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Finished reconciling metadata faces");

                if (metadataFaceReconciliationResult.AllResults is {Length: > 0})
                {
                    Logger.Debug("All faces detected: {0}", metadataFaceReconciliationResult.AllResults?.Length);

                    if (Logger.IsTraceEnabled)
                        for (int i = 0; i < metadataFaceReconciliationResult.AllResults.Length; i++)
                            Logger.Trace($"Index: {i} | Api Face ID: {metadataFaceReconciliationResult.AllResults[i].ApiFace?.FaceId}");
                }

                if (metadataFaceReconciliationResult.ApiOnly is {Length: > 0})
                {
                    Logger.Debug("API-detected faces: {0}", metadataFaceReconciliationResult.ApiOnly?.Length);
                    
                    if (Logger.IsTraceEnabled)
                        for (int i = 0; i < metadataFaceReconciliationResult.ApiOnly.Length; i++)
                            Logger.Trace($"Index: {i} | Api Face ID: {metadataFaceReconciliationResult.ApiOnly[i].FaceId}");
                }

                if (metadataFaceReconciliationResult.MetadataOnly is {Length: > 0})
                    Logger.Debug("Metadata-specified faces: {0}", metadataFaceReconciliationResult.MetadataOnly?.Length);

                Logger.Debug("End of metadata face reconciliation summary");
            }


            return metadataFaceReconciliationResult;
        }

        #endregion

        #region Reconciliation Helpers

        /// <summary>
        /// Determines which index of rectangles in the given list of <paramref name="rectangles"/>
        /// has the highest intersection ratio with source <paramref name="rect"/>, with optional
        /// exclusion index and a minimum intersection threshold of 60%.
        /// </summary>
        /// <param name="rect">The source rect for checking for intersections.</param>
        /// <param name="rectangles">
        /// The collection of rectangles to iterate and check for intersections.
        /// </param>
        /// <param name="excludeIndex">The optional index to exclude from the results.</param>
        /// <returns>
        /// The resulting index of <paramref name="rectangles"/> that matches the criteria most
        /// closely, or -1 if no match.
        /// </returns>
        int IndexOfMostIntersectingApiRegion(Rectangle rect, List<Rectangle> rectangles, int excludeIndex = -1)
        {
            var result                    = -1;
            double minimumIntersection = .6;
            // Areas are computed in double, but Width * Height is multiplied as int first, so a
            // very large rectangle can overflow before the conversion.
            double originalArea           = rect.Width * rect.Height;
            for (var i = 0; i < rectangles.Count; i++)
            {
                if (excludeIndex >= 0 && excludeIndex == i)
                    continue;

                var checkRect = rectangles[i];

                if (checkRect.IsEmpty) continue;

                double checkRectArea = checkRect.Width * checkRect.Height;
                // Zero-area candidates are skipped so the ratio below never divides by zero. A
                // zero-area source rect can still reach the division, because originalArea is only
                // the divisor when it is not larger.
                if (checkRectArea == 0) continue;

                var          intersect     = rect;
                intersect.Intersect(checkRect);

                if (intersect.Width == 0 || intersect.Height == 0) continue;

                double       intersectArea = intersect.Width * intersect.Height;

                double diff;

                // The overlap is measured against the smaller of the two rectangles. For example,
                // a 10x10 face (area 100) lying wholly inside a 20x20 box (area 400) scores 100 /
                // 100 = 1.0, not 100 / 400 = 0.25. A small box nested in a large one therefore
                // counts as a full match.
                if (originalArea > checkRectArea)
                    diff = intersectArea / checkRectArea;
                else
                    diff = intersectArea / originalArea;

                if (diff > 0)
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace("{0} {1} | {2} {3} | {4} | {5}",
                                     rect, originalArea,
                                     rectangles[i], checkRectArea,
                                     i, diff);
                }

                // Only choose faces that are a min 60% similar to the result.
                if (diff < .6) continue;

                if (diff > minimumIntersection)
                {
                    minimumIntersection = diff;
                    result              = i;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks if a DB face and an API-detected face are the same.
        /// </summary>
        /// <param name="face"><see cref="Face"/></param>
        /// <param name="apiFaceResult"><see cref="FaceDetectionResult"/></param>
        bool IsSameFace(Face face, FaceDetectionResult apiFaceResult)
        {
            var region = apiFaceResult.Box;
            // A match needs all four values equal exactly. Box's Cx/Cy are compared directly with
            // the Face's X/Y.
            return face.X == region.Cx && face.Y == region.Cy &&
                   face.Width == region.Width && face.Height == region.Height;
        }
        #endregion
    }
}
