/*
 * Stores the name-pattern rules attached to library folders. Save either copies changed fields
 * onto the stored rule or attaches a new rule to its folder. Remove deletes a stored rule by id.
 * Create builds a rule in memory and attaches it to a folder without saving it.
 */
using System.Collections.Generic;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class NamePatternRuleService : GenericEntityService<NamePatternRule, NordetiaDataContext>, INamePatternRuleService
    {
        private IDbContextScopeFactory dbContextScopeFactory;
        private ILibraryService libraryService;
        public NamePatternRuleService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, ILibraryService libraryService)
            : base(dbContextScopeFactory, ambientDbContextLocator, "LibraryService")
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.libraryService = libraryService;
        }

        /// <summary>
        /// Only the seven editable fields are compared. Id and FolderId are left out, so a rule
        /// moved to another folder still counts as equal.
        /// </summary>
        private bool AreEqual(NamePatternRule a, NamePatternRule b)
        {
            return a.Description == b.Description &&
                   a.Effect == b.Effect &&
                   a.Pattern == b.Pattern &&
                   a.PatternType == b.PatternType &&
                   a.PrecedenceRank == b.PrecedenceRank &&
                   a.Propagation == b.Propagation &&
                   a.TargetType == b.TargetType;
        }

        /// <summary>
        /// A null rule is ignored. If a rule with the same Id is found, its fields are overwritten
        /// and saved only when AreEqual reports a difference, so saving an unchanged rule writes
        /// nothing.
        /// </summary>
        public void Save(NamePatternRule rule)
        {
            if (rule != null)
            {
                using (var scope = dbContextScopeFactory.Create())
                {
                    var existingRule = Find(rule.Id);
                    if(existingRule != null)
                    {
                        if(!AreEqual(existingRule, rule))
                        {
                            existingRule.Description = rule.Description;
                            existingRule.Effect = rule.Effect;
                            existingRule.Pattern = rule.Pattern;
                            existingRule.PatternType = rule.PatternType;
                            existingRule.PrecedenceRank = rule.PrecedenceRank;
                            existingRule.Propagation = rule.Propagation;
                            existingRule.TargetType = rule.TargetType;
                            Update(existingRule);
                            scope.SaveChanges();
                        }
                    }
                    else
                    {
                        // A new rule is linked by adding it to the NamePatternRules collection of
                        // the folder loaded by FolderId. FolderId must therefore name an existing
                        // folder.
                        var context = scope.DbContexts.Get<NordetiaDataContext>();
                        var folder = context.Find<LibraryFolder>(rule.FolderId);
                        folder.NamePatternRules.Add(rule);
                        context.SaveChanges(); // commit at the Repository level
                    }
                }
            }
        }

        public void Remove(NamePatternRule rule)
        {
            // Only rules with a positive Id, meaning ones already stored, are removed. A rule with
            // Id 0 is skipped.
            if (rule != null && rule.Id > 0)
            {
                using (var scope = dbContextScopeFactory.Create())
                {
                    var context = scope.DbContexts.Get<NordetiaDataContext>();
                    var dbRule = context.Find<NamePatternRule>(rule.Id);
                    context.Remove(dbRule);
                    scope.SaveChanges();
                }
            }
        }

        /// <summary>
        /// The scope is disposed without SaveChanges, so the rule exists only in the folder's
        /// collection. While its Id is unset, Save takes the new-rule path to store it.
        /// </summary>
        public NamePatternRule Create(LibraryFolder folder, int rank)
        {
            using (var scope = dbContextScopeFactory.Create())
            {
                var rule = new NamePatternRule { FolderId = folder.Id, PrecedenceRank = rank };
                folder.NamePatternRules.Add(rule);
                return rule;
            }
        }
    }
}
