/*
 * Stores per-folder file type rules inside a database context scope that joins any scope already
 * open. Save writes an existing rule only when it differs from the stored copy, and otherwise adds
 * the rule to its folder. Create only attaches a rule in memory and does not save.
 */
using System.Runtime.CompilerServices;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities;

public class FileTypeRuleService : GenericEntityService<FileTypeRule, NordetiaDataContext>, IFileTypeRuleService {
    private readonly IDbContextScopeFactory _dbContextScopeFactory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AreEqual(FileTypeRule a, FileTypeRule b) =>
        a.FileType == b.FileType
        && a.IsIncluded == b.IsIncluded
        && a.Propagation == b.Propagation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(FileTypeRule rule) {
        if (rule != null) {
            using IDbContextScope ctx = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting);
            FileTypeRule? dbRule = Find(rule.Id);
            if (dbRule != null) {
                // Skips the update and save when file type, inclusion and propagation all match.
                if (!AreEqual(dbRule, rule)) {
                    dbRule.FileType = rule.FileType;
                    dbRule.IsIncluded = rule.IsIncluded;
                    dbRule.Propagation = rule.Propagation;
                    Update(dbRule);
                    ctx.SaveChanges();
                }
            } else {
                // A rule not found by id is treated as new and added through the folder named by
                // its FolderId.
                var context = ctx.DbContexts.Get<NordetiaDataContext>();
                var folder = context.Find<LibraryFolder>(rule.FolderId);
                folder.FileTypeRules.Add(rule);
                context.SaveChanges();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(FileTypeRule rule) {
        // A rule without a positive id has no stored row, so nothing is removed.
        if (rule != null && rule.Id > 0) {
            using IDbContextScope ctx = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting);
            var context = ctx.DbContexts.Get<NordetiaDataContext>();
            var ftr = context.Find<FileTypeRule>(rule.Id);
            context.Remove(ftr);
            ctx.SaveChanges();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FileTypeRule Create(LibraryFolder folder, ImageFileType fileType, bool isIncluded) {
        // Propagation is not set, so it keeps its default.
        var rule = new FileTypeRule {FolderId = folder.Id, FileType = fileType, IsIncluded = isIncluded};
        folder.FileTypeRules.Add(rule);
        return rule;
    }
}
