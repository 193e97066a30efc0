/*
 * Wraps a person's identity, name, cluster id, status, creation date and thumbnail as a mutable
 * object keyed by Id, and converts it to and from the repository Person model. SuggestionsCount
 * and FacesCount are copied in neither direction and start at zero after FromPerson. Ordering
 * compares Ids.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedPerson : IKeyedEntity<long>, IComparable, IComparable<long>
    {
        public long Key => Id;

        public long Id { get; set; }

        public string Name { get; set; }

        public string ExternalClusterId { get; set; }

        public PersonIdentificationStatus IdentificationStatus { get; set; }

        public DateTime CreateDate { get; set; }

        public long? ThumbnailId { get; set; }

        public int SuggestionsCount { get; set; }

        public int FacesCount { get; set; }

        public static TrackedPerson FromPerson(Person person)
        {
            return new TrackedPerson
            {
                Id = person.Id,
                Name = person.Name,
                ExternalClusterId = person.ExternalClusterId,
                CreateDate = person.CreateDate,
                IdentificationStatus = person.IdentificationStatus,
                ThumbnailId = person.ThumbnailId
            };
        }

        /// <summary>
        /// Returns the sign of Id minus id, reduced by int.MaxValue before the cast. For example,
        /// Id 5 and id 3 give 2, and Id 3 and id 5 give -2, since C# remainder keeps the dividend's
        /// sign.
        /// </summary>
        public int CompareTo(long id)
        {
            return (int) ((Id - id)%int.MaxValue);
        }

        /// <summary>
        /// Null or non-TrackedPerson arguments return 1, which puts this instance after them.
        /// </summary>
        public int CompareTo(object obj)
        {
            var detailedItem = obj as TrackedPerson;
            return (detailedItem == null) ? 1 : CompareTo(detailedItem.Id);
        }


        /// <summary>
        /// Builds a Person from six fields, leaving out both counts.
        /// </summary>
        public Person ToPerson()
        {
            return new Person
            {
                Id = Id,
                Name = Name,
                ExternalClusterId = ExternalClusterId,
                CreateDate = CreateDate,
                IdentificationStatus = IdentificationStatus,
                ThumbnailId = ThumbnailId
            };
        }
    }
}
