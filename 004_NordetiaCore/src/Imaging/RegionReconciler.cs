using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Imaging;

/// <summary>
/// Service for reconciling existing image regions with detected faces using IoU and containment algorithms
/// </summary>
public class RegionReconciler
{
    private readonly double _iouThreshold;
    private readonly double _containmentThreshold;

    /// <summary>
    /// Initializes a new instance of RegionReconciler with specified thresholds
    /// </summary>
    /// <param name="iouThreshold">Default IoU threshold for matching (default: 0.55)</param>
    /// <param name="containmentThreshold">Default containment threshold for matching (default: 0.8 = 80%)</param>
    public RegionReconciler(double iouThreshold = 0.55, double containmentThreshold = 0.8)
    {
        // Neither threshold is validated. IoU and containment never exceed 1, so a threshold above
        // 1 disables that test.
        _iouThreshold = iouThreshold;
        _containmentThreshold = containmentThreshold;
    }

    /// <summary>
    /// Reconcile existing regions with detected faces using IoU and containment algorithms
    /// </summary>
    /// <param name="existingRegions">Regions already in the database</param>
    /// <param name="detectedRegions">Newly detected face regions</param>
    /// <returns>Result containing matches and new regions</returns>
    public ReconciliationResult ReconcileRegions(List<MwgRegion> existingRegions, List<MwgRegion> detectedRegions)
    {
        // Here NewRegions is the caller's own list instance. If both inputs are null or empty,
        // this branch returns all-empty lists.
        if (existingRegions == null || !existingRegions.Any())
        {
            return new ReconciliationResult
            {
                Matches = new List<RegionMatch>(),
                NewRegions = detectedRegions ?? new List<MwgRegion>(),
                UnmatchedExisting = new List<MwgRegion>(),
                Conflicts = new List<RegionConflict>()
            };
        }

        // Here UnmatchedExisting is the caller's own list instance.
        if (detectedRegions == null || !detectedRegions.Any())
        {
            return new ReconciliationResult
            {
                Matches = new List<RegionMatch>(),
                NewRegions = new List<MwgRegion>(),
                UnmatchedExisting = existingRegions,
                Conflicts = new List<RegionConflict>()
            };
        }

        // Perform matching
        var matches = new List<RegionMatch>();
        var newRegions = new List<MwgRegion>();
        var conflicts = new List<RegionConflict>();
        var matchedExistingIndices = new HashSet<int>();
        var matchedDetectedIndices = new HashSet<int>();

        // For each detected region, find the best matching existing region
        for (int detectedIndex = 0; detectedIndex < detectedRegions.Count; detectedIndex++)
        {
            // Matching is greedy and one-to-one. Detected regions are handled in list order, and
            // each claims its best still-free existing region. An earlier detection can therefore
            // take a region that would fit a later one better, so input order can change the
            // result.
            var detectedRegion = detectedRegions[detectedIndex];
            RegionMatch bestMatch = null;
            double bestIoU = 0;
            int bestExistingIndex = -1;

            // Find existing region with highest IoU for this detected region
            for (int existingIndex = 0; existingIndex < existingRegions.Count; existingIndex++)
            {
                if (matchedExistingIndices.Contains(existingIndex))
                    continue;

                var existingRegion = existingRegions[existingIndex];
                // IoU is symmetric, so the argument order does not matter here.
                double iou = CalculateIoU(existingRegion.Area, detectedRegion.Area);
                // Detected comes first, so the first value is the share of the detected area lying
                // inside the existing one.
                var (detectedInExisting, existingInDetected) = CalculateContainmentRatio(detectedRegion.Area, existingRegion.Area);

                // Candidates are ranked by IoU alone, and the strict comparison keeps the lower
                // index on ties. Containment is tested only for the top-IoU candidate, never for
                // another one with better containment. A region with no overlap at all is never
                // chosen.
                if (iou > bestIoU)
                {
                    bestIoU = iou;
                    bestMatch = new RegionMatch
                    {
                        ExistingRegion = existingRegion,
                        DetectedRegion = detectedRegion,
                        IoU = iou,
                        ExistingIndex = existingIndex,
                        DetectedIndex = detectedIndex,
                        ContainmentDetectedInExisting = detectedInExisting,
                        ContainmentExistingInDetected = existingInDetected,
                        Action = RegionMatchAction.KeepExisting // Default action
                    };
                    bestExistingIndex = existingIndex;
                }
            }

            // Check if this match meets threshold criteria
            bool isMatch = false;
            string matchReason = "";

            if (bestMatch != null)
            {
                // Check IoU threshold
                if (bestIoU >= _iouThreshold)
                {
                    isMatch = true;
                    matchReason = $"IoU {bestIoU:F3} >= {_iouThreshold}";
                }
                // Check containment thresholds
                else if (bestMatch.ContainmentDetectedInExisting >= _containmentThreshold)
                {
                    isMatch = true;
                    matchReason = $"Detected {bestMatch.ContainmentDetectedInExisting * 100:F1}% contained in existing (>= {_containmentThreshold * 100:F1}%)";
                }
                else if (bestMatch.ContainmentExistingInDetected >= _containmentThreshold)
                {
                    isMatch = true;
                    matchReason = $"Existing {bestMatch.ContainmentExistingInDetected * 100:F1}% contained in detected (>= {_containmentThreshold * 100:F1}%)";
                }
            }

            // If the best candidate fails all tests, its existing index stays free for later
            // detected regions.
            if (isMatch)
            {
                bestMatch.MatchReason = matchReason;
                matches.Add(bestMatch);
                matchedExistingIndices.Add(bestExistingIndex);
                matchedDetectedIndices.Add(detectedIndex);
            }
        }

        // Collect unmatched detected regions (new regions)
        for (int i = 0; i < detectedRegions.Count; i++)
        {
            // Output keeps the input order of the detected regions.
            if (!matchedDetectedIndices.Contains(i))
            {
                newRegions.Add(detectedRegions[i]);
            }
        }

        // Collect unmatched existing regions
        var unmatchedExisting = new List<MwgRegion>();
        for (int i = 0; i < existingRegions.Count; i++)
        {
            if (!matchedExistingIndices.Contains(i))
            {
                unmatchedExisting.Add(existingRegions[i]);
            }
        }

        return new ReconciliationResult
        {
            Matches = matches,
            NewRegions = newRegions,
            UnmatchedExisting = unmatchedExisting,
            Conflicts = conflicts
        };
    }

    /// <summary>
    /// Calculate Intersection over Union (IoU) between two regions
    /// </summary>
    private double CalculateIoU(MwgArea region1, MwgArea region2)
    {
        // Convert center coords to corner coords for easier calculation
        var (region1Left, region1Top, region1Right, region1Bottom) = CenterToCorners(region1);
        var (region2Left, region2Top, region2Right, region2Bottom) = CenterToCorners(region2);

        // Calculate intersection
        double intersectionLeft = Math.Max(region1Left, region2Left);
        double intersectionTop = Math.Max(region1Top, region2Top);
        double intersectionRight = Math.Min(region1Right, region2Right);
        double intersectionBottom = Math.Min(region1Bottom, region2Bottom);

        // Boxes that only touch along an edge count as not overlapping.
        if (intersectionRight <= intersectionLeft || intersectionBottom <= intersectionTop)
            return 0; // No intersection

        // For two 0.2x0.2 boxes offset by 0.1 horizontally, intersection = 0.1*0.2 = 0.02, union =
        // 0.04 + 0.04 - 0.02 = 0.06, and IoU = 0.333.
        double intersectionArea = (intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop);

        // Calculate union
        double region1Area = region1.W * region1.H;
        double region2Area = region2.W * region2.H;
        double unionArea = region1Area + region2Area - intersectionArea;

        if (unionArea <= 0)
            return 0;

        return intersectionArea / unionArea;
    }

    /// <summary>
    /// Calculate containment ratio (proportion of region1 contained within region2)
    /// </summary>
    private (double ratio1In2, double ratio2In1) CalculateContainmentRatio(MwgArea region1, MwgArea region2)
    {
        // Convert center coords to corner coords
        var (region1Left, region1Top, region1Right, region1Bottom) = CenterToCorners(region1);
        var (region2Left, region2Top, region2Right, region2Bottom) = CenterToCorners(region2);

        // Calculate intersection
        double intersectionLeft = Math.Max(region1Left, region2Left);
        double intersectionTop = Math.Max(region1Top, region2Top);
        double intersectionRight = Math.Min(region1Right, region2Right);
        double intersectionBottom = Math.Min(region1Bottom, region2Bottom);

        if (intersectionRight <= intersectionLeft || intersectionBottom <= intersectionTop)
            return (0, 0); // No intersection

        double intersectionArea = (intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop);

        // Calculate region areas
        double region1Area = region1.W * region1.H;
        double region2Area = region2.W * region2.H;

        // Calculate containment ratios
        double ratio1In2 = region1Area > 0 ? intersectionArea / region1Area : 0;
        double ratio2In1 = region2Area > 0 ? intersectionArea / region2Area : 0;

        return (ratio1In2, ratio2In1);
    }

    /// <summary>
    /// Convert center coordinates to corner coordinates for IoU calculation
    /// </summary>
    private (double left, double top, double right, double bottom) CenterToCorners(MwgArea region)
    {
        // X and Y are the centre and W and H the full extent. For example, X = 0.5 and W = 0.2
        // span 0.4 to 0.6.
        double left = region.X - region.W / 2;
        double top = region.Y - region.H / 2;
        double right = region.X + region.W / 2;
        double bottom = region.Y + region.H / 2;

        return (left, top, right, bottom);
    }
}

/// <summary>
/// Result of region reconciliation containing matches, new regions, and conflict information
/// </summary>
public class ReconciliationResult
{
    /// <summary>
    /// List of matched existing regions with detected faces
    /// </summary>
    public List<RegionMatch> Matches { get; set; }

    /// <summary>
    /// List of newly detected faces not matching any existing region
    /// </summary>
    public List<MwgRegion> NewRegions { get; set; }

    /// <summary>
    /// List of existing regions not matched by any detected face
    /// </summary>
    public List<MwgRegion> UnmatchedExisting { get; set; }

    /// <summary>
    /// List of conflicting regions that need manual resolution
    /// </summary>
    public List<RegionConflict> Conflicts { get; set; }
}

/// <summary>
/// Represents a match between an existing region and a detected face region
/// </summary>
public class RegionMatch
{
    /// <summary>
    /// The existing region from metadata
    /// </summary>
    public MwgRegion ExistingRegion { get; set; }

    /// <summary>
    /// The detected face region from AI processing
    /// </summary>
    public MwgRegion DetectedRegion { get; set; }

    /// <summary>
    /// Intersection over Union score between the regions
    /// </summary>
    public double IoU { get; set; }

    /// <summary>
    /// Containment ratio of detected region within existing region (0.0 - 1.0)
    /// </summary>
    public double ContainmentDetectedInExisting { get; set; }

    /// <summary>
    /// Containment ratio of existing region within detected region (0.0 - 1.0)
    /// </summary>
    public double ContainmentExistingInDetected { get; set; }

    /// <summary>
    /// Index of the existing region in the original list
    /// </summary>
    public int ExistingIndex { get; set; }

    /// <summary>
    /// Index of the detected region in the original list
    /// </summary>
    public int DetectedIndex { get; set; }

    /// <summary>
    /// Recommended action for this match
    /// </summary>
    public RegionMatchAction Action { get; set; }

    /// <summary>
    /// Reason why this match was considered valid (IoU, containment, etc.)
    /// </summary>
    public string MatchReason { get; set; }
}

/// <summary>
/// Represents conflicting regions that need manual resolution
/// </summary>
public class RegionConflict
{
    /// <summary>
    /// First conflicting region
    /// </summary>
    public MwgRegion Region1 { get; set; }

    /// <summary>
    /// Second conflicting region
    /// </summary>
    public MwgRegion Region2 { get; set; }

    /// <summary>
    /// Description of the conflict
    /// </summary>
    public string ConflictReason { get; set; }
}
