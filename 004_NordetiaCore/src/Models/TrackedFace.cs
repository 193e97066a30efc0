/*
 * Holds a face record for the core layer and converts it to and from the repository Face. FromFace
 * and ToFace copy the same set of fields, so FromFace leaves ImageMetadata, SuggestionId,
 * IdentificationStatus and NumFacesInCluster at their defaults, and ToFace does not carry them
 * into the Face.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedFace : IKeyedEntity<long>
    {
        /// <summary>
        /// Exposes Id as the IKeyedEntity key.
        /// </summary>
        public long Key
        {
            get
            {
                return Id;
            }
        }

        public ImageMetadata ImageMetadata { get; set; }
        public long Id { get; set; }
        public long? ThumbnailId { get; set; }
        public long? NordetiaImageId { get; set; }
        public long?  PersonId { get; set; }
        public bool Deleted { get; set; }
        public bool SuggestionCandidate { get; set; }

        public string ExternalId { get; set; }
        public int X { get; set; } // center of ROI
        public int Y { get; set; } // center of ROI
        public int Width { get; set; } // bounding box, not eye-to-eye measurement
        public int Height { get; set; } // bounding box, not eye-to-eye measurement
        public float Rotation { get; set; }
        public FaceSource Source { get; set; }
        public DateTime CreatedOn { get; set; }
        public float? Quality { get; set; }
        public long? SuggestionId { get; set; }
        public PersonIdentificationStatus IdentificationStatus { get; set; }
        public int NumFacesInCluster { get; set; }

        /// <summary>
        /// Set when the user chooses to save the face for later; carried to and from the repository Face.
        /// </summary>
        public bool SavedForLater { get; set; }

        /// <summary>
        /// Requires a non-empty ExternalId and a Quality at or above the threshold. A null Quality
        /// makes the lifted comparison false, so a face without a quality score is never suitable.
        /// Example: Quality 0.7 with minSubmitQuality 0.5 passes, while 0.4 does not.
        /// </summary>
        public bool IsSuitableForRecognition(float minSubmitQuality)
        {
            return !string.IsNullOrEmpty(ExternalId) && Quality >= minSubmitQuality;
        }

        /// <summary>
        /// Builds a new TrackedFace from the repository entity; face is read without a null check,
        /// so a null argument throws.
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
                SavedForLater = face.SavedForLater
            };
        }

        /// <summary>
        /// Creates a new Face on each call, so later changes to that Face do not flow back into
        /// this instance.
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
