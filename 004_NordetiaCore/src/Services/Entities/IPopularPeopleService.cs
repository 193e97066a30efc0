/*
 * Exposes a PopularPerson list that is initialized asynchronously and rebuilt on demand by
 * UpdatePopularPeopleList.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Entities
{
    public interface IPopularPeopleService
    {
        Task Initialize();
        List<PopularPerson> PopularPeople { get; }
        void UpdatePopularPeopleList();
    }
}
