/*
 * Handles the link rows between images and keywords: it builds tracked copies that carry the
 * keyword's text, and it reads links by image, by keyword or by both ids. The keyword text comes
 * from a query on the Keywords table in a read-only context scope. The overload that takes a data
 * provider checks the provider's in-memory Keywords dictionary first and only queries the database
 * when the id is missing. Each async reader opens a read-only scope and awaits the query inside
 * it, so the rows are loaded before the scope is disposed.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class NordetiaImageKeywordService : GenericEntityService<NordetiaImageKeyword, NordetiaDataContext>, INordetiaImageKeywordService
    {
        public TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity)
        {
            var trackedentity = TrackedNordetiaImageKeyword.FromNordetiaImageKeyword(entity);

            ExecuteInReadOnlyDbContextScope(context =>
            {
                // When no keyword row has this id, FirstOrDefault leaves KeywordText null.
                trackedentity.KeywordText = context.Keywords
                                                           .Where(k => k.Id == trackedentity.KeywordId)
                                                           .Select(k => k.Text)
                                                           .FirstOrDefault();
            });


            return trackedentity;
        }

        public TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity, INordetiaDataProviderService nordetiaDataProvider)
        {
            var trackedentity = TrackedNordetiaImageKeyword.FromNordetiaImageKeyword(entity);

            
            // When the provider already holds the keyword, its text is taken from memory and no
            // database query runs for this entity.
            if (nordetiaDataProvider.Keywords.ContainsKey(trackedentity.KeywordId))
            {
                trackedentity.KeywordText = nordetiaDataProvider.Keywords[trackedentity.KeywordId].Text;
            }
            else
            {
                ExecuteInReadOnlyDbContextScope(context =>
                {
                    trackedentity.KeywordText = context.Keywords
                                                           .Where(k => k.Id == trackedentity.KeywordId)
                                                           .Select(k => k.Text)
                                                           .FirstOrDefault();
                });
            }


            return trackedentity;
        }

        /// <summary>
        /// Returns null when no link joins the two ids. With no ordering, if several rows match,
        /// which one comes back is not defined.
        /// </summary>
        public async Task<NordetiaImageKeyword> GetByIds(long nordetiaImageId, long keywordId)
        {
            using (var context = DbContextScopeFactory.CreateReadOnly())
            {
                return await GetQueryable()
                             .Where(tik => tik.NordetiaImageId == nordetiaImageId && tik.KeywordId == keywordId)
                             .FirstOrDefaultAsync();
            }
        }

        public async Task<List<NordetiaImageKeyword>> GetByNordetiaImage(long nordetiaImageId)
        {

            using (var context = DbContextScopeFactory.CreateReadOnly())
            {
                // Include loads each link's Keyword navigation in the same query, so callers can
                // read keyword data without another round trip.
                return await GetQueryable()
                            .Include(tik => tik.Keyword)
                            .Where(tik => tik.NordetiaImageId == nordetiaImageId)
                            .ToListAsync();
            }
        }

        public async Task<List<NordetiaImageKeyword>> GetImagesAssociatedWithKeyword(long keywordId)
        {
            using (var context = DbContextScopeFactory.CreateReadOnly())
            {
                // This query has no Include, so the returned links come without their Keyword
                // navigation loaded.
                return await GetQueryable()
                            .Where(tik => tik.KeywordId == keywordId)
                            .ToListAsync();
            }
        }
    }
}
