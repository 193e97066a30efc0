using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Identifies Face rows that duplicate the same detected person within a single image
    /// and pre-computes which rows should be removed, keeping one row per real-world face.
    ///
    /// A duplicate is defined as any non-deleted Face that either shares an identical
    /// ExternalId within the same NordetiaImage, or is linked to the same Person as another face
    /// in the same image and whose bounding box overlaps that face significantly enough to be
    /// considered the same face (containment &gt;= <see cref="OverlapThreshold"/>).
    ///
    /// When multiple duplicates exist, the row that retains user metadata (grouping-page
    /// suggestion state, linked Person, user source, then the oldest revision by CreatedOn)
    /// is selected as the one that survives. Every other duplicate is returned by
    /// <see cref="SelectFacesToRemove"/> so the caller can remove it.
    /// </summary>
    public static class DuplicateFaceCleanup
    {
        /// <summary>
        /// A pre-existing face is considered the same physical face as a newly detected one
        /// when the smaller of the two regions is at least this fraction covered by the
        /// other (ie. the new box is contained in or closely overlaps the old one).
        /// </summary>
        public const double OverlapThreshold = 0.5;

        /// <summary>
        /// Returns the pre-existing active Face that duplicates the incoming detection,
        /// or null. Matches on ExternalId first, then on bounding-box overlap.
        /// </summary>
        public static Face FindSameDetection(IEnumerable<Face> faces, string externalId, Rectangle incoming)
        {
            if (faces == null)
                return null;

            if (!string.IsNullOrEmpty(externalId))
            {
                // An ExternalId hit wins over any overlap hit, even if another face covers the
                // incoming box better.
                var byExternalId = faces.FirstOrDefault(f => f != null && !f.Deleted && f.ExternalId == externalId);
                if (byExternalId != null)
                    return byExternalId;
            }

            // An empty or inverted incoming box can never overlap, so only the ExternalId path can
            // match it.
            if (incoming.Width <= 0 || incoming.Height <= 0)
                return null;

            foreach (var face in faces)
            {
                if (face == null || face.Deleted)
                    continue;

                // Containment ratio against the smaller box, so a small box inside a big one
                // counts as a match: 40x40 fully inside 100x100 scores 1600/1600 = 1.0, even
                // though the areas differ sixfold.
                if (OverlapRatio(face.GetRegionRectangle(), incoming) >= OverlapThreshold)
                    return face;
            }

            return null;
        }

        /// <summary>
        /// Returns the subset of <paramref name="faces"/> that should be physically removed.
        /// Null and deleted faces, as well as faces without an image, are ignored.
        /// </summary>
        public static List<Face> SelectFacesToRemove(IEnumerable<Face> faces)
        {
            var remove = new HashSet<Face>();
            if (faces == null)
                return new List<Face>();

            // Faces without an image are dropped here, so they are never grouped and never
            // returned for removal.
            var active = faces.Where(f => f != null && !f.Deleted && f.NordetiaImageId.HasValue).ToList();

            foreach (var byImage in active.GroupBy(f => f.NordetiaImageId))
            {
                // Exact ExternalId duplicates within the image.
                foreach (var byExternal in byImage
                    .Where(f => !string.IsNullOrEmpty(f.ExternalId) && !remove.Contains(f))
                    .GroupBy(f => f.ExternalId))
                {
                    var candidates = byExternal.ToList();
                    if (candidates.Count < 2)
                        continue;

                    // Highest KeepScore survives; ties go to the oldest CreatedOn, then lowest Id,
                    // so the keeper is the same on every run.
                    var keeper = candidates
                        .OrderByDescending(KeepScore)
                        .ThenBy(f => f.CreatedOn)
                        .ThenBy(f => f.Id)
                        .First();

                    foreach (var extra in candidates)
                    {
                        if (!ReferenceEquals(extra, keeper))
                            remove.Add(extra);
                    }
                }

                // Bounding-box overlaps among faces linked to the same person.
                var withPerson = byImage
                    .Where(f => !remove.Contains(f) && f.PersonId.HasValue)
                    .ToList();

                foreach (var byPerson in withPerson.GroupBy(f => f.PersonId))
                {
                    // Same ordering as the keeper choice, so better-scored faces claim their
                    // region first and later overlapping ones are removed.
                    var ordered = byPerson
                        .OrderByDescending(KeepScore)
                        .ThenBy(f => f.CreatedOn)
                        .ThenBy(f => f.Id)
                        .ToList();

                    var kept = new List<Face>();
                    foreach (var face in ordered)
                    {
                        // Each face is compared only with faces already kept, not with removed
                        // ones, so a chain of boxes that overlap only neighbours does not cascade
                        // into removals.
                        if (kept.Any(k => OverlapRatio(k.GetRegionRectangle(), face.GetRegionRectangle()) >= OverlapThreshold))
                            remove.Add(face);
                        else
                            kept.Add(face);
                    }
                }
            }

            return remove.ToList();
        }

        private static int KeepScore(Face face)
        {
            var score = 0;
            // Weights are powers of two, so a higher flag outweighs all lower flags together:
            // suggestion state alone (4) beats Person plus user source (2 + 1 = 3).
            if (face.SuggestionCandidate) score += 4;   // grouping-page state
            if (face.PersonId.HasValue) score += 2;     // user assigned to a Person
            if (face.Source == FaceSource.Manual) score++;
            return score;
        }

        /// <summary>
        /// Fraction of the smaller rectangle's area that is covered by the intersection.
        /// Returns 0 when either rectangle is empty or they do not intersect.
        /// </summary>
        public static double OverlapRatio(Rectangle a, Rectangle b)
        {
            if (a.Width <= 0 || a.Height <= 0 || b.Width <= 0 || b.Height <= 0)
                return 0;

            var intersection = Rectangle.Intersect(a, b);
            if (intersection.Width <= 0 || intersection.Height <= 0)
                return 0;

            // Areas are computed in double so that width times height cannot overflow int for
            // large rectangles.
            var intersectionArea = (double)intersection.Width * intersection.Height;
            var minArea = Math.Min((double)a.Width * a.Height, (double)b.Width * b.Height);
            if (minArea <= 0)
                return 0;

            return intersectionArea / minArea;
        }
    }
}
