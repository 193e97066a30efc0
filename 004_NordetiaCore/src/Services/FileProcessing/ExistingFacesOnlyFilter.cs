/*
 * Decides which face-detection API results to keep when only already-known faces may stay. Filter
 * builds candidate rectangles from non-deleted database faces and from metadata regions that no
 * deleted database face covers. It then pairs each API face with at most one candidate by overlap
 * and drops any API face left unpaired. The other public methods are standalone predicates, and
 * every overlap test uses the same 0.5 threshold measured against the smaller rectangle.
 */
using NLog;
using System.Drawing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.FileProcessing;

/// <summary>
/// Applies <see cref="FaceScanMode.ExistingFacesOnly"/> rules to filter API face results.
/// </summary>
public static class ExistingFacesOnlyFilter
{
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  /// <summary>
  /// This is the minimum share of the smaller rectangle that the intersection must cover; a
  /// rectangle lying wholly inside the other always counts, whatever this value is.
  /// </summary>
  private const double IntersectThreshold = 0.5;

  /// <summary>
  /// Matching stored metadata face with ru:Deleted=true proves the user deleted this face—never auto-recreate.
  /// </summary>
  public static bool LeaveDeletedFace(FaceScanMode mode, bool deleted)
  {
    // In any mode other than ExistingFacesOnly the deleted flag is ignored and false is returned.
    return mode == FaceScanMode.ExistingFacesOnly && deleted;
  }

  /// <summary>
  /// True when a DB face is not deleted, saved for later or imported from a sidecar,
  /// has no suggestion and is not linked to an identified, named person.
  /// </summary>
  public static bool IsUnnamedWithoutSuggestion(Face? face, bool hasSuggestion)
  {
    // Checks run in order (unusable face, pending suggestion, then naming), so any single
    // disqualifier gives false.
    if (face is null || face.Deleted || face.SavedForLater ||
        face.Source == FaceSource.ImportedFace)
    {
      return false;
    }

    if (hasSuggestion)
    {
      return false;
    }

    // Both conditions must hold, so an identified person whose name is blank still counts as
    // unnamed, and so does an unidentified person with a name.
    if (face.Person is { IdentificationStatus: PersonIdentificationStatus.Identified } &&
        !string.IsNullOrWhiteSpace(face.Person.Name))
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// True when API geometry overlaps a DB or metadata face with ru:Deleted=true.
  /// </summary>
  public static bool OverlapsDeletedFace(
    MetadataFaceReconciliationItem item,
    IEnumerable<Face>? dbFaces)
  {
    if (item is null || dbFaces is null)
    {
      return false;
    }

    // Up to two rectangles are tested: the API box, if present, and the metadata region, if
    // present; with neither, nothing can match and the result is false.
    var candidates = new List<Rectangle>();
    if (item.ApiFace?.Box is not null)
    {
      candidates.Add(item.ApiFace.ToRectangle());
    }

    if (item.MetadataFace is not null)
    {
      candidates.Add(item.MetadataFace.ToRectangle());
    }

    foreach (var deleted in dbFaces)
    {
      if (deleted is null || !deleted.Deleted)
      {
        continue;
      }

      var deletedRect = deleted.GetRegionRectangle();
      if (candidates.Any(rect => RectanglesIntersect(deletedRect, rect, IntersectThreshold)))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>Filter API face results for DatabaseOnly scan mode.</summary>
  public static FaceDetectionResult[] Filter(
    FaceDetectionResult[]? apiFaces,
    Face[]? dbFaces,
    MetadataFaceRegion[]? metadataFaces)
  {
    // Null or empty input is returned unchanged, so a null array comes back as null.
    if (apiFaces is null || apiFaces.Length == 0)
    {
      return apiFaces!;
    }

    var candidateRects = new List<Rectangle>();

    if (dbFaces is not null)
    {
      foreach (var dbFace in dbFaces)
      {
        if (dbFace is null || dbFace.Deleted)
        {
          continue;
        }

        candidateRects.Add(dbFace.GetRegionRectangle());
      }
    }

    if (metadataFaces is not null)
    {
      foreach (var metadataFace in metadataFaces)
      {
        var rect = metadataFace.ToRectangle();
        // A metadata region that overlaps any deleted database face is left out, so an API face on
        // a deleted face cannot be kept through its metadata copy.
        if (dbFaces is not null && dbFaces.Any(f => f is not null && f.Deleted && RectanglesIntersect(f.GetRegionRectangle(), rect, IntersectThreshold)))
        {
          continue;
        }

        candidateRects.Add(rect);
      }
    }

    // With nothing to match against, every API face is dropped and an empty array, not null, is
    // returned.
    if (candidateRects.Count == 0)
    {
      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("FilterApiFacesForExistingOnly: no candidates, filtering out all {0} API faces", apiFaces.Length);
      }

      return [];
    }

    // Build candidate pairs sorted by intersection ratio (greedy assignment)
    var pairs = new List<(int apiIndex, int candidateIndex, double ratio)>();
    for (var i = 0; i < apiFaces.Length; i++)
    {
      var apiRect = apiFaces[i].ToRectangle();
      var apiArea = (double)apiRect.Width * apiRect.Height;
      if (apiArea == 0)
      {
        continue;
      }

      for (var j = 0; j < candidateRects.Count; j++)
      {
        var candidateRect = candidateRects[j];
        if (candidateRect.IsEmpty)
        {
          continue;
        }

        var candidateArea = (double)candidateRect.Width * candidateRect.Height;
        if (candidateArea == 0)
        {
          continue;
        }

        var intersection = apiRect;
        intersection.Intersect(candidateRect);
        // Rectangle.Intersect leaves an empty rectangle when the two don't overlap, so a zero
        // width or height means they are disjoint.
        if (intersection.Width == 0 || intersection.Height == 0)
        {
          continue;
        }

        var intersectionArea = (double)intersection.Width * intersection.Height;
        // Coincide exactly or one rect is fully contained in the other
        if (intersectionArea == apiArea || intersectionArea == candidateArea)
        {
          // Containment gets the top ratio, so it is assigned before any partial overlap.
          pairs.Add((i, j, 1.0));
          continue;
        }

        // Intersection covers more than 50% of the smaller rect
        var smallerArea = Math.Min(apiArea, candidateArea);
        // For example, a 100x100 API box at (0,0) and a 100x100 candidate at (50,0) intersect in
        // 50x100 = 5000; divided by the smaller area of 10000 this gives 0.5, so the pair is kept,
        // while at (51,0) the ratio is 0.49 and no pair is made.
        var ratio = intersectionArea / smallerArea;
        if (ratio >= IntersectThreshold)
        {
          pairs.Add((i, j, ratio));
        }
      }
    }

    var apiAssigned = new HashSet<int>();
    var candidateAssigned = new HashSet<int>();

    // Greedy one-to-one matching: higher ratios claim first and each index is used once;
    // OrderByDescending is stable, so ties go by API index, then candidate index, and two API
    // faces covering one candidate keep only the better one.
    foreach (var pair in pairs.OrderByDescending(p => p.ratio))
    {
      if (apiAssigned.Contains(pair.apiIndex) || candidateAssigned.Contains(pair.candidateIndex))
      {
        continue;
      }

      apiAssigned.Add(pair.apiIndex);
      candidateAssigned.Add(pair.candidateIndex);
    }

    var result = new List<FaceDetectionResult>();
    // Kept faces stay in their original API order.
    for (var i = 0; i < apiFaces.Length; i++)
    {
      if (apiAssigned.Contains(i))
      {
        result.Add(apiFaces[i]);
        continue;
      }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("Filtered out API face " + apiFaces[i].FaceId
          + " - no 1-to-1 match with existing DB or metadata faces");
      }
    }

    Logger.Debug(
      "FilterApiFacesForExistingOnly: {0} API faces in, {1} candidates, {2} matched",
      apiFaces.Length, candidateRects.Count, result.Count);

    return [.. result];
  }

  /// <summary>
  /// Uses the same measure as the pairing loop in Filter, reduced to yes or no: empty or zero-area
  /// rectangles never match, containment always does, and otherwise the intersection divided by the
  /// smaller area is compared with the threshold.
  /// </summary>
  private static bool RectanglesIntersect(Rectangle rect1, Rectangle rect2, double threshold)
  {
    if (rect1.IsEmpty || rect2.IsEmpty)
    {
      return false;
    }

    double a1 = rect1.Width * rect1.Height;
    double a2 = rect2.Width * rect2.Height;
    if (a1 == 0 || a2 == 0)
    {
      return false;
    }

    var intersect = rect1;
    intersect.Intersect(rect2);
    if (intersect.Width == 0 || intersect.Height == 0)
    {
      return false;
    }

    double ai = intersect.Width * intersect.Height;
    if (ai == a1 || ai == a2)
    {
      return true;
    }

    var ratio = (a1 > a2) ? ai / a2 : ai / a1;
    return ratio >= threshold;
  }
}
