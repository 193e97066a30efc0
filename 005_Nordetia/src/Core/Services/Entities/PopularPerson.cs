/*
 * Holds a person's Id and name, with -1 marking a name not yet stored and any Id above zero
 * marking a stored person.
 */
namespace Nordetia.Core.Services.Entities
{
    public class PopularPerson
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public PopularPerson()
        {
            
        }

        public PopularPerson(string name)
        {
            Name = name;
            Id = -1;
        }
        
        public PopularPerson(long id, string name)
        {
            Name = name;
            Id = id;
        }

        public bool IsPersistedPerson()
        {
            return Id > 0;
        }

        public bool Equals(PopularPerson other)
        {
            if (other == null) return false;
            // Two instances are equal only when both Name and Id match, and the hash uses the same
            // pair so the two agree.
            return (Name == other.Name && this.Id.Equals(other.Id));
        }
        
        public override bool Equals(object obj) => this.Equals(obj as PopularPerson);
        
        public override int GetHashCode() => (Name, Id).GetHashCode();
    }
}
