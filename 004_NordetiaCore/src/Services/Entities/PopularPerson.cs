/*
 * Holds a person's id and name. The name-only constructor sets the id to -1 to mark an unsaved
 * person, and equality compares name and id together.
 */
namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Description of PopularPerson.
    /// </summary>
    public class PopularPerson
    {
        public PopularPerson()
        {
        }

        public PopularPerson(string name)
        {
            this.Name = name;

            // IsPersistedPerson checks for an id above zero, so both -1 and the default 0 count as
            // unsaved.
            this.Id = -1;
        }

        public PopularPerson(long id, string name)
        {
            this.Name = name;

            this.Id = id;
        }

        public long Id { get; set; }

        public string? Name { get; set; }

        public bool IsPersistedPerson()
        {
            return this.Id > 0;
        }

        public bool Equals(PopularPerson? other)
        {
            if (other == null) return false;
            // The same name with different ids is unequal, e.g. (5, "Ann") differs from (-1,
            // "Ann").
            return this.Name == other.Name && this.Id == other.Id;
        }

        public override bool Equals(object? obj) => Equals(obj as PopularPerson);

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() => (Name, Id).GetHashCode();
    }
}
