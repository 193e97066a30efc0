/*
 * Holds a recent person's id and name, with -1 marking an unsaved person and any id above zero
 * counting as saved. Without an Equals override, instances compare by reference.
 */
namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Description of RecentPerson.
    /// </summary>
    public class RecentPerson
    {
        public RecentPerson()
        {
        }

        public RecentPerson(string name)
        {
            this.Name = name;

            this.Id = -1;
        }

        public RecentPerson(long id, string name)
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
    }
}
