/*
 * Base for commands that act on a set of suggestions. Construction reads each suggestion from
 * NordetiaDataProvider.Suggestions and loads, in a read-only scope, the people and images they
 * point to, keyed by id. Subclasses use the lazily resolved service properties and
 * GetDistinctFaceIdsToSubjects, which groups suggested external face ids by person name. CanUndo
 * reloads the stored images and allows undo only if every one still exists with the same pixel
 * hash and status.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Zejji.Entity;
using System.Linq;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Commands.Suggestions
{
    public abstract partial class BaseSuggestionCommand : UndoableCommand
    {
        static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Suggestions named at construction, in the order given; a repeated id gives a repeated
        /// entry.
        /// </summary>
        protected List<TrackedSuggestion> trackedSuggestions;
        /// <summary>
        /// Images referenced by the suggestions, as loaded at construction; CanUndo compares fresh
        /// loads against these.
        /// </summary>
        protected Dictionary<long, NordetiaImage> affectedImages = new();
        /// <summary>
        /// People referenced by the suggestions, loaded at construction;
        /// GetDistinctFaceIdsToSubjects reads names from here.
        /// </summary>
        protected Dictionary<long, Person> affectedPeople = new();
        private IPeopleService peopleService;
        private INordetiaImageService nordetiaImageService;
        private ISuggestionService suggestionService;
        private IFaceRecognitionService faceRecognitionService;
        private IFaceService faceService;
        /// <summary>
        /// Each service property resolves from the container on first read and reuses it
        /// afterwards, so the constructor's loading can call them before anything else is set.
        /// </summary>
        protected IPeopleService PeopleService
        {
            get
            {
                peopleService ??= MvvmCross.Mvx.IoCProvider.Resolve<IPeopleService>();
                return peopleService;
            }
        }
        protected INordetiaImageService NordetiaImageService
        {
            get
            {
                nordetiaImageService ??= MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageService>();
                return nordetiaImageService;
            }
        }
        protected ISuggestionService SuggestionService
        {
            get
            {
                suggestionService ??= MvvmCross.Mvx.IoCProvider.Resolve<ISuggestionService>();
                return suggestionService;
            }
        }
        protected IFaceRecognitionService FaceRecognitionService
        {
            get
            {
                faceRecognitionService ??= MvvmCross.Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
                return faceRecognitionService;
            }
        }
        protected IFaceService FaceService
        {
            get
            {
                faceService ??= MvvmCross.Mvx.IoCProvider.Resolve<IFaceService>();
                return faceService;
            }
        }
        public BaseSuggestionCommand(long suggestionId)
        {
            LoadAffectedEntities(new[] { suggestionId });
        }

        public BaseSuggestionCommand(long[] suggestionIds)
        {
            LoadAffectedEntities(suggestionIds);
        }

        /// <summary>
        /// Returns one (person name, external face ids) pair per distinct person, in order of first
        /// appearance. Example: suggestions of person 3 on faces 8 and 9 and person 5 on face 8
        /// give (name of 3, ids of 8 and 9) and (name of 5, id of 8); faces without an external id
        /// are left out, so an array may be empty.
        /// </summary>
        protected List<Tuple<string, string[]>> GetDistinctFaceIdsToSubjects()
        {
            var facesToSubjects = new List<Tuple<string, string[]>>();
            // Faces are read in a read-only scope; nothing here is saved.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var affectedPeopleIds = trackedSuggestions.Select(s => s.PersonId).Distinct();

                foreach (var personId in affectedPeopleIds)
                {
                    // Every suggested person must be in the constructor's dictionary; the
                    // Dictionary indexer throws KeyNotFoundException otherwise.
                    var person = affectedPeople[personId];
                    var externalFaceIds = new List<string>();
                    var associatedTs = trackedSuggestions.Where(s => s.PersonId == personId).ToList();
                    
                    foreach (var ts in associatedTs)
                    {
                        Face? face = FaceService.Find(ts.FaceId);
                        if(face != null && !string.IsNullOrEmpty(face.ExternalId))
                            externalFaceIds.Add(face.ExternalId);
                    }
                    facesToSubjects.Add(new Tuple<string, string[]>(person.Name, externalFaceIds.ToArray()));
                }
            }
            return facesToSubjects;
        }

        private void LoadAffectedEntities(long[] suggestionIds)
        {
            trackedSuggestions = new List<TrackedSuggestion>();
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var sId in suggestionIds)
                    trackedSuggestions.Add(NordetiaDataProvider.Suggestions[sId]);
                
                var affectedPersonIds = trackedSuggestions.Select(s => s.PersonId).Distinct();
                affectedPeople = GetAffectedPeople(affectedPersonIds.ToArray());

                var affectedImageIds = trackedSuggestions.Select(s => s.NordetiaImageId).Distinct();
                affectedImages = GetAffectedImages(affectedImageIds.ToArray());
            }
        }

        private Dictionary<long, Person> GetAffectedPeople(long[] personIds)
        {
            var affectedPeople = new Dictionary<long, Person>();

            // Only ids with a matching row are included; ids with no row are simply absent from
            // the dictionary.
            foreach (var person in PeopleService.GetQueryable().Where(p => personIds.Contains(p.Id)))
            {
                affectedPeople.Add(person.Id, person);
            }

            return affectedPeople;
        }

        private Dictionary<long, NordetiaImage> GetAffectedImages(long[] imageIds)
        {
            var affectedImages = new Dictionary<long, NordetiaImage>();

            foreach (var image in NordetiaImageService.GetQueryable().Where(p => imageIds.Contains(p.Id)))
            {
                affectedImages.Add(image.Id, image);
            }

            return affectedImages;
        }

        public override Task<bool> CanUndo()
        {
            Dictionary<long, NordetiaImage> currentAffectedImages;
            var affectedPersonIds = affectedPeople.Keys.ToArray();
            var affectedImageIds = affectedImages.Keys.ToArray();

            using (DbContextScopeFactory.CreateReadOnly())
            {
                currentAffectedImages = GetAffectedImages(affectedImageIds);
            }

            // An image removed since construction, a changed pixel hash or a changed status each
            // deny undo; with no affected images undo is allowed.
            foreach (var imageId in affectedImageIds)
            {
                if (!currentAffectedImages.ContainsKey(imageId))
                    return Task.FromResult(false);

                var savedImage = affectedImages[imageId];
                var currentImage = currentAffectedImages[imageId];
                if (savedImage.PixelHash != currentImage.PixelHash)
                {
                    logger.Info("Detected a change in image hashes while checking CanUndo(). Undo is denied");
                    return Task.FromResult(false);
                }

                if(savedImage.Status != currentImage.Status)
                    return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
    }
}
