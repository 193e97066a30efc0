/*
 * Stores per-folder file type rules on top of the generic entity service; each rule says whether a
 * file type is included and how it propagates. Save updates an existing rule only when a compared
 * field differs, or attaches a new rule to its folder. Remove deletes by id, and Create builds a
 * rule in memory without saving.
 */
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class FileTypeRuleService : GenericEntityService<FileTypeRule, NordetiaDataContext>, IFileTypeRuleService
    {
        private IDbContextScopeFactory dbContextScopeFactory;

        public FileTypeRuleService(
            IDbContextScopeFactory dbContextScopeFactory, 
            IAmbientDbContextLocator ambientDbContextLocator
        ) : base(dbContextScopeFactory, ambientDbContextLocator, "LibraryService")
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
        }

        /// <summary>
        /// Compares only FileType, IsIncluded and Propagation. FolderId is not compared, so a
        /// changed folder alone is not saved.
        /// </summary>
        private bool AreEqual(FileTypeRule a, FileTypeRule b)
        {
            return
                a.FileType == b.FileType
                && a.IsIncluded == b.IsIncluded
                && a.Propagation == b.Propagation;
        }

        public void Save(FileTypeRule rule)
        {
            if (rule != null)
            {
                using var scope = dbContextScopeFactory.Create();

                // Find and Update use the ambient context supplied by the scope created above. An
                // unchanged rule causes no save.
                var ent = this.Find(rule.Id);
                if (ent != null)
                {
                    if (AreEqual(ent, rule) == false)
                    {
                        ent.FileType = rule.FileType;
                        ent.IsIncluded = rule.IsIncluded;
                        ent.Propagation = rule.Propagation;

                        Update(ent);
                        scope.SaveChanges();
                    }
                }
                else
                {
                    // An id that is not found means a new rule. It is added through its folder's
                    // rule collection and saved, so the folder must exist.
                    var db = scope.DbContexts.Get<NordetiaDataContext>();
                    var folder = db.Find<LibraryFolder>(rule.FolderId);
                    folder.FileTypeRules.Add(rule);
                    db.SaveChanges();
                }
            }
        }

        public void Remove(FileTypeRule rule)
        {
            if (rule != null)
            {
                // Rules with an Id of 0 or below were never saved and are ignored.
                if (rule.Id > 0)
                {
                    using var scope = dbContextScopeFactory.Create();
                    var ctx = scope.DbContexts.Get<NordetiaDataContext>();
                    var ent = ctx.Find<FileTypeRule>(rule.Id);
                    ctx.Remove(ent);
                    scope.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Nothing is saved here. The rule is only attached to the in-memory folder, and
        /// Propagation keeps its default value.
        /// </summary>
        public FileTypeRule Create(
            LibraryFolder folder,
            ImageFileType fileType,
            bool isIncluded)
        {
            FileTypeRule fileRule = new FileTypeRule()
            {
                FolderId = folder.Id,
                FileType = fileType,
                IsIncluded = isIncluded
            };

            folder.FileTypeRules.Add(fileRule);
            return fileRule;
        }
    }
}
