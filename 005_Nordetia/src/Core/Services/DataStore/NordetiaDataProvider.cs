/*
 * Loads suggestions, people, faces, keywords and image keywords from the database into observable
 * in-memory dictionaries keyed by entity id, and empties them again on reset. Initialize reads
 * every set inside one read-only DbContextScope, converts each entity to its tracked form and adds
 * the results in bulk. The order matters: people must be loaded before faces, because face
 * conversion looks up a person's face count in People. Image keywords are built by their service,
 * which receives this provider as an argument.
 */
#nullable enable

using System.Threading.Tasks;
using MvvmCross;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using Nordetia.Repository.Models;
using ILogger = NLog.ILogger;

namespace Nordetia.Core.Services.DataStore
{
   public class NordetiaDataProvider : INordetiaDataProviderService
   {
      private static ILogger Logger = LogManager.GetCurrentClassLogger();

      private readonly SynchronizationContext? _context;
      private readonly ISuggestionService _suggestionService;
      private readonly IPeopleService _peopleService;
      private readonly IFaceService _faceService;
      private readonly IKeywordService _keywordService;
      private readonly INordetiaImageKeywordService _nordetiaImageKeywordService;

      public NordetiaDataProvider(ISuggestionService suggestionService, IPeopleService peopleService, IFaceService faceService,
                             IKeywordService keywordService, INordetiaImageKeywordService nordetiaImageKeywordService)
      {
         Locker = new object();
         // Captures the synchronization context of the thread that builds the provider; it is null
         // when that thread has none installed.
         _context = SynchronizationContext.Current;

         Suggestions          = new ObservableImmutableDictionary<long, TrackedSuggestion>();
         People               = new ObservableImmutableDictionary<long, TrackedPerson>();
         Faces                = new ObservableImmutableDictionary<long, TrackedFace>();
         Keywords             = new ObservableImmutableDictionary<long, TrackedKeyword>();
         ImageKeywords        = new ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword>();
         _suggestionService   = suggestionService;
         _peopleService       = peopleService;
         _faceService         = faceService;
         _keywordService      = keywordService;
         _nordetiaImageKeywordService = nordetiaImageKeywordService;
      }

      #region public

      public object Locker { get; }

      public ObservableImmutableDictionary<long, TrackedSuggestion> Suggestions { get; }

      public ObservableImmutableDictionary<long, TrackedPerson> People { get; }

      public ObservableImmutableDictionary<long, TrackedFace> Faces { get; }

      public ObservableImmutableDictionary<long, TrackedKeyword> Keywords { get; }

      public ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> ImageKeywords { get; }

      /// <summary>
      /// Entries are added to whatever the dictionaries already hold, so a reload goes through
      /// Reset first.
      /// </summary>
      public async Task Initialize()
      {
         Logger.Trace($"Loading tracked data into memory ...");

         var contextFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
         // JoinExisting reuses an ambient scope if one is already open, so all five queries can
         // share one read-only context.
         using (var scope = contextFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
         {
            var suggestions = await _suggestionService.GetQueryable().ToListAsync();
            // The projection is lazy and only runs when DoOperation enumerates it during AddRange.
            var addSugs     = suggestions.Select(a => new KeyValuePair<long, TrackedSuggestion>(a.Id, TrackedSuggestion.FromSuggestion(a)));
            Suggestions.DoOperation(a => a.AddRange(addSugs));
            Logger.Debug($"Suggestions: {Suggestions.Count}");

            var people   = await _peopleService.GetQueryable()
                  .Include(a => a.Suggestions)
                  .Include(a => a.Faces).ToListAsync();
            var addPpl   = people.Select(a =>
            {
               var tp = TrackedPerson.FromPerson(a);
               // SuggestionsCount counts every linked suggestion, while FacesCount skips deleted
               // faces; a person with three faces, one of them Deleted, gets FacesCount 2.
               tp.SuggestionsCount = a.Suggestions.Count;
               tp.FacesCount = a.Faces.Count(a => !a.Deleted);
               return new KeyValuePair<long, TrackedPerson>(tp.Id, tp);
            });
            People.DoOperation(a => a.AddRange(addPpl));
            Logger.Debug($"People: {People.Count}");

            var faces = await _faceService.GetQueryable()
               .Include(a => a.Suggestion)
               .Include(a => a.Person)
               .ToListAsync();

            // Select reads People, so this step relies on the people having been added above.
            var addFaces = faces.Select(Select);
            Faces.DoOperation(a => a.AddRange(addFaces));
            Logger.Debug($"Faces: {Faces.Count}");

            var keywords = await _keywordService.GetQueryable().ToListAsync();
            var addKeywords = keywords.Select(a => new KeyValuePair<long, TrackedKeyword>(a.Id, TrackedKeyword.FromKeyword(a)));
            Keywords.DoOperation(a=>a.AddRange(addKeywords));
            Logger.Debug($"Keywords: {Keywords.Count}");

            var imgKeywords = await _nordetiaImageKeywordService.GetQueryable().ToListAsync();
            var addImgKeywords = imgKeywords.Select(Select2);
            ImageKeywords.DoOperation(a=>a.AddRange(addImgKeywords));
            Logger.Debug($"ImageKeywords: {ImageKeywords.Count()}");
         }
         Logger.Trace($"Loading done.");
      }

      /// <summary>
      /// Only empties the five dictionaries and does not reload them; Initialize must run again to
      /// repopulate.
      /// </summary>
      public void Reset()
      {
         Logger.Debug($"Resetting data provider.");
         Suggestions.Clear();
         People.Clear();
         Faces.Clear();
         Keywords.Clear();
         ImageKeywords.Clear();
      }

      #endregion

      #region private 

      /// <summary>
      /// NumFacesInCluster starts at 1 and is replaced by the person's non-deleted face count only
      /// when the linked person is NotIdentified; a face of an unidentified person whose FacesCount
      /// is 4 gets 4, while a face of an identified person, or of no person, keeps 1. The PersonId
      /// lookup assumes the person is already in People.
      /// </summary>
      private KeyValuePair<long, TrackedFace> Select(Face a)
      {
         var tf = TrackedFace.FromFace(a);
         tf.NumFacesInCluster = 1;
         if (a.Person != null)
         {
            tf.IdentificationStatus = a.Person.IdentificationStatus;
            if (a.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
               tf.NumFacesInCluster = People[a.PersonId!.Value].FacesCount;
         }

         // SuggestionId is set only when a suggestion is loaded; otherwise it keeps whatever
         // FromFace gave it.
         if (a.Suggestion != null)
         {
            tf.SuggestionId = a.Suggestion.Id;
         }
         return new KeyValuePair<long, TrackedFace>(tf.Id, tf);
      }

      /// <summary>
      /// Hands the entity and this provider to the image keyword service, which builds the tracked
      /// object stored under the entity's id.
      /// </summary>
      private KeyValuePair<long, TrackedNordetiaImageKeyword> Select2(NordetiaImageKeyword a)
      {
         return new KeyValuePair<long, TrackedNordetiaImageKeyword>(a.Id, _nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(a, this));
      }

      #endregion
   }
}
