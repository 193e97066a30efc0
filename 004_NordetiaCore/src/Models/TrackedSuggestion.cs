/*
 * Core-side suggestion linking a face, a person and an image, keyed and ordered by Id.
 * FromSuggestion and ToSuggestion copy all five stored fields.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedSuggestion : IKeyedEntity<long>, System.IComparable, System.IComparable<long>
    {
        public long Key
        {
            get
            {
                return Id;
            }
        }

        public long Id { get; set; }
        public long NordetiaImageId { get; set; }
        public long PersonId { get; set; }
        public long FaceId { get; set; }
        public System.DateTime CreateDate { get; set; }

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
        /// Orders the same way as TrackedPerson, by the sign of Id minus id: Id 10 against 4 gives
        /// 6. The remainder keeps the value within int range before the cast.
        /// </summary>
        public int CompareTo(long id)
        {
            return (int)((Id - id) % int.MaxValue);
        }

        /// <summary>
        /// Returns 1 for null or a non-TrackedSuggestion, placing this instance after it.
        /// </summary>
        public int CompareTo(object obj)
        {
            var sugg = obj as TrackedSuggestion;
            if (sugg == null)
            {
                return 1;
            }
            return CompareTo(sugg.Id);
        }

        public Suggestion ToSuggestion()
        {
            var sugg = new Suggestion
            {
              Id = Id,
              CreateDate = CreateDate,
              FaceId = FaceId,
              PersonId = PersonId,
              NordetiaImageId = NordetiaImageId
            };

            return sugg;
        }
    }
}
