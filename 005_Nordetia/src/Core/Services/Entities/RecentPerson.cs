/*
 * Holds a person's Id and name; -1 from the name-only constructor, or the default 0, counts as not
 * stored, and equality is by reference since Equals is not overridden.
 */
namespace Nordetia.Core.Services.Entities
{
    public class RecentPerson
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public RecentPerson()
        {
            
        }

        public RecentPerson(string name)
        {
            Name = name;
            Id = -1;
        }
        
        public RecentPerson(long id, string name)
        {
            Name = name;
            Id = id;
        }

        public bool IsPersistedPerson()
        {
            return Id > 0;
        }
    }
}
