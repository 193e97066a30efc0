/*
 * Removes the link between one keyword and a set of images as an undoable command, and deletes the
 * keyword once no image links to it. Execute keeps a tracked copy of each link before deleting it,
 * and remembers the keyword's text when the keyword goes. Undo uses those to re-create the keyword
 * if it is gone and re-add each link. Both paths work inside a database context scope, report each
 * change and each image with dirty keyword metadata to a resolved change tracker, save, and only
 * then publish the tracker's changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class DisassociateKeywordFromImageCommand : BaseUndoableImagingCommand
    {
        private static readonly NLog.ILogger _log = NLog.LogManager.GetCurrentClassLogger();

        private readonly IKeywordService _keywordService;
        private readonly INordetiaImageKeywordService _nordetiaImageKeywordService;

        private long _keywordId;
        /// <summary>
        /// Set only when Execute deletes the keyword; Undo needs it to re-create a keyword with the
        /// same text.
        /// </summary>
        private string _keywordText;

        /// <summary>
        /// Copied from the caller's list in the constructor, so later changes to that list do not
        /// affect the command.
        /// </summary>
        private List<long> _imageIds = new List<long>();
        /// <summary>
        /// Filled by Execute and read by Undo; it holds only links that actually existed and were
        /// removed.
        /// </summary>
        private List<TrackedNordetiaImageKeyword> _deletedNordetiaImageKeywords = new List<TrackedNordetiaImageKeyword>();

        public DisassociateKeywordFromImageCommand(long keywordId, List<long> imageIds)
        {
            _keywordService = Mvx.IoCProvider.Resolve<IKeywordService>();
            _nordetiaImageKeywordService = Mvx.IoCProvider.Resolve<INordetiaImageKeywordService>();

            _keywordId = keywordId;
            _imageIds.AddRange(imageIds);
        }

        public async override Task Execute()
        {
            _log.Debug("DisassociateKeywordFromImageCommand.Execute()");
            _log.Debug($"Attempting to disassociate keyword with id [{_keywordId}] from images with ids [{string.Join(", ", _imageIds.ToArray())}]");

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            var affectedImageIds = new List<long>();

            // Cleared so that a Redo after Undo does not keep the links from the earlier run,
            // which would make the next Undo add them twice.
            _deletedNordetiaImageKeywords.Clear();

            using (var dbContextScope = DbContextScopeFactory.Create(EntityFrameworkCore.DbContextScope.DbContextScopeOption.JoinExisting))
            {
                // Counted before any link is removed, so the result matches the saved data.
                var associatedImages = await _nordetiaImageKeywordService.GetImagesAssociatedWithKeyword(_keywordId);

                foreach (var imageId in _imageIds)
                {
                    var association = await _nordetiaImageKeywordService.GetByIds(imageId, _keywordId);

                    // Images with no link are skipped and not counted as removed, so they cannot
                    // push the keyword towards deletion.
                    if (association == null)
                    {
                        _log.Warn($"No association between keyword and image exists for imageId [{imageId}] and keywordId [{_keywordId}]");
                        continue;
                    }

                    var nordetiaImageKeywordEntity = _nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(association);
                    _deletedNordetiaImageKeywords.Add(nordetiaImageKeywordEntity);

                    changeTracker.DeleteImageKeyword(association);
                    await _nordetiaImageKeywordService.DeleteAsync(association);

                    changeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.Keywords);
                }

                // The links removed above are subtracted from the earlier count. When none remain
                // the keyword is deleted.
                if (associatedImages.Count - _deletedNordetiaImageKeywords.Count <= 0)
                {
                    // Example: a keyword linked to three images and removed from two of them
                    // leaves 3 - 2 = 1 and is kept. Removing it from all three leaves 0, and the
                    // keyword is deleted.
                    var keyword = await _keywordService.FindAsync(_keywordId);
                    _keywordText = keyword.Text;

                    changeTracker.DeleteKeyword(keyword);
                    await _keywordService.DeleteAsync(keyword);
                }

                // The link and keyword deletions are saved together here, before the tracker
                // publishes them.
                await dbContextScope.SaveChangesAsync();
            }

            SetAffectedImages(affectedImageIds.ToArray());
            await changeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Execute reads the links and the keyword from the database again instead of replaying
            // the stored copies, so it acts on whatever Undo restored.
            var task = Execute();
            return task;
        }

        public async override Task Undo()
        {
            _log.Debug("DisassociateKeywordFromImageCommand.Undo()");

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContextScope = DbContextScopeFactory.Create(EntityFrameworkCore.DbContextScope.DbContextScopeOption.JoinExisting))
            {
                var keyword = await _keywordService.FindAsync(_keywordId);

                if (keyword == null)
                {
                    // they keyword was deleted probably because it alone disassociated
                    keyword = new Keyword
                    {
                        Text = _keywordText,
                        CreateDate = System.DateTime.Now
                    };

                    // The keyword is added before the loop so each re-created link can reference
                    // it.
                    await _keywordService.AddAsync(keyword);
                    changeTracker.AddNewKeyword(keyword);
                }

                foreach (var nordetiaImageKeyword in _deletedNordetiaImageKeywords)
                {
                    var imageId = nordetiaImageKeyword.NordetiaImageId;

                    // reassociate keyword and image
                    var nordetiaImageKeywordEntity = new NordetiaImageKeyword
                    {
                        Keyword = keyword,
                        NordetiaImageId = imageId
                    };

                    await _nordetiaImageKeywordService.AddAsync(nordetiaImageKeywordEntity);
                    changeTracker.AddNewImageKeyword(nordetiaImageKeywordEntity);

                    changeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.Keywords);
                }

                await dbContextScope.SaveChangesAsync();
                // Read after saving, so it holds the stored keyword's id. That id differs when
                // Undo re-created the keyword, and a later Redo then targets the new keyword.
                _keywordId = keyword.Id;
            }

            await changeTracker.PublishChangesToDataProvider();
        }

        public override void SetPreExecuteState(object state)
        {
            base.SetPreExecuteState(state);
        }
    }
}
