using MvvmCross;
using NLog;
using Zejji.Entity;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.FileProcessing;

namespace Nordetia.Core.Commands.Common
{
	/// <summary>
	/// Disassociates a <see cref="Face" /> from a <see cref="Person" /> inline with the conditional behavior
	/// outlined below:
	/// 
	///		The face retains its Id and properties, with exception to the PersonId, which is set to NULL.
	///		A new Suggestion is created (if required) - @see DB Schema - Notes:: Update Flow | 'associate'
	///		The 'source' Person's Name or Thumbnail, are unchanged, or updated if required - @see DB Schema - Notes:: Update Flow | 'dissassociate'
	///		This function also updates the Id on the Face template in the face rec DB
	/// </summary>
	public class DisassociateFacesCommand : BaseUndoableImagingCommand
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();
		private IFaceTemplateService faceTemplateService;
		private ISuggestionService suggestionService;

		/// <summary>
		/// The faces to be disassociated
		/// </summary>
		private long[] faceIds;

		/// <summary>
		/// Initialize a collection of faces that were marked as disassociated, for the Undo operation
		/// </summary>
		private List<TrackedFace> affectedFaces = new List<TrackedFace>();

		/// <summary>
		/// Initialize a collection of people representing people where faces were disassociated, for the Undo operation
		/// </summary>
		private List<TrackedPerson> affectedSourcePeople = new List<TrackedPerson>();

		/// <summary>
		/// Initialize a collection of 'source' person entities from where the faces were disassociated for which
		/// a new MAIN_FACE thumbnail will need to be resolved when the command is Undone
		/// </summary>
		private List<long> affectedSourcePeopleRequiringNewMainFace = new List<long>();

		/// <summary>
		/// Initializes a command to disassociate the faces provided
		/// </summary>
		/// <param name="faceIds">Faces to disassociate</param>
		public DisassociateFacesCommand(long[] faceIds)
		{
			this.faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
			this.suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
			// Duplicates are removed so each face is captured and processed once; a null array
			// becomes empty and Execute does nothing.
			this.faceIds = faceIds?.Distinct().ToArray() ?? new long[] { };
		}

		/// <summary>
		/// Involk the Command
		/// </summary>
		public override async Task Execute()
		{
			logger.Debug("Execute() Begin");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("DisassociateFacesCommand: faceIds => {0}", string.Join(",", faceIds));
			}

			// Resolve the EntityChangeTracker
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				// Use a HashSet to track which Person IDs we've already processed per batch execution
				HashSet<long> processedPeopleIds = new HashSet<long>();

				// Enumerate through the faces to be disassociated
				foreach (long faceId in faceIds)
				{
					Face face = await FaceService.FindAsync(faceId);
					if (face == null)
					{
						logger.Warn("DisassociateFacesCommand: skipping Face Id {0} because it could not be found", faceId);
						continue;
					}

					// Store the current state of the face
					TrackedFace originalFaceState = FaceService.CreateTrackedFaceEntity(face);
					// Faces with no person are skipped and not captured, so Undo never reassigns
					// them.
					if (originalFaceState.PersonId == null)
					{
						logger.Warn("DisassociateFacesCommand: skipping Face Id {0} because it is already disassociated", faceId);
						continue;
					}
					affectedFaces.Add(originalFaceState);

					// Set the people ID to null to disassociate the face
					face.PersonId = null;
					// Clearing the person also clears the suggestion flag; Undo sets it again from
					// the face template service when the person has a name.
					face.SuggestionCandidate = false;
					await FaceService.UpdateAsync(face, immediateCommit: false);

					// Mark the face as dirty for business rules check context
					entityChangeTracker.AddModifiedFace(face);
					if (face.NordetiaImageId != null)
					{
						entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, Repository.Enums.MetadataSections.FaceRegions);
					}

					// Fetch the source person to determine if we need to update their thumbnail
					var facePersonId = (long)originalFaceState.PersonId;
					// The person is looked up from the captured state because face.PersonId has
					// already been cleared above.
					Person sourcePerson = await PeopleService.FindAsync(facePersonId);
					var currentPersonThumbnailId = sourcePerson.ThumbnailId;
					var faceThumbnailId = face.ThumbnailId;

					// Check if the face being disassociated is the source person's primary thumbnail
					if (currentPersonThumbnailId != null && faceThumbnailId != null && currentPersonThumbnailId == faceThumbnailId)
					{
						// Note that the person originally had this face as their primary thumbnail
						// This is used by the Undo operation to determine if they require an updated primary thumbnail
						// There is a complimentary comparison process in the undo operation using affectedSourcePeople
						affectedSourcePeopleRequiringNewMainFace.Add(sourcePerson.Id);
					}

					// Track the change of state for the Execution()
					// This prevents us pushing the update query to the datasource multiple times for the same person
					if (!processedPeopleIds.Contains(facePersonId))
					{
						processedPeopleIds.Add(facePersonId);
						entityChangeTracker.AddModifiedPerson(sourcePerson);
						entityChangeTracker.AddOrphanedPersonId(sourcePerson.Id);

						// Track the change of state for the Undo()
						// This captures a copy of the person's state prior to the change, to facilitate comparison with the updated state in case we require a new primary thumbnail
						TrackedPerson trackedPerson = PeopleService.CreateTrackedPersonEntity(sourcePerson);
						affectedSourcePeople.Add(trackedPerson);
					}
				}

				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
			}

			// Replace the Affected Images
			SetAffectedImages(affectedFaces.Where(f => f.NordetiaImageId != null).Select(f => (long)f.NordetiaImageId).Distinct().ToArray());

			// Update the people's thumbnail, where the face that was disassociated was their primary main face
			if (affectedSourcePeopleRequiringNewMainFace.Any())
			{
				// A separate scope is used so the thumbnail choice sees the face changes already
				// saved above.
				using (IDbContextScope dbContext = DbContextScopeFactory.Create())
				{
					// Since for each person ID we don't want to make repetitive save actions,
					// we process the collection in two stages
					foreach (long affectedPersonId in affectedSourcePeopleRequiringNewMainFace)
					{
						await PeopleService.UpdateThumbnail(affectedPersonId);
						var affectedPerson = await PeopleService.FindAsync(affectedPersonId);
						entityChangeTracker.UpdateModifiedPerson(affectedPerson);
					}
					// Propagate DB context changes
					await dbContext.SaveChangesAsync();
				}
			}

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();

			// Note the face IDs which are of suitable quality for recognition
			// We need to reset those subjects on the native face recognition provider
			float minFaceQuality = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
			// Only faces meeting the configured minimum quality are reset in the recognition
			// provider; others were never subjects there.
			string[] externalFaceIds = affectedFaces
				.Where(f => f.IsSuitableForRecognition(minFaceQuality))
				.Select(f => f.ExternalId)
				.ToArray();
			if (externalFaceIds.Any())
			{
				await FaceRecognitionService.ResetSubject(externalFaceIds);
				FaceRecognitionService.MonitorForFaceIdChanges(externalFaceIds);
			}
		}

		/// <summary>
		/// Involk the Command
		/// </summary>
		public override Task Redo()
		{
			// Reset the lists as they will be captured again in Execute()
			affectedFaces.Clear();
			// Cleared so a Redo does not append a second copy of each face and person, which Undo
			// would then apply twice.
			affectedSourcePeople.Clear();
			affectedSourcePeopleRequiringNewMainFace.Clear();

			return Execute();
		}

		/// <summary>
		/// Undo the Command
		/// </summary>
		public override async Task Undo()
		{
			List<string> externalFaceIds = new List<string>();
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			float minFaceQuality = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				// Enumerate the captured face state
				foreach (var trackedFace in affectedFaces)
				{
					// Find and remove any auto-created suggestions for the face during the execution()
					if (trackedFace.IsSuitableForRecognition(minFaceQuality))
					{
						var executionSuggestions = await suggestionService.GetSuggestionsForFace(trackedFace.Id);
						foreach (var suggestion in executionSuggestions)
						{
							// Suggestions created while the face was detached are removed and
							// their person is announced as changed.
							entityChangeTracker.AddModifiedPerson(suggestion.Person);
							entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
							await suggestionService.DeleteAsync(suggestion, immediateCommit: false);
							entityChangeTracker.DeleteSuggestion(suggestion);
						}
					}

					// If the face had a person associated with it, compensate
					if (trackedFace.PersonId != null)
					{
						// Update the reinsted face's person ID to it's original value
						var person = PeopleService.Find((long)trackedFace.PersonId);
						entityChangeTracker.AddModifiedPerson(person);
						// If the original person no longer exists the face stays detached, but its
						// image is still marked dirty below.
						if (person != null)
						{
							Face face = FaceService.Find(trackedFace.Id);
							face.PersonId = (long)trackedFace.PersonId;
							var externalFaceId = trackedFace.ExternalId;
							if (trackedFace.IsSuitableForRecognition(minFaceQuality))
							{
								// An unnamed person has no subject to set, so the face is only
								// reset; a named person gets the subject and the returned flag.
								if (string.IsNullOrEmpty(person.Name)) 
									await FaceRecognitionService.ResetSubject(new[] { externalFaceId });
								else 
									face.SuggestionCandidate = await faceTemplateService.SetSubjectForFaces(face, person);
								
								externalFaceIds.Add(externalFaceId);
							}
							await FaceService.UpdateAsync(face, immediateCommit: false);
							entityChangeTracker.AddModifiedFace(face);
						}

						// Mark the image as dirty so we do not need to parse the entire collection of faces
						if (trackedFace.NordetiaImageId != null)
							entityChangeTracker.AddImageWithDirtyMetadata((long)trackedFace.NordetiaImageId, Repository.Enums.MetadataSections.FaceRegions);
					}
				}

				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
			}

			// Set any changes to the thumbnail
			if (affectedSourcePeopleRequiringNewMainFace.Any())
			{
				using (IDbContextScope dbContext = DbContextScopeFactory.Create())
				{
					foreach (var affectedSourcePersonId in affectedSourcePeopleRequiringNewMainFace)
					{
						// Get the new thumbnail
						Person updatedPerson = await PeopleService.FindAsync(affectedSourcePersonId);
						var updatedThumbnailId = updatedPerson.ThumbnailId;
						// Get the thumbnail the person had prior to the execution()
						// E.G. Before disassociate was run
						var originalThumbnailId = this.affectedSourcePeople
							.Where(p => p.Id == affectedSourcePersonId).Select(p => p.ThumbnailId).FirstOrDefault();
						// If there is a difference between the existing thumbnail and pre-execute value,
						// revert the thumbnail id for the person
						if (updatedThumbnailId != null && originalThumbnailId != null && originalThumbnailId != updatedThumbnailId)
						{
							updatedPerson.ThumbnailId = (long)originalThumbnailId;
							await PeopleService.UpdateAsync(updatedPerson, immediateCommit: false);
							entityChangeTracker.UpdateModifiedPerson(updatedPerson);
						}
					}

					// Propagate DB context changes
					await dbContext.SaveChangesAsync();
				}
			}

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();
			if (externalFaceIds.Any()) FaceRecognitionService.MonitorForFaceIdChanges(externalFaceIds.ToArray());
		}
	}
}
