/*
 * Looks up face-match suggestions by person, face or image, and auto-accepts suggestions whose
 * suggested person's name matches the image's own metadata. AutoAssignFromMetadataAsync loads
 * every suggestion with a named person in one query inside a read-only scope, along with its
 * image's description and keywords. It scores the name against that text with FuzzyNameMatcher and
 * collects the winning suggestion ids. Only after the scope closes are those ids handed to
 * RespondToSuggestionsCommand, which accepts them in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NLog;
using Zejji.Entity;
using Nordetia.Core.Commands.Suggestions;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using Nordetia.Core.Services.Import;

namespace Nordetia.Core.Services.Entities
{
    public class SuggestionService : GenericEntityService<Suggestion, NordetiaDataContext>, ISuggestionService
    {
        private IFaceService faceService;
        
        public SuggestionService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, IFaceService faceService)
            : base(dbContextScopeFactory, ambientDbContextLocator, "SuggestionService")
        {
            this.faceService = faceService;
        }
        
        public async Task<List<Suggestion>> GetAllSuggestionsForPerson(long personId)
        {
            // The query is awaited before the scope is disposed, so it completes while the
            // scope is still active.
            using (DbContextScopeFactory.Create())
            {
                return await GetQueryable().Where(suggestion => suggestion.PersonId == personId).ToListAsync();
            }
        }
        
        public Task<List<Suggestion>> GetSuggestionsForFace(long faceId)
        {
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
            {
                // Person is eager-loaded, so it is already populated on each suggestion in the
                // returned list.
                return db.Suggestions.Include(s => s.Person).Where(s => s.FaceId == faceId).ToListAsync();
            });
        }
        
        public Task<List<Suggestion>> GetSuggestionsForImage(long nordetiaImageId)
        {
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
            {
                // Face is eager-loaded, so each returned suggestion carries its face row.
                return db.Suggestions.Where(s => s.NordetiaImageId == nordetiaImageId).Include(s => s.Face).ToListAsync();
            });
        }
        
        
        /// <summary>
        /// Returns the number of suggestions accepted. minimumSimilarity is the FuzzyNameMatcher
        /// score a match must beat, 0.9 by default.
        /// </summary>
        public async Task<int> AutoAssignFromMetadataAsync(double minimumSimilarity = 0.9)
        {
            Logger.Info("Starting AutoAssignFromMetadataAsync with minimumSimilarity={0}", minimumSimilarity);
            
            int assignedCount = 0;
            var suggestionsToAccept = new List<long>();
            
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var db = GetAmbientDbContext();
                
                
                // The filter keeps only suggestions whose person exists and has a non-empty name,
                // so the name used below is never null or empty. Descriptions and keyword text are
                // eager-loaded because all matching happens in memory after this single query.
                var suggestions = await db.Suggestions
                    .Include(s => s.Person)
                    .Include(s => s.NordetiaImage)
                    .ThenInclude(i => i.NordetiaImageKeywords)
                    .ThenInclude(tik => tik.Keyword)
                    .Where(s => s.Person != null && !string.IsNullOrEmpty(s.Person.Name))
                    .ToListAsync();
                
                Logger.Debug("Found {0} suggestions to evaluate", suggestions.Count);
                
                
                // Grouping by image lets each image's search texts be built once and shared by all
                // its suggestions. The image is taken from the group's first suggestion, since
                // every member has the same NordetiaImageId.
                var suggestionsByImage = suggestions.GroupBy(s => s.NordetiaImageId);
                
                foreach (var imageGroup in suggestionsByImage)
                {
                    var image = imageGroup.First().NordetiaImage;
                    var searchTexts = new List<string>();
                    var takeoutPersonNames = new List<string>();
                    
                    
                    if (!string.IsNullOrWhiteSpace(image.Description))
                        searchTexts.Add(image.Description);
                    
                    if (image.NordetiaImageKeywords != null)
                    {
                        foreach (var keyword in image.NordetiaImageKeywords)
                        {
                            if (keyword.Keyword != null && !string.IsNullOrWhiteSpace(keyword.Keyword.Text))
                            {
                                string keywordText = keyword.Keyword.Text;
                                
                                // Keywords with a case-insensitive GTakeout: prefix are read as
                                // person names: the prefix is cut and the rest trimmed, so
                                // "gtakeout:  A B " yields "A B". Every other keyword becomes
                                // plain search text.
                                if (keywordText.StartsWith("GTakeout:", StringComparison.OrdinalIgnoreCase))
                                    takeoutPersonNames.Add(keywordText.Substring("GTakeout:".Length).Trim());
                                else
                                    searchTexts.Add(keywordText);
                            }
                        }
                    }
                    
                    // Images with neither a description nor usable keywords cannot produce a
                    // match, so their suggestions are skipped.
                    if (searchTexts.Count == 0 && takeoutPersonNames.Count == 0)
                        continue;
                    
                    
                    foreach (var suggestion in imageGroup)
                    {
                        string suggestedPersonName = suggestion.Person.Name;
                        // Starting the best score at the threshold and requiring a strictly
                        // greater score means a candidate must exceed minimumSimilarity, not just
                        // equal it: with 0.9, a score of 0.9 is rejected and 0.95 is accepted.
                        // Later candidates win only by scoring higher, so ties keep the earlier
                        // text, and takeout names are tried before the other texts.
                        double bestSimilarity = minimumSimilarity;
                        string? bestMatchText = null;
                        
                        foreach (var personName in takeoutPersonNames)
                        {
                            double similarity = FuzzyNameMatcher.CalculateSimilarity(suggestedPersonName, personName);
                            if (similarity >= minimumSimilarity && similarity > bestSimilarity)
                            {
                                bestSimilarity = similarity;
                                bestMatchText = personName;
                            }
                        }
                        
                        foreach (var text in searchTexts)
                        {
                            double fullSimilarity = FuzzyNameMatcher.CalculateSimilarity(suggestedPersonName, text);
                            if (fullSimilarity >= minimumSimilarity && fullSimilarity > bestSimilarity)
                            {
                                bestSimilarity = fullSimilarity;
                                bestMatchText = text;
                            }
                            
                            // Besides the whole text, each word is scored on its own. This lets a
                            // one-word name inside a longer description or keyword still reach the
                            // threshold when the full text scores low.
                            var words = text.Split(new[] { ' ', ',', ';', '.', '-', '_', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var word in words)
                            {
                                if (string.IsNullOrWhiteSpace(word))
                                    continue;
                                
                                double similarity = FuzzyNameMatcher.CalculateSimilarity(suggestedPersonName, word);
                                if (similarity >= minimumSimilarity && similarity > bestSimilarity)
                                {
                                    bestSimilarity = similarity;
                                    bestMatchText = word;
                                }
                            }
                        }
                        
                        // Each suggestion is accepted at most once, however many texts match.
                        // Several suggestions on the same image may all be accepted.
                        if (bestMatchText != null)
                        {
                            Logger.Info("Auto-assigning suggestion {0}: Person '{1}' best matches metadata text '{2}' (similarity: {3:F2})", 
                                suggestion.Id, suggestedPersonName, bestMatchText, bestSimilarity);
                            suggestionsToAccept.Add(suggestion.Id);
                            assignedCount++;
                        }
                    }
                }
            }
            
            // This runs after the read-only scope is disposed. The command receives only the
            // accept ids, with the other id arrays and the dictionary left empty.
            if (suggestionsToAccept.Count > 0)
            {
                Logger.Info("Accepting {0} auto-assigned suggestions", suggestionsToAccept.Count);
                var command = new RespondToSuggestionsCommand(suggestionsToAccept.ToArray(), new long[0], new long[0], new long[0], new Dictionary<string, IList<long>>());
                await command.Execute();
            }
            
            Logger.Info("AutoAssignFromMetadataAsync completed. Assigned {0} suggestions.", assignedCount);
            // assignedCount always equals suggestionsToAccept.Count, since both grow together.
            return assignedCount;
        }
    }
}
