/*
 * Matches face rectangles for one image from three sources: faces detected by an API, face regions
 * read from image metadata, and faces stored in the database. ReconcileApiFaces drops the
 * lower-quality face of each overlapping pair of API faces. ReconcileMetadataFaces pairs each
 * metadata region with at most one API face and appends the unpaired API faces.
 * ReconcileDbFacesWithMetadataAndApiDetected takes a metadata result like that one, pairs each
 * stored face with at most one of its items, and appends the unpaired items. All three score
 * matches with IndexOfBestFit and keep parallel lists index-aligned by setting a claimed rectangle
 * to Rectangle.Empty instead of removing it.
 */
#nullable enable
using System.Drawing;
using System.Linq;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services;

/// <summary>
/// Holds no fields of its own; each reconciliation works only on its arguments and local lists, so
/// one call does not affect another.
/// </summary>
public class FaceReconciliationService:ServiceBase, IFaceReconciliationService
{
	public FaceReconciliationService():base("FaceReconciliationService")
	{
	}
	
	/// <summary>
	/// Splits the API faces into desired and excluded sets, while AllApiFaces keeps the input array
	/// as given.
	/// </summary>
	public ApiFaceReconciliationResult ReconcileApiFaces(NordetiaImage nordetiaImage, FaceDetectionResult[]? apiFaces)
	{
		Logger.Debug($"{nameof(ReconcileApiFaces)}(Image={{0}})", nordetiaImage.Id);
		
		var result = new ApiFaceReconciliationResult();
		
		// A null input gives three empty arrays rather than nulls, so callers can read every
		// property without null checks.
		if (apiFaces == null)
		{
			result.AllApiFaces = new FaceDetectionResult[] { };
			result.ExcludedApiFaces = new FaceDetectionResult[] { };
			result.DesiredApiFaces = new FaceDetectionResult[] { };
			return result;
		}
		
		result.AllApiFaces = apiFaces;
		
		var candidateRecs = apiFaces.Select(a => a.ToRectangle()).ToList();
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Iterating API Faces..");
		}
		
		// Each face still present is compared against every other non-empty face, skipping itself
		// and without proximity fallback, so only a real overlap ratio above 0.5 pairs two faces.
		for (var i = 0; i < candidateRecs.Count; i++)
		{
			if (candidateRecs[i] == Rectangle.Empty)
			{
				// If the candidate is already taken out,
				// skip it.
				continue;
			}
			
			// Matched against candidateRecs, so a face already blanked out there is never the best
			// fit of a later face.
			var bestFitIndex = IndexOfBestFit(candidateRecs[i], candidateRecs, i);
			
			if (Logger.IsTraceEnabled)
			{
				Logger.Trace($"Index {i} had a best Fit Index of {bestFitIndex}");
			}
			
			if (bestFitIndex < 0)
			{
				continue;
			}
			
			// On equal Quality the best fit is blanked and face i kept; with qualities 0.8 at i
			// and 0.9 at the best fit, face i is blanked and the loop moves on.
			if (apiFaces[i].Quality < apiFaces[bestFitIndex].Quality)
				candidateRecs[i] = Rectangle.Empty;
			else candidateRecs[bestFitIndex] = Rectangle.Empty;
		}
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Done iterating API Faces");
		}
		
		var desired = new List<FaceDetectionResult>();
		var excluded = new List<FaceDetectionResult>();
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Culling empty api rectangles");
		}
		
		// Partitions by blank state while keeping input order. A face whose own rectangle was
		// Rectangle.Empty from the start also ends up excluded.
		for (var i = 0; i < apiFaces.Length; i++)
		{
			if (candidateRecs[i] == Rectangle.Empty)
			{
				if (Logger.IsTraceEnabled)
				{
					Logger.Trace($"Excluding index {i}");
				}
				
				excluded.Add(apiFaces[i]);
				continue;
			}
			
			if (Logger.IsTraceEnabled)
			{
				Logger.Trace($"Keeping index {i}");
			}
			desired.Add(apiFaces[i]);
		}
		
		result.DesiredApiFaces = desired.ToArray();
		result.ExcludedApiFaces = excluded.ToArray();
		
		if (Logger.IsDebugEnabled)
		{
			Logger.Debug($"=== BEGIN {nameof(ApiFaceReconciliationResult)} ===");
			if (result.AllApiFaces?.Length > 0)
				Logger.Debug($"Total API Faces count: {{0}}", result.AllApiFaces.Length);
			
			if (result.DesiredApiFaces?.Length > 0)
			{
				Logger.Debug("Desired Faces count: {0}", result.DesiredApiFaces.Length);

				if (Logger.IsTraceEnabled)
				{
					foreach (var faceResult in result.DesiredApiFaces)
						Logger.Trace($"Desired FaceId: {faceResult.FaceId}; Quality: {faceResult.Quality}");
				}
			}

			if (result.ExcludedApiFaces?.Length > 0)
			{
				Logger.Debug("Excluded Faces count: {0}", result.ExcludedApiFaces?.Length);

				if (Logger.IsTraceEnabled)
				{
					foreach (var faceResult in result.ExcludedApiFaces)
						Logger.Trace($"Excluded FaceId: {faceResult.FaceId}; Quality: {faceResult.Quality}");
				}
			}

			Logger.Debug($"=== END {nameof(ApiFaceReconciliationResult)} ===");
		}
		
		return result;
	}
	
	/// <summary>
	/// Builds one item per stored face that carries its matched metadata item if any, then one item
	/// per metadata item that no stored face claimed.
	/// </summary>
	public DbFaceReconciliationResult ReconcileDbFacesWithMetadataAndApiDetected(NordetiaImage nordetiaImage, Face[]? dbFaces, MetadataFaceReconciliationResult metadataFaceReconciliationResult)
	{
		Logger.Debug($"{nameof(ReconcileDbFacesWithMetadataAndApiDetected)}(Image={{0}})", nordetiaImage.Id);
		var safeDbFaces = dbFaces ?? [];
		var workingResults = new List<MetadataFaceReconciliationItem>(metadataFaceReconciliationResult.AllResults);
		// Both lists run parallel to AllResults, with Empty where an item lacks that face, so
		// IndexOfBestFit skips those slots.
		var sourceRecs = metadataFaceReconciliationResult.AllResults.Select(r => r.MetadataFace?.ToRectangle() ?? Rectangle.Empty).ToList();
		var comparativeRecs = metadataFaceReconciliationResult.AllResults.Select(r => r.ApiFace?.ToRectangle() ?? Rectangle.Empty).ToList();
		var results = new List<DbFaceReconciliationItem>();
		// Manual faces are added first and matched first, so when a manual and a non-manual stored
		// face fit the same item, the manual one claims it.
		foreach (var face in safeDbFaces.Where(x=>x.Source == FaceSource.Manual))
			results.Add(new(face));
		foreach (var face in safeDbFaces.Where(x=>x.Source != FaceSource.Manual))
			results.Add(new(face));

		var foundMeta = new HashSet<int>();
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Iterating dbFace Rects..");
		}
		for (var i = 0; i < results.Count; i++)
		{
			var candidateRect = results[i].DbFace.GetRegionRectangle();
			// The metadata rectangle is tried first; the API rectangle of the same item is only
			// consulted when no metadata rectangle fits.
			var targetIndex = IndexOfBestFit(candidateRect, sourceRecs, allowProximityFallback: true);
			
			if (Logger.IsTraceEnabled)
			{
				Logger.Trace($"Index {i} had a metadata face match of {targetIndex}");
			}
			
			if (targetIndex < 0)
			{
				targetIndex = IndexOfBestFit(candidateRect, comparativeRecs, allowProximityFallback: true);
				
				if (Logger.IsTraceEnabled)
				{
					Logger.Trace($"Index {i} had an Api face match of {targetIndex}");
				}
			}
			
			// A claimed index is blanked in both lists below, so this set mainly records which
			// items to remove afterwards.
			if (targetIndex < 0 || foundMeta.Contains(targetIndex))
				continue;

			foundMeta.Add(targetIndex);
			results[i].ReconciledMetadataFace = metadataFaceReconciliationResult.AllResults[targetIndex];
			// Blanking both rectangles stops a later stored face from claiming the same item
			// through either its metadata or its API rectangle.
			sourceRecs[targetIndex] = Rectangle.Empty;
			comparativeRecs[targetIndex] = Rectangle.Empty;
		}
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Done iterating.");
		}
		
		// Removing the highest index first keeps lower indexes valid: with five items and matches
		// at 1 and 3, removing 3 and then 1 removes the right pair.
		foreach (var matchedMetaIndex in foundMeta.OrderByDescending(m=>m))
		{
			workingResults.RemoveAt(matchedMetaIndex);
		}
		
		// These items get no stored face, only the metadata item.
		foreach (var unmatchedMetaItem in workingResults)
		{
			results.Add(new DbFaceReconciliationItem()
			{
				ReconciledMetadataFace = unmatchedMetaItem
			});
		}
		
		
		var result = new  DbFaceReconciliationResult();
		
		result.NordetiaImage = nordetiaImage;
		result.AllResults = results.ToArray();
		
		if (Logger.IsDebugEnabled)
		{
			Logger.Debug($"=== BEGIN {nameof(ReconcileDbFacesWithMetadataAndApiDetected)} ===");
			if (result.AllResults?.Length > 0)
				Logger.Debug($"Reconciled DB Faces count: {{0}}", result.AllResults?.Length);

			if (result.ApiOrMetadataOnly?.Length > 0)
				Logger.Debug($"Changed metadata Faces count: {{0}}", result.ApiOrMetadataOnly?.Length);

			if (result.DbOnly?.Length > 0)
				Logger.Debug($"New Metadata Faces count: {{0}}", result.DbOnly?.Length);
			Logger.Debug($"=== END {nameof(ReconcileDbFacesWithMetadataAndApiDetected)} ===");
		}
		
		return result;
	}
	
	/// <summary>
	/// Returns one item per metadata region in input order, each with its paired API face if one
	/// fits, followed by one item per unpaired API face.
	/// </summary>
	public MetadataFaceReconciliationResult ReconcileMetadataFaces(NordetiaImage nordetiaImage, MetadataFaceRegion[]? metadataFaces, FaceDetectionResult[]? apiFaces)
	{
		Logger.Debug($"{nameof(ReconcileMetadataFaces)}(Image={{0}})", nordetiaImage.Id);
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace($"Metadata Faces: {metadataFaces?.Length}");
			Logger.Trace($"Api Faces: {apiFaces?.Length}");
		}
		var metadataFacesList = new List<MetadataFaceRegion>(metadataFaces ?? []);
		var apiList = new List<FaceDetectionResult>(apiFaces ?? []);
		
		var sourceRecs = metadataFacesList.Select(m => m.ToRectangle()).ToList();
		var candidateRecs = apiList.Select(a => a.ToRectangle()).ToList();
		
		var results = new List<MetadataFaceReconciliationItem>();
		
		// results[i] stays aligned with sourceRecs[i], which the assignment below relies on.
		foreach (var metadata in metadataFacesList)
			results.Add(new MetadataFaceReconciliationItem(metadata));
		
		
		if (Logger.IsTraceEnabled)
		{
			Logger.Trace("Begin iterating metadata faces");
		}
		for (var i = 0; i < sourceRecs.Count; i++)
		{
			var bestFitIndex = IndexOfBestFit(sourceRecs[i], candidateRecs, allowProximityFallback: true);

			if (bestFitIndex < 0)
			{
				// When no API face fits directly, the metadata rectangle is mapped through the
				// EXIF orientation and tried again; unsupported orientations give Empty and skip
				// this retry.
				var transformedSource = TransformMetadataRectToRawForMatching(sourceRecs[i], new Size(nordetiaImage.Width, nordetiaImage.Height), nordetiaImage.ExifOrientation);

				if (!transformedSource.IsEmpty)
				{
					bestFitIndex = IndexOfBestFit(transformedSource, candidateRecs, allowProximityFallback: true);

					if (bestFitIndex >= 0 && Logger.IsTraceEnabled)
					{
						Logger.Trace($"Metadata/API fallback matched metadata index {i} to API index {bestFitIndex} using EXIF orientation {nordetiaImage.ExifOrientation} transform.");
					}
				}
			}
			
			if (Logger.IsTraceEnabled)
			{
				Logger.Trace($"Index {i} had a best fit Api rect index {bestFitIndex}");
			}
			
			if (bestFitIndex < 0)
				continue;
			
			// apiFaces is non-null here because a non-negative index can only come from
			// candidateRecs, which is built from apiFaces.
			results[i].ApiFace = apiFaces![bestFitIndex];
			// To keep indexes the same, just empty out the
			// rectangle, rather than removing the item.
			candidateRecs[bestFitIndex] = Rectangle.Empty;
		}
		
		// Unclaimed API faces become API-only items. An API face whose rectangle was
		// Rectangle.Empty from the start is neither paired nor added here.
		for(var i = 0; i < candidateRecs.Count; i++)
		{
			if(candidateRecs[i] != Rectangle.Empty)
			{
				results.Add(new MetadataFaceReconciliationItem(apiFaces![i]));
			}
		}
		
		var result = new MetadataFaceReconciliationResult();
		
		result.NordetiaImage = nordetiaImage;
		result.AllResults = results.ToArray();
		
		if (Logger.IsDebugEnabled)
		{
			Logger.Debug("=== BEGIN Reconcile Metadata Faces Result ===");
			if (result.AllResults?.Length > 0)
			{
				Logger.Debug("Matching Faces count: {0}", result.AllResults?.Length);

				if (Logger.IsTraceEnabled)
				{
					for (var i = 0; i < result.AllResults!.Length; i++)
						Logger.Trace($"Matching face index {i} had a faceId of {result.AllResults![i].ApiFace?.FaceId}");

				}
			}

			if (result.ApiOnly?.Length > 0)
			{
				Logger.Debug("New Api Faces count: {0}", result.ApiOnly?.Length);
				if (Logger.IsTraceEnabled)
				{
					for (var i = 0; i < result.ApiOnly!.Length; i++)
						Logger.Trace($"New Api face index {i} had a faceId of {result.ApiOnly![i].FaceId}");

				}
			}

			if (result.MetadataOnly?.Length > 0)
				Logger.Debug("New Metadata Faces count: {0}", result.MetadataOnly?.Length);

			Logger.Debug("=== END Reconcile Metadata Faces Result ===");
		}
		
		return result;
	}
	
	/// <summary>
	/// Returns the index of the candidate with the highest score above 0.5, or -1 when none
	/// qualifies; skipIndex and empty or zero-area candidates are left out.
	/// </summary>
	private int IndexOfBestFit(
			Rectangle source, 
			List<Rectangle> candidates, 
			int skipIndex = -1, 
			bool allowProximityFallback = false)
	{
		// The overlap ratio a candidate must exceed to count as a match;
		// proximity fallback matches score just above it.
		const double maxAllowableOverlap = 0.5;
		
		var bestFitIndex = -1;
		// Starting at the threshold means a candidate must score strictly above 0.5; a score of
		// exactly 0.5 never wins.
		var bestOverlapRatio = maxAllowableOverlap;
		
		var sourceArea = (double)(source.Width * source.Height);
		
		for (var i = 0; i < candidates.Count; i++)
		{
			if (skipIndex >= 0 && skipIndex == i)
				continue;

			var comparativeRect = candidates[i];
			
			if (comparativeRect.IsEmpty)
				continue;
			
			var compArea = (double)(comparativeRect.Width * comparativeRect.Height);
			
			// Prevent division by zero in case of a degenerate rectangle (width/height is 0)
			if (compArea == 0)
				continue;
				
			// Find the intersection bounds
			var intersect = source;
			intersect.Intersect(comparativeRect);

			// If there is no intersection, skip immediately
			if (intersect.Width == 0 || intersect.Height == 0)
				continue;

			// Example: source 100x100 (area 10000), candidate 80x80 (area 6400), intersection
			// 60x80 gives 4800 / 6400 = 0.75, measured against the smaller area.
			var intersectArea = (double)(intersect.Width * intersect.Height);

			// because source rectangles are meant to be created with
			// user interaction (dragging a face found in Metadata), 
			// the source is what should be use as the base
			// ratio UNLESS it is smaller than the compArea,
			// then the compArea is used.
			var overlapRatio = sourceArea > compArea 
					? intersectArea / compArea 
					: intersectArea / sourceArea;

			// If the intersectArea === one of the comparison areas
			// then they are the same thing (or a subset of each 
			// other) containing it, even if different size, it
			// should count as a 100% match.
			var isSame = intersectArea == sourceArea || intersectArea == compArea;
			// A rectangle fully inside the other scores 1 whatever the size difference, so it
			// beats any partial overlap.
			if (isSame)
			{
				overlapRatio = 1;
			}

			if (overlapRatio > 0 && Logger.IsTraceEnabled)
			{
				Logger.Trace($"Rectangle {source} (Area={sourceArea:#.00}) intersects " +
				             $"with Rectangle {candidates[i]} (Area={compArea:#.00}) of index {i} " +
				             $"with a ratio of {overlapRatio:#.000}");
			}
			
		    // Only reached when the rectangles do intersect. Without fallback, low-overlap
		    // candidates are dropped; with it, they may still score through center distance.
		    if (overlapRatio < maxAllowableOverlap)
		    {
		        if (!allowProximityFallback)
		            continue;

			    var largerArea = sourceArea > compArea ? sourceArea : compArea;
			    var smallerArea = sourceArea > compArea ? compArea : sourceArea;
			    var areaRatio = smallerArea == 0
				    ? double.MaxValue
				    : largerArea / smallerArea;

			    // Only allow proximity-based matching when the boxes are similar in scale.
			    if (areaRatio > 4)
				    continue;

			    var sourceCenterX = source.Left + source.Width / 2.0;
			    var sourceCenterY = source.Top + source.Height / 2.0;
			    var candidateCenterX = comparativeRect.Left + comparativeRect.Width / 2.0;
			    var candidateCenterY = comparativeRect.Top + comparativeRect.Height / 2.0;

			    var dx = sourceCenterX - candidateCenterX;
			    var dy = sourceCenterY - candidateCenterY;
			    var distance = Math.Sqrt((dx * dx) + (dy * dy));

			    var maxDimension = Math.Max(
					    Math.Max(source.Width, source.Height),
					    Math.Max(comparativeRect.Width, comparativeRect.Height));
			    // Example: source 100x100 at (0,0), candidate 200x100 at (-50,60). The
			    // intersection 100x40 gives 4000 / 10000 = 0.4 and the area ratio is 2. The
			    // centers (50,50) and (50,110) are 60 apart, and the threshold is 200 * 0.35 = 70,
			    // so this candidate passes.
			    var proximityThreshold = maxDimension * 0.35;

			    if (proximityThreshold <= 0 || distance > proximityThreshold)
				    continue;

			    // Convert distance into a small boost over the base fallback ratio.
			    var proximityScore = 1 - (distance / proximityThreshold);
			    // Scores land in 0.5 to 0.51, so any real overlap above 0.51 beats a proximity
			    // match. The example above gives 0.5 + (1 - 60/70) * 0.01 ≈ 0.5014.
			    overlapRatio = maxAllowableOverlap + (proximityScore * 0.01);
		    }

			// A strict comparison means the earliest index wins a tie.
			if (overlapRatio <= bestOverlapRatio)
				continue;
									
			bestOverlapRatio = overlapRatio;
			bestFitIndex = i;
		}
		
		return bestFitIndex;
	}

	/// <summary>
	/// True only when the face's X, Y, Width and Height exactly equal the box's Cx, Cy, Width and
	/// Height.
	/// </summary>
	private bool DbFaceMatchesApiFace(Face face, FaceDetectionResult apiFace)
	{
		var apiRect = apiFace.Box;
		return face.X == apiRect.Cx
				&& face.Y == apiRect.Cy
				&& face.Width == apiRect.Width
				&& face.Height == apiRect.Height;
	}

	/// <summary>
	/// Maps a metadata rectangle into the pixel space of the API faces by way of normalized center
	/// and size; returns Empty for empty input, non-positive image size or an unhandled
	/// orientation.
	/// </summary>
	private Rectangle TransformMetadataRectToRawForMatching(Rectangle rect, Size imageSize, int exifOrientation)
	{
		if (rect.IsEmpty || imageSize.Width <= 0 || imageSize.Height <= 0)
			return Rectangle.Empty;

		var centerX = (rect.Left + rect.Width / 2.0) / imageSize.Width;
		var centerY = (rect.Top + rect.Height / 2.0) / imageSize.Height;
		var width = rect.Width / (double)imageSize.Width;
		var height = rect.Height / (double)imageSize.Height;

		double transformedCenterX = centerX;
		double transformedCenterY = centerY;
		double transformedWidth = width;
		double transformedHeight = height;

		// Orientation 3 mirrors both axes, which is a half-turn. Orientations 6 and 8 are
		// quarter-turns, so they swap width and height and move the center to the other axis.
		switch (exifOrientation)
		{
			case 3:
				transformedCenterX = 1 - centerX;
				transformedCenterY = 1 - centerY;
				break;
			case 8:
				transformedCenterX = 1 - centerY;
				transformedCenterY = centerX;
				transformedWidth = height;
				transformedHeight = width;
				break;
			case 6:
				transformedCenterX = centerY;
				transformedCenterY = 1 - centerX;
				transformedWidth = height;
				transformedHeight = width;
				break;
			default:
				return Rectangle.Empty;
		}

		transformedCenterX = Clamp01(transformedCenterX);
		transformedCenterY = Clamp01(transformedCenterY);
		transformedWidth = Clamp01(transformedWidth);
		transformedHeight = Clamp01(transformedHeight);

		// Raw API faces use center x/y + width/height in source pixels.
		var pxWidth = (int)(transformedWidth * imageSize.Width);
		var pxHeight = (int)(transformedHeight * imageSize.Height);
		var pxCenterX = transformedCenterX * imageSize.Width;
		var pxCenterY = transformedCenterY * imageSize.Height;

		// Example for an image of 400x300 with orientation 3: the rectangle (40,30,80,60) has
		// normalized center (0.2,0.2), which becomes (0.8,0.8), or (320,240) in pixels. Left and
		// top are 280 and 210, so the result is (280,210,80,60).
		var left = (int)(pxCenterX - pxWidth / 2.0);
		var top = (int)(pxCenterY - pxHeight / 2.0);

		return new Rectangle(left, top, pxWidth, pxHeight);
	}

	/// <summary>
	/// Keeps normalized values in 0 to 1, so a transformed rectangle never reaches past the image
	/// edges by more than half its size.
	/// </summary>
	private double Clamp01(double value)
	{
		if (value < 0) return 0;
		if (value > 1) return 1;
		return value;
	}
}
