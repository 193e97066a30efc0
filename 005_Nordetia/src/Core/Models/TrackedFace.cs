/*
 * Holds a face's position, size, rotation, links and flags as a mutable object keyed by its Id,
 * and converts it to and from the repository Face model. FromFace and ToFace copy the same sixteen
 * properties. SuggestionId, IdentificationStatus and NumFacesInCluster pass in neither direction,
 * so after FromFace they keep their defaults until a caller sets them. IsSuitableForRecognition
 * checks a face against a caller-given quality threshold.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedFace : IKeyedEntity<long>
    {
        /// <summary>
        /// Key mirrors Id, so changing Id also changes the key the entity is tracked under.
        /// </summary>
        public long Key => Id;

        public long Id { get; set; }

        public long? ThumbnailId { get; set; }

        public long? NordetiaImageId { get; set; }

        public long? PersonId { get; set; }

        public bool Deleted { get; set; }

        public bool SuggestionCandidate { get; set; }

        public string ExternalId { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public float Rotation { get; set; }

        public FaceSource Source { get; set; }

        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Null means no quality is known, and such a face never passes IsSuitableForRecognition.
        /// </summary>
        public float? Quality { get; set; }

        public long? SuggestionId { get; set; }

        public PersonIdentificationStatus IdentificationStatus { get; set; }

        public int NumFacesInCluster { get; set; }

        public bool SavedForLater { get; set; }

        /// <summary>
        /// Needs a non-empty ExternalId and a non-null Quality at least minSubmitQuality; the
        /// lifted comparison yields false when Quality is null. For example, Quality 0.5 with
        /// threshold 0.6 gives false, and 0.7 gives true.
        /// </summary>
        public bool IsSuitableForRecognition(float minSubmitQuality)
        {
            return !string.IsNullOrEmpty(ExternalId) && Quality >= minSubmitQuality;
        }

        /// <summary>
        /// Copies field by field from the given Face; a null face throws NullReferenceException.
        /// </summary>
        public static TrackedFace FromFace(Face face)
        {
            return new TrackedFace
            {
                Id = face.Id,
                ThumbnailId = face.ThumbnailId,
                NordetiaImageId = face.NordetiaImageId,
                PersonId = face.PersonId,
                X = face.X,
                Y = face.Y,
                Width = face.Width,
                Height = face.Height,
                Rotation = face.Rotation,
                ExternalId = face.ExternalId,
                Source = face.Source,
                CreatedOn = face.CreatedOn,
                Quality = face.Quality,
                Deleted = face.Deleted,
                SuggestionCandidate = face.SuggestionCandidate,
                SavedForLater = face.SavedForLater,
            };
        }


        /// <summary>
        /// Builds a new Face from the sixteen copied properties, so changes to the three properties
        /// FromFace skips are not carried over.
        /// </summary>
        public Face ToFace()
        {
            return new Face
            {
                Id = Id,
                CreatedOn = CreatedOn,
                ExternalId = ExternalId,
                Height = Height,
                PersonId = PersonId,
                Rotation = Rotation,
                Source = Source,
                ThumbnailId = ThumbnailId,
                NordetiaImageId = NordetiaImageId,
                Width = Width,
                X = X,
                Y = Y,
                Quality = Quality,
                Deleted = Deleted,
                SuggestionCandidate = SuggestionCandidate,
                SavedForLater = SavedForLater
            };
        }
    }
}
