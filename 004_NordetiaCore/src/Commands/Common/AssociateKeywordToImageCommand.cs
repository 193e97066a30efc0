/*
 * Links a keyword to a list of images, and lets that be undone and redone. Execute matches the
 * keyword without regard to case against the keywords in NordetiaDataProvider, and creates and
 * saves a new keyword when none matches. It then adds a link for each image that exists and is not
 * already linked, saving per image and recording each new link in trackedImageKeywordRelations.
 * Undo removes only those recorded links and deletes the keyword when it has no other link; Redo
 * clears the record and runs Execute again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class AssociateKeywordToImageCommand : BaseUndoableImagingCommand
	{
		private string keyword;
		private IKeywordService keywordService;
		private INordetiaImageKeywordService nordetiaImageKeywordService;
		private INordetiaImageService nordetiaImageService;

		private List<long> imageIds = new List<long>();
		/// <summary>
		/// Holds only links this command created; links that existed before Execute are never
		/// recorded, so Undo leaves them.
		/// </summary>
		private List<TrackedNordetiaImageKeyword> trackedImageKeywordRelations = new List<TrackedNordetiaImageKeyword>();

		public AssociateKeywordToImageCommand(string keyword, List<long> imageIds)
        {
			keywordService = Mvx.IoCProvider.Resolve<IKeywordService>();
			nordetiaImageKeywordService = Mvx.IoCProvider.Resolve<INordetiaImageKeywordService>();
			nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();

			this.keyword = keyword;
			this.imageIds.AddRange(imageIds);
		}

	    public async override Task Execute()
	    {
			logger.Debug("Execute() Begin");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("AssociateKeywordToImageCommand: keyword => {0}", keyword);
			}

			SetAffectedImages(imageIds.ToArray());

			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			// Both sides are lowered before comparing, so Beach finds an existing beach and no
			// second keyword is made.
			TrackedKeyword trackedKeywordToAssociate = NordetiaDataProvider.Keywords.Values.Where(k => k.Text.ToLower() == keyword.ToLower()).FirstOrDefault();
			if (trackedKeywordToAssociate == null)
			{
				using (var dbContext = DbContextScopeFactory.Create())
				{
					Keyword keywordToAssociate = new Keyword { Text = keyword, CreateDate = System.DateTime.Now };				
					await keywordService.AddAsync(keywordToAssociate, false);
					// Saved before any link row is built from the keyword's Id.
					await dbContext.SaveChangesAsync();
					entityChangeTracker.AddNewKeyword(keywordToAssociate);
                   
					trackedKeywordToAssociate = TrackedKeyword.FromKeyword(keywordToAssociate);
				}
			}

			// Existing links are read once before the loop and checked per image.
			List<NordetiaImageKeyword> existingKeywordRelations = await nordetiaImageKeywordService.GetImagesAssociatedWithKeyword(trackedKeywordToAssociate.Id);
			List<long> existingAssoicatedImageIds = existingKeywordRelations.Select(k => k.NordetiaImageId).ToList();

			foreach (var imageId in imageIds)
			{
                // Skip images that no longer exist to avoid a foreign key error
                using (var dbContext = DbContextScopeFactory.Create())
                {
                    var image = await nordetiaImageService.FindAsync(imageId);
                    if (image == null) 
                    {
                        continue;
                    }

					if (existingAssoicatedImageIds.Contains(imageId))
					{
						logger.Info($"KeywordId {trackedKeywordToAssociate.Id} already has a relationship with ImageId {imageId}");												
					}

					else
					{
						NordetiaImageKeyword imageKeywordRelation = new NordetiaImageKeyword { KeywordId = trackedKeywordToAssociate.Id, NordetiaImageId = imageId };
						await nordetiaImageKeywordService.AddAsync(imageKeywordRelation, false);
						await dbContext.SaveChangesAsync();

						TrackedNordetiaImageKeyword trackedImageKeywordRelation = nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(imageKeywordRelation);
						trackedImageKeywordRelations.Add(trackedImageKeywordRelation);

						entityChangeTracker.AddNewImageKeyword(imageKeywordRelation);
						entityChangeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.Keywords);
					}
				}
			}

			await entityChangeTracker.PublishChangesToDataProvider();
		}

		public override Task Redo()
		{
			// The previous run's links are no longer there once Undo has run, so the record
			// restarts for the new run.
			trackedImageKeywordRelations.Clear();

			return Execute();
		}

		public override async Task Undo()
		{
			logger.Debug("Undo() Begin");
			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (var dbContext = DbContextScopeFactory.Create())
			{
				int removedRelations = 0;
				foreach (var trackedImageKeywordRelation in trackedImageKeywordRelations)
				{                    
					// The relation is looked up by the tracked entity's own Id.
					long imageId = trackedImageKeywordRelation.Id;                    

                    NordetiaImageKeyword imageKeywordRelation = await nordetiaImageKeywordService.FindAsync(imageId);
					entityChangeTracker.DeleteImageKeyword(imageKeywordRelation);
					await nordetiaImageKeywordService.DeleteAsync(imageKeywordRelation, false);
					removedRelations++;
					entityChangeTracker.AddImageWithDirtyMetadata(trackedImageKeywordRelation.NordetiaImageId, Repository.Enums.MetadataSections.Keywords);

					// Counts links still in the query before the save, which include those removed
					// above; when no other link remains the keyword itself is deleted along with its
					// last link.
					long relationKeywordId = imageKeywordRelation.KeywordId;
					var existingKeywordRelations = nordetiaImageKeywordService.GetQueryable().Where(ik => ik.KeywordId == relationKeywordId).ToList();
					// Example: the command added links to 2 images for a keyword that had no other
					// links. On the first pass removedRelations is 1 and the query still returns
					// 2, so the keyword stays. On the second pass 2 <= 2, and the keyword is
					// deleted. A keyword that also had 3 older links returns 5 and is kept.
					if (existingKeywordRelations.Count() <= removedRelations)
					{
						Keyword keywordToAssociate = await keywordService.FindAsync(imageKeywordRelation.KeywordId);
						entityChangeTracker.DeleteKeyword(keywordToAssociate);

						await keywordService.DeleteAsync(keywordToAssociate, false);
					}
				}

				await dbContext.SaveChangesAsync();
			}

			await entityChangeTracker.PublishChangesToDataProvider();
		}


		public override void SetPreExecuteState(object state)
		{
			base.SetPreExecuteState(state);			
		}

		private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
	}
}
