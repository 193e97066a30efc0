using NLog;
using Zejji.Entity;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using MvvmCross;
using Nordetia.Core.Services.FileProcessing;

namespace Nordetia.Core.Commands.Common
{
	/// <summary>
	/// Removes one keyword from a set of images; the keyword itself is deleted when no image
	/// still uses it.
	/// </summary>
	public class DisassociateKeywordFromImageCommand : BaseUndoableImagingCommand
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();
		private IKeywordService keywordService;
		private INordetiaImageKeywordService nordetiaImageKeywordService;
		private long keywordId;
		private string keywordText;
		private List<long> imageIds = new List<long>();
		private List<TrackedNordetiaImageKeyword> trackedImageKeywordRelations = new List<TrackedNordetiaImageKeyword>();

		public DisassociateKeywordFromImageCommand(long keywordId, List<long> imageIds)
		{
			this.keywordService = Mvx.IoCProvider.Resolve<IKeywordService>();
			this.nordetiaImageKeywordService = Mvx.IoCProvider.Resolve<INordetiaImageKeywordService>();
			this.keywordId = keywordId;
			this.imageIds.AddRange(imageIds);
		}

		/// <summary>
		/// Involk the Command
		/// </summary>
		public override async Task Execute()
		{
			logger.Debug("Execute() Begin");
			if (logger.IsDebugEnabled) logger.Debug("DisassociateKeywordFromImageCommand: keywordId => {0}, ImageIds => {1}", this.keywordId, string.Join(",", this.imageIds.ToArray()));
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			List<long> affectedImageIds = new List<long>();
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				foreach (long imageId in imageIds)
				{
					// If this image is not associated with the keyword, no need to attempt to disassociate them
					var nordetiaImageKeyword = await nordetiaImageKeywordService.GetByIds(imageId, keywordId);
					if (nordetiaImageKeyword == null)
					{
						// Images without the relation are not captured, so Undo only restores
						// relations that really existed.
						logger.Warn($"No existing image - keyword relation with the provided imageId({imageId}) and keywordId({keywordId})");
						continue;
					}

					var affectedImageKeywordRelation = nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(nordetiaImageKeyword);
					trackedImageKeywordRelations.Add(affectedImageKeywordRelation);

					// The deletion is handed to the tracker before the entity is removed from the
					// context.
					entityChangeTracker.DeleteImageKeyword(nordetiaImageKeyword);
					// Disassociate the keyword from the image
					await nordetiaImageKeywordService.DeleteAsync(nordetiaImageKeyword, immediateCommit: false);

					entityChangeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.Keywords);
					affectedImageIds.Add(imageId);
				}

				// Cleanup unused Keywords
				var imagesAssociatedToKeyword = await nordetiaImageKeywordService.GetImagesAssociatedWithKeyword(keywordId);
				// The count is taken before the save, so it may still include the relations
				// removed above; the keyword is deleted when no other relation remains.
				if (imagesAssociatedToKeyword.Count <= affectedImageIds.Count)
				{
					var keywordToRemove = await keywordService.FindAsync(keywordId);
					// The text is kept so Undo can recreate the keyword; the recreated one gets a
					// new Id and the current time as its date.
					keywordText = keywordToRemove.Text;
					entityChangeTracker.DeleteKeyword(keywordToRemove);
					await keywordService.DeleteAsync(keywordToRemove, immediateCommit: false);
				}

				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
			}

			// Replace the Affected Images
			SetAffectedImages(affectedImageIds.ToArray());

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();
		}

		public override Task Redo()
		{
			// Redo clears captured relations so Execute records only the current ones; keywordText
			// is kept from the previous run.
			trackedImageKeywordRelations.Clear();
			return Execute();
		}

		public override async Task Undo()
		{
			logger.Debug("Undo() Begin");
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				// Re-associate the keyword with the images
				Keyword? keywordToAssociate = await keywordService.FindAsync(keywordId);
				// If Execute deleted the keyword it is recreated from the saved text, and every
				// restored relation points to the new entity.
				if (keywordToAssociate == null)
				{
					keywordToAssociate = new Keyword { Text = keywordText, CreateDate = DateTime.Now };
					await keywordService.AddAsync(keywordToAssociate, immediateCommit: false);

					entityChangeTracker.AddNewKeyword(keywordToAssociate);
				}

				foreach(var imageKeywordRelation in trackedImageKeywordRelations)
				{
					var imageId = imageKeywordRelation.NordetiaImageId;
					var nordetiaImageKeyword = new NordetiaImageKeyword { Keyword = keywordToAssociate, NordetiaImageId = imageId };
					await nordetiaImageKeywordService.AddAsync(nordetiaImageKeyword, immediateCommit: false);
					entityChangeTracker.AddNewImageKeyword(nordetiaImageKeyword);
					entityChangeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.Keywords);
				}
				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
				keywordId = keywordToAssociate.Id;
			}

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();
		}

		public override void SetPreExecuteState(object state)
		{
			base.SetPreExecuteState(state);
		}
	}
}
