/*
 * Looks up image-keyword link entities and builds tracked view objects from them, on top of a
 * generic entity service. Both factory overloads copy a link into a tracked object and fill in its
 * keyword text. The first always queries the database; the second first checks a data provider's
 * in-memory keyword dictionary and queries only on a miss. Each async getter opens a read-only
 * scope and awaits its query inside the using block, so the scope stays open until results are
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class NordetiaImageKeywordService : GenericEntityService<NordetiaImageKeyword, NordetiaDataContext>, INordetiaImageKeywordService
    {
        public NordetiaImageKeywordService(IDbContextScopeFactory dbContextScopeFactory,
            IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "NordetiaImageKeywordService")
        {
        }

        public TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity)
        {
            var trackedEntity = TrackedNordetiaImageKeyword.FromNordetiaImageKeyword(entity);
            // When no keyword row has this id, FirstOrDefault yields null, so KeywordText ends up
            // null rather than throwing.
            ExecuteInReadOnlyDbContextScope(db =>
            {
                trackedEntity.KeywordText = db.Keywords
                    .Where(k => k.Id == trackedEntity.KeywordId)
                    .Select(k => k.Text)
                    .FirstOrDefault();
            });
            return trackedEntity;
        }
        
        public TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity, INordetiaDataProviderService nordetiaDataProvider)
        {
            var trackedEntity = TrackedNordetiaImageKeyword.FromNordetiaImageKeyword(entity);
            // A hit in the provider's dictionary skips opening a database scope entirely.
            if (nordetiaDataProvider.Keywords.ContainsKey(trackedEntity.KeywordId))
                trackedEntity.KeywordText = nordetiaDataProvider.Keywords[trackedEntity.KeywordId].Text;
            else
            {
                ExecuteInReadOnlyDbContextScope(db =>
                {
                    trackedEntity.KeywordText = db.Keywords
                        .Where(k => k.Id == trackedEntity.KeywordId)
                        .Select(k => k.Text)
                        .FirstOrDefault();
                });
            }
            return trackedEntity;
        }

        public async Task<NordetiaImageKeyword> GetByIds(long nordetiaImageId, long keywordId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Returns null when no link matches both ids together.
                return await GetQueryable().Where(r => 
                    r.NordetiaImageId == nordetiaImageId && r.KeywordId == keywordId).FirstOrDefaultAsync();
            }
        }

        public async Task<List<NordetiaImageKeyword>> GetByNordetiaImage(long nordetiaImageId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Include eagerly loads each link's Keyword so callers can read it after the scope
                // closes; the other getters return links without it.
                return await GetQueryable().Include(r => r.Keyword).Where(r => 
                    r.NordetiaImageId == nordetiaImageId).ToListAsync();
            }
        }

        public async Task<List<NordetiaImageKeyword>> GetImagesAssociatedWithKeyword(long keywordId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Yields an empty list, not null, when no image uses the keyword.
                return await GetQueryable().Where(r => 
                    r.KeywordId == keywordId).ToListAsync();
            }
        }
    }
}
