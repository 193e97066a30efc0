/*
 * Snapshot of a repository Suggestion, keyed by Id, that copies the same five fields in both
 * directions and orders instances by Id.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedSuggestion : IKeyedEntity<long>, IComparable, IComparable<long>
    {
        public long Key => Id;
        public long Id { get; set; }
        public long NordetiaImageId { get; set; }
        public long PersonId { get; set; }
        public long FaceId { get; set; }
        public DateTime CreateDate { get; set; }

        public static TrackedSuggestion FromSuggestion(Suggestion suggestion)
        {
            return new TrackedSuggestion
            {
                Id = suggestion.Id,
                CreateDate = suggestion.CreateDate,
                FaceId = suggestion.FaceId,
                PersonId = suggestion.PersonId,
                NordetiaImageId = suggestion.NordetiaImageId
            };
        }

        /// <summary>
        /// The sign of Id minus id gives the order: for example, Id 10 against 4 gives 6, so this
        /// instance sorts after. Taking the remainder by int.MaxValue keeps the value within int
        /// range before the cast.
        /// </summary>
        public int CompareTo(long id)
        {
            return (int)((Id - id) % int.MaxValue);
        }

        /// <summary>
        /// Null or any object that is not a TrackedSuggestion compares as greater (1). Otherwise
        /// the comparison delegates to the Id overload.
        /// </summary>
        public int CompareTo(object obj)
        {
            var t = obj as TrackedSuggestion;
            return t == null ? 1 : CompareTo(t.Id);
        }

        /// <summary>
        /// Builds a new repository Suggestion from the five stored fields, mirroring
        /// FromSuggestion.
        /// </summary>
        public Suggestion ToSuggestion()
        {
            Suggestion ret = new Suggestion()
            {
                Id = Id,
                CreateDate = CreateDate,
                FaceId = FaceId,
                PersonId = PersonId,
                NordetiaImageId = NordetiaImageId
            };

            return ret;
        }
    }
}
