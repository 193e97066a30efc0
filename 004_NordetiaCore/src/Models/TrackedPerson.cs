/*
 * Core-side person record keyed by Id that converts to and from the repository Person and orders
 * itself by Id. SuggestionsCount and FacesCount are not copied in either direction, so they stay
 * zero after FromPerson unless a caller sets them.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedPerson : IKeyedEntity<long>, IComparable, IComparable<long>
    {
        public long Key
        {
            get
            {
                return Id;
            }
        }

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
        /// The sign follows Id minus id: Id 5 against 3 gives 2, against 5 gives 0, and against 7
        /// gives -2. The remainder keeps the value small enough for the int cast.
        /// </summary>
        public int CompareTo(long id)
        {
            return (int)((Id - id) % int.MaxValue);
        }

        /// <summary>
        /// Null, or any object that is not a TrackedPerson, counts as smaller than this instance.
        /// </summary>
        public int CompareTo(object obj)
        {
            var person = obj as TrackedPerson;
            if (person == null)
            {
                return 1;
            }

            return CompareTo(person.Id);
        }

        public Person ToPerson()
        {
            return new Person
            {
                Id = Id,
                Name = Name,
                ExternalClusterId = ExternalClusterId,
                CreateDate = CreateDate,
                IdentificationStatus = IdentificationStatus,
                ThumbnailId = ThumbnailId,
            };
        }
    }
}
