/*
 * Entity service for FileTypeRule, with a factory that ties a rule to a folder, a file type and an
 * inclusion flag.
 */
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IFileTypeRuleService : IEntityService<FileTypeRule>
    {
        FileTypeRule Create(LibraryFolder folder, ImageFileType fileType, bool isIncluded);
        void Save(FileTypeRule rule);
        void Remove(FileTypeRule rule);
    }
}
