using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Microsoft.EntityFrameworkCore;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Entity service for managing Keyword entities.
    /// Supports finding keywords and orphaned keywords.
    /// </summary>
    public class KeywordService : GenericEntityService<Keyword, NordetiaDataContext>, IKeywordService
    {
        public KeywordService(
            IDbContextScopeFactory dbContextScopeFactory,
            IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "KeywordService")
        {
        }

        /// <summary>
        /// Finds a keyword by its text (case-insensitive).
        /// </summary>
        /// <param name="name">The keyword text to search for.</param>
        /// <returns>The keyword entity, or null if not found.</returns>
        public Task<Nordetia.Repository.Models.Keyword?> FindByName(string name)
        {
            // This returns a null Task, not a Task holding null, so awaiting it throws.
            if (string.IsNullOrEmpty(name))
                return null!;

            // Both sides are lowered, so "Sky" finds a stored "sky"; the first match is returned
            // when several differ only in case.
            var nameLower = name.ToLower();
            
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                return await db.Keywords
                    .FirstOrDefaultAsync(k => k.Text.ToLower() == nameLower);
            });
        }

        /// <summary>
        /// Finds all keywords that are not associated with any NordetiaImage.
        /// </summary>
        /// <returns>List of orphaned keywords.</returns>
        public Task<List<Nordetia.Repository.Models.Keyword>> FindOrphaned()
        {
            // A keyword counts as used when any image keyword has the same text ignoring case, not
            // only when it links to the same row.
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                // Find keywords that have no associated images via NordetiaImageKeyword junction table
                return await db.Keywords
                    .Where(k => !db.NordetiaImages
                        .SelectMany(i => i.NordetiaImageKeywords)
                        .Select(ik => ik.Keyword.Text)
                        .Any(kt => kt.ToLower() == k.Text.ToLower()))
                    .ToListAsync();
            });
        }
    }
}
