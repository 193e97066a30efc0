/*
 * Entity service for NamePatternRule, with a factory that takes a folder and an integer rank, plus
 * Save and Remove.
 */
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface INamePatternRuleService : IEntityService<NamePatternRule>
    {
        NamePatternRule Create(LibraryFolder folder, int rank);
        void Save(NamePatternRule rule);
        void Remove(NamePatternRule rule);
    }
}
