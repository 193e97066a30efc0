/*
 * Reads suggestions filtered by person, face or image. Each query is turned into a list while its
 * DbContext scope is still open, so the caller receives data that is already loaded. Face lookups
 * also load each suggestion's Person, and image lookups load its Face.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Microsoft.EntityFrameworkCore;


namespace Nordetia.Core.Services.Entities
{
    public class SuggestionService : GenericEntityService<Suggestion, NordetiaDataContext>, ISuggestionService
    {
        private IFaceService _faceService;



        /// <summary>
        /// Loads no related entities. An unknown personId yields an empty list.
        /// </summary>
        public async Task<List<Suggestion>> GetAllSuggestionsForPerson(long personId)
        {
            // The query is started and awaited inside the scope, before the scope is
            // disposed.
            using (DbContextScopeFactory.Create())
            {
                return await GetQueryable().
                    Where(x => x.PersonId == personId).ToListAsync();
            }
        }

        public async Task<List<Suggestion>> GetSuggestionsForFace(long faceId)
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(ctx =>
            {
                // Eager-loading Person lets callers read the suggested person after the read-only
                // scope has closed.
                return ctx.Suggestions.Include(s => s.Person).Where(x => x.FaceId == faceId).ToListAsync();
            });
        }

        public async Task<List<Suggestion>> GetSuggestionsForImage(long nordetiaImageId)
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(ctx =>
            {
                // Include(Face) loads each suggestion's face in the same query, so no separate
                // lookup is needed after the scope ends.
                return ctx.Suggestions.Where(x => x.NordetiaImageId == nordetiaImageId).Include(s => s.Face).ToListAsync();
            });
        }
    }
}
