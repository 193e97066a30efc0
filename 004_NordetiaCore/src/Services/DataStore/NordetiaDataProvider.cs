/*
 * Keeps in-memory, observable snapshots of suggestions, people, groups, faces, keywords and image
 * keywords, each keyed by database Id. Initialize first repairs people thumbnails and deletes
 * suggestions whose face no longer exists. It then loads each table inside a read-only scope and
 * adds the converted entries to the matching dictionary. The load order matters, because faces
 * read person face counts from People, and image keywords are built with this provider passed in
 * after the other collections are filled. Reset empties all six dictionaries without touching the
 * database.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Zejji.Entity;
using Face = Nordetia.Repository.Models.Face;
using Person = Nordetia.Repository.Models.Person;
using PersonGroup = Nordetia.Repository.Models.PersonGroup;

namespace Nordetia.Core.Services.DataStore;

public class NordetiaDataProvider : INordetiaDataProviderService
{
    private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Captures the synchronization context of the constructing thread; it is null if that thread
    /// has none.
    /// </summary>
    private SynchronizationContext synchronizationContext;
    /// <summary>
    /// Handed out through Locker; the provider's own methods shown here do not lock on it.
    /// </summary>
    private object locker = new();
    private ObservableImmutableDictionary<long, TrackedSuggestion> suggestions;
    private ObservableImmutableDictionary<long, TrackedPerson> people;
    private ObservableImmutableDictionary<long, TrackedPersonGroup> groups;
    private ObservableImmutableDictionary<long, TrackedFace> faces;
    private ObservableImmutableDictionary<long, TrackedKeyword> keywords;
    private ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> imageKeywords;

    private readonly ISuggestionService suggestionService;
    private readonly IPeopleService peopleService;
    private readonly IPersonGroupService personGroupService;
    private readonly IFaceService faceService;
    private readonly IKeywordService keywordService;
    private readonly INordetiaImageKeywordService nordetiaImageKeywordService;

    public NordetiaDataProvider(ISuggestionService suggestionService, IPeopleService peopleService, IPersonGroupService personGroupService,
        IFaceService faceService, IKeywordService keywordService, INordetiaImageKeywordService nordetiaImageKeywordService)
    {
        synchronizationContext = SynchronizationContext.Current;
        suggestions = new ObservableImmutableDictionary<long, TrackedSuggestion>();
        people = new ObservableImmutableDictionary<long, TrackedPerson>();
        groups = new ObservableImmutableDictionary<long, TrackedPersonGroup>();
        faces = new ObservableImmutableDictionary<long, TrackedFace>();
        keywords = new ObservableImmutableDictionary<long, TrackedKeyword>();
        imageKeywords = new ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword>();

        this.suggestionService = suggestionService;
        this.peopleService = peopleService;
        this.personGroupService = personGroupService;
        this.faceService = faceService;
        this.keywordService = keywordService;
        this.nordetiaImageKeywordService = nordetiaImageKeywordService;
    }

    public object Locker => locker;

    public ObservableImmutableDictionary<long, TrackedSuggestion> Suggestions => suggestions;

    public ObservableImmutableDictionary<long, TrackedPerson> People => people;

    public ObservableImmutableDictionary<long, TrackedPersonGroup> Groups => groups;

    public ObservableImmutableDictionary<long, TrackedFace> Faces => faces;

    public ObservableImmutableDictionary<long, TrackedKeyword> Keywords => keywords;

    public ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> ImageKeywords => imageKeywords;

    public async Task Initialize()
    {
        logger.Trace("Initialize() Begin");

        // Any nonzero count of repaired thumbnails is logged as a warning.
        var repairedPrimaryThumbs = await peopleService.RepairInvalidPrimaryThumbnailsAsync();
        if (repairedPrimaryThumbs > 0)
        {
            logger.Warn("Startup people thumbnail repair updated {0} records.", repairedPrimaryThumbs);
        }

        // Repair: remove suggestions whose FaceId refers to a deleted face (broken FK leftover)
        var dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
        using (var repairScope = dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
            // Face Ids go into a set, and all suggestions are loaded and filtered in memory. For
            // example, with faces {1, 2}, a suggestion with FaceId 3 is deleted.
            var existingFaceIds = new HashSet<long>(
                await faceService.GetQueryable().Select(f => f.Id).ToListAsync());

            var orphanedSuggestions = (await suggestionService.GetQueryable().ToListAsync())
                .Where(s => !existingFaceIds.Contains(s.FaceId))
                .ToList();

            if (orphanedSuggestions.Count > 0)
            {
                logger.Warn("Startup repair: deleting {0} suggestion(s) whose FaceId no longer exists", orphanedSuggestions.Count);
                foreach (var orphan in orphanedSuggestions)
                {
                    logger.Warn("Deleting orphaned suggestion Id={0}, FaceId={1}, PersonId={2}", orphan.Id, orphan.FaceId, orphan.PersonId);
                    suggestionService.Delete(orphan);
                }
                // Changes are saved only when at least one orphan was deleted.
                await repairScope.SaveChangesAsync();
            }
        }

        // Load a read-only snapshot into the immutable collections.
        using (var scope = dbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
        {
            // Load suggestions
            var dbSuggestions = await suggestionService.GetQueryable().ToListAsync();
            var suggestionSource = dbSuggestions
                .Select(s => new KeyValuePair<long, TrackedSuggestion>(s.Id, TrackedSuggestion.FromSuggestion(s)));
            // The Select is deferred, so each conversion runs inside DoOperation. Entries are
            // added to whatever the dictionary already holds, which is why Reset has to empty it
            // before a reload.
            suggestions.DoOperation(items => items.AddRange(suggestionSource));
            logger.Debug("Loaded {0} suggestions", Suggestions.Count);

            // Load people
            var dbPeople = await peopleService.GetQueryable()
                .Include(p => p.Suggestions)
                .Include(p => p.Faces)
                .ToListAsync();
            var peopleSource = dbPeople
                .Select(p =>
                {
                    var trackedPerson = TrackedPerson.FromPerson(p);
                    // SuggestionsCount counts every suggestion, but FacesCount skips deleted faces
                    // and faces saved for later. For example, 5 faces with 1 deleted and 1 saved
                    // give 3.
                    trackedPerson.SuggestionsCount = p.Suggestions.Count;
                    trackedPerson.FacesCount = p.Faces.Count(f => f is { Deleted: false, SavedForLater: false });
                    return new KeyValuePair<long, TrackedPerson>(trackedPerson.Id, trackedPerson);
                });
            people.DoOperation(items => items.AddRange(peopleSource));
            
            logger.Debug("Loaded {0} people", People.Count);

            // Load groups
            var dbGroups = await personGroupService.GetQueryable()
                .Include(g => g.Members)
                .ToListAsync();
            var groupsSource = dbGroups
                .Select(g => new KeyValuePair<long, TrackedPersonGroup>(g.Id, personGroupService.CreateTrackedPersonGroup(g)));
            groups.DoOperation(items => items.AddRange(groupsSource));
            logger.Debug("Loaded {0} groups", Groups.Count);

            // Load faces
            var dbFaces = await faceService.GetQueryable()
                .Include(f => f.Suggestion)
                .Include(f => f.Person)
                .ToListAsync();
            var facesSource = dbFaces.Select(f =>
            {
                var trackedFace = TrackedFace.FromFace(f);
                // Cluster size defaults to 1. For a face whose person is NotIdentified, it becomes
                // that person's FacesCount, which is 3 in the example above.
                trackedFace.NumFacesInCluster = 1;

                if (f.Person != null)
                {
                    trackedFace.IdentificationStatus = f.Person.IdentificationStatus;
                    if (f.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                    {
                        // This relies on People being loaded first; a PersonId missing from People
                        // would throw when the faces are added.
                        trackedFace.NumFacesInCluster = People[f.PersonId!.Value].FacesCount;
                    }
                }
                
                // SuggestionId is set only when the face has a suggestion.
                if (f.Suggestion != null)
                    trackedFace.SuggestionId = f.Suggestion.Id;

                return new KeyValuePair<long, TrackedFace>(trackedFace.Id, trackedFace);
            });
            faces.DoOperation(items => items.AddRange(facesSource));
            logger.Debug("Loaded {0} Faces", Faces.Count);

            // Load keywords
            var dbKeywords = await keywordService.GetQueryable().ToListAsync();
            var keywordsSource = dbKeywords.Select(k =>
                new KeyValuePair<long, TrackedKeyword>(k.Id, TrackedKeyword.FromKeyword(k)));
            keywords.DoOperation(items => items.AddRange(keywordsSource));
            logger.Debug("Loaded {0} Keywords", Keywords.Count);

            // Load image keywords
            var dbImageKeywords = await nordetiaImageKeywordService.GetQueryable().ToListAsync();
            var imageKeywordsSource = dbImageKeywords.Select(ik =>
                new KeyValuePair<long, TrackedNordetiaImageKeyword>(ik.Id, nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(ik, this)));
            imageKeywords.DoOperation(items => items.AddRange(imageKeywordsSource));
            logger.Debug("Loaded {0} ImageKeywords", ImageKeywords.Count());
        }

        logger.Trace("Initialize() End");
    }

    /// <summary>
    /// Clears only the in-memory dictionaries, so a later Initialize loads them again from the
    /// database.
    /// </summary>
    public void Reset()
    {
        logger.Debug("Reset()");

        suggestions.Clear();
        people.Clear();
        groups.Clear();
        faces.Clear();
        keywords.Clear();
        imageKeywords.Clear();
    }
}
