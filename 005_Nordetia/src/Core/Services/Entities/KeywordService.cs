/*
 * Looks up keywords in the data context: one by name ignoring case, and every keyword that no
 * photo links to. Both queries run inside a read-only context scope supplied by the generic entity
 * service base.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
	public class KeywordService : GenericEntityService<Keyword, NordetiaDataContext>, IKeywordService
	{
		public Task<Keyword> FindByName(string name)
		{
			// A null or empty name returns a null Task, not a completed task holding null.
			if (string.IsNullOrEmpty(name)) return null;
			// Ignore-case compare, so "Beach" finds "beach"; the
			// name and the stored text are both upper-cased before comparing.
			var upperName = name.ToUpperInvariant();
			return ExecuteInReadOnlyDbContextScopeAsync(async dbc
				=> await dbc.Keywords.FirstOrDefaultAsync(
					k => (k.Text.ToUpper() == upperName)));
		}
		
		public Task<List<Keyword>> FindOrphaned()
		{
			return ExecuteInReadOnlyDbContextScopeAsync(async dbc
				=> await Task.Run(() =>
				{
					var keywords = dbc.Keywords;
                    var result = new List<Keyword>();
					foreach (var keyword in keywords)
					{
						// With no photo links at all, every keyword counts as orphaned and the
						// per-keyword query is skipped.
						if (dbc.KeywordPhotos == null || dbc.KeywordPhotos.Count() == 0)
						{
						    result.Add(keyword);
							continue;
						}
						var keywordLinks = from kp in dbc.KeywordPhotos
							where kp.KeywordId == keyword.Id select kp;
						if (keywordLinks == null || keywordLinks.Count() == 0)
							result.Add(keyword);
					}
					return result;
				}));
		}
	}
}
