/*
 * Keeps a RecentPerson list in which people are added or removed by name or by id, and transient
 * entries can be cleared.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Entities
{
    public interface IRecentlyUsedPeopleService
    {
        Task Initialize();
        List<RecentPerson> RecentlyUsedPeople { get; }
        void AddPerson(string name);
        void AddPerson(long id, string name);
        void RemovePerson(string name);
        void RemovePerson(long id);
        void ClearTransientPeople();
    }
}
