/*
 * Keyword entity service with asynchronous lookup by name and a query for orphaned keywords.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IKeywordService : IEntityService<Keyword>
    {
        Task<Keyword> FindByName(string name);
        Task<List<Keyword>> FindOrphaned();
    }
}
