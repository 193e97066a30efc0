/*
 * Adds one keyword to a set of images as an undoable command, and can take it off again. Execute
 * finds the keyword by text, ignoring case, or creates it. It then saves one link per image that
 * exists and isn't already linked, and records each link in _createdAssociations. Undo reads that
 * list to delete the same links, and deletes the keyword when no other image still uses it. Redo
 * clears the list and runs Execute again. Each pass reports its changes to an IEntityChangeTracker
 * and publishes them once at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Lib.Common;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class AssociateKeywordToImageCommand : BaseUndoableImagingCommand
    {
        private static Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IKeywordService _keywordService;
        private readonly INordetiaImageKeywordService _associationService;
        private readonly INordetiaImageService _nordetiaImageService;

        private string _keyword;
        /// <summary>
        /// A copy of the caller's list, filled in the constructor, so later changes to the caller's
        /// list do not alter what the command touches.
        /// </summary>
        private List<long> _imageIds;

        /// <summary>
        /// The links that the last Execute actually saved. Undo deletes exactly these, so images
        /// that were skipped are never unlinked.
        /// </summary>
        private List<TrackedNordetiaImageKeyword> _createdAssociations;

        public AssociateKeywordToImageCommand (string keyword, List<long> imageIds) : base()
        {
            _imageIds = new List<long>();
            _createdAssociations = new List<TrackedNordetiaImageKeyword>();

            _keywordService = MvvmCross.Mvx.IoCProvider.Resolve<IKeywordService>();
            _associationService = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageKeywordService>();
            _nordetiaImageService = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageService>();

            _keyword = keyword;
            _imageIds.AddRange(imageIds);
        }

        public override async Task Execute() 
        {
            Logger.Debug("AssociateKeywordToImageCommand.Execute");
            if (Logger.IsDebugEnabled)
                Logger.Debug("Associating keyword '{0}'", _keyword);

            // collect image ids so we can verify they actually exist and find the files to modify
            SetAffectedImages(_imageIds.ToArray());

            IEntityChangeTracker trackerForChangesToDatabase = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // The match ignores case, so "Sky" reuses an existing "sky". When more than one entry
            // matches, FirstOrDefault takes the first.
            TrackedKeyword keywordForExercise = NordetiaDataProvider.Keywords.Values.Where(x => _keywordMatchesForCreation(x)).FirstOrDefault();

            if (keywordForExercise == null)
            {
                // The new keyword is saved in its own scope before any link is made, so the links
                // below can use its Id.
                using (var dbContext = DbContextScopeFactory.Create())
                {
                    Keyword keyword = new Keyword() { Text = this._keyword, CreateDate = DateTime.Now };
                    await _keywordService.AddAsync(keyword, false);
                    await dbContext.SaveChangesAsync();

                    trackerForChangesToDatabase.AddNewKeyword(keyword);
                    keywordForExercise = TrackedKeyword.FromKeyword(keyword);
                }
            }

            // there are out keyword at hand, now we need to find the images associated with this keywordId, so we can make sure we don't associate them again
            var imagesAssociatedWithKeyword = (await _associationService.GetImagesAssociatedWithKeyword(keywordForExercise.Id));
            var imageIdsFromAssociatedEntries = imagesAssociatedWithKeyword.Select(x => x.NordetiaImageId).ToList();

            // Example: with ids [1, 2, 3], where 2 is already linked and 3 is not found by
            // FindAsync, only image 1 gets a new link.
            foreach (long imageId in _imageIds)
            {
                using (var dbContext = DbContextScopeFactory.Create())
                {
                    NordetiaImage nordetiaImageForFileDB = await this._nordetiaImageService.FindAsync(imageId);
                    if (nordetiaImageForFileDB != null)
                    {
                        if (imageIdsFromAssociatedEntries.Contains(imageId))
                        {
                            Logger.Info($"Image keyword assoc exists for image keyword {keywordForExercise.Id} image {imageId} (skipping)");
                            continue;
                        }

                        NordetiaImageKeyword imageKeywordAssociation = new NordetiaImageKeyword() { KeywordId = keywordForExercise.Id, NordetiaImageId = imageId };
                        // save association to the database
                        await _associationService.AddAsync(imageKeywordAssociation, false);
                        // Each link is saved in its own scope straight away. Undo later looks the
                        // link up by the tracked copy's Id, so that copy is built only after the
                        // save.
                        await dbContext.SaveChangesAsync();

                        // tell our tracker about it, for the database
                        var newAssociationEntityTracked = _associationService.CreateTrackedNordetiaImageKeywordEntity(imageKeywordAssociation);
                        _createdAssociations.Add(newAssociationEntityTracked);
                        trackerForChangesToDatabase.AddNewImageKeyword(imageKeywordAssociation);
                        // Marks the image's keyword metadata as changed, because the image now
                        // carries a new keyword.
                        trackerForChangesToDatabase.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.Keywords);
                    }
                }
            }

            // Published once, after all links are saved, so the data provider gets the whole batch
            // together.
            await trackerForChangesToDatabase.PublishChangesToDataProvider();

        }

        private bool _keywordMatchesForCreation(TrackedKeyword k)
        {
            // Both sides are lowered, so the comparison ignores case in both directions.
            return k.Text.ToLower() == this._keyword.ToLower();
        }

        public override async Task Redo() 
        {
            // Execute refills the list. Without clearing it first, Undo would also revisit links
            // from the earlier run. If Undo deleted the keyword, Execute creates a new one with a
            // new Id.
            _createdAssociations.Clear();
            await Execute();
        }

        public override async Task Undo() {
            Logger.Debug ("AssociateKeywordToImageCommand.Undo");

            IEntityChangeTracker trackerForChangesToDatabase = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                // Counts the deletes made so far in this scope. The keyword check below compares
                // against it.
                var removedAssociations = 0;
                foreach (var association in _createdAssociations)
                {
                    var associationEntity = await this._associationService.FindAsync(association.Id);
                    trackerForChangesToDatabase.DeleteImageKeyword(associationEntity);
                    await _associationService.DeleteAsync(associationEntity, false);
                    removedAssociations++;
                    trackerForChangesToDatabase.AddImageWithDirtyMetadata(association.NordetiaImageId, Repository.Enums.MetadataSections.Keywords);

                    // Counts this keyword's links as the database still has them: deletes are only
                    // marked with false and not saved until after the loop, so the links deleted
                    // so far are still counted. A count no larger than those is taken as the
                    // keyword having no other image.
                    ICollection<NordetiaImageKeyword> existingKeywordAssociations = _associationService.GetQueryable().Where(x => x.KeywordId == associationEntity.KeywordId).ToList();

                    // only remove the keyword if it's the only image that's associated with it (e.g. we're undoing the creation of the Keyword, not just an assoc)
                    if (existingKeywordAssociations.Count <= removedAssociations)
                    {
                        var keyword = await _keywordService.FindAsync(associationEntity.KeywordId);
                        trackerForChangesToDatabase.DeleteKeyword(keyword);
                        await _keywordService.DeleteAsync(keyword, false);
                    }
                }
                // One save commits every link delete and keyword delete made in the loop.
                await dbContext.SaveChangesAsync();
            }

            await trackerForChangesToDatabase.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Adds nothing of its own; it passes the state straight to the base class.
        /// </summary>
        public override void SetPreExecuteState(object state)
        {
            base.SetPreExecuteState(state);
        }
    }
}
