/*
 * Deletes a set of people by id and keeps enough state to reverse the deletion. Execute works
 * inside one database scope: for each person it removes their suggestions, then either deletes
 * their faces or unlinks them from the person, and marks the face-region metadata of each face's
 * image as dirty. After saving, it updates the face recognition service for faces that service
 * tracks. Undo re-adds the recorded people, then re-adds the faces or restores their person links,
 * and reassigns recognition subjects. Redo clears the recorded state and runs Execute again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Products.Poi.Commands;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{

	public class DeletePeopleCommand : BaseUndoableImagingCommand
	{
		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Snapshots taken from the data provider before anything changes. Execute fills them and
		/// Undo rebuilds entities from them, so Undo only has data after Execute has run.
		/// </summary>
		private readonly List<TrackedPerson> deletedPeople;
		private readonly List<TrackedFace> affectedFaces;

		private readonly ISuggestionService suggestionService;
		private readonly IFaceTemplateService templateService;
		private readonly IRecentlyUsedPeopleService recentlyUsedPeopleService;

		private readonly long[] peopleIds;
		/// <summary>
		/// Chooses whether faces are deleted or only unlinked. Undo reads the same flag to choose
		/// between re-adding faces and restoring their person ids.
		/// </summary>
		private readonly bool deleteFaces;

		public DeletePeopleCommand(long[] peopleIds, bool deleteFaces)
		{
			this.deletedPeople = new List<TrackedPerson>();
			this.affectedFaces = new List<TrackedFace>();
			recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
			suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
			templateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();

			this.peopleIds = peopleIds;
			this.deleteFaces = deleteFaces;
		}

		public override async Task Execute()
		{
			Log.Debug($"Executing deletion command");
			if (Log.IsDebugEnabled)
			{
				Log.Debug<bool, string>("Delete faces = {0}, People IDs = {1}", deleteFaces, string.Join(", ", peopleIds));
			}

			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (var scope = DbContextScopeFactory.Create())
			{
				foreach (var personId in peopleIds)
				{
					var personDb = await PeopleService.FindAsync(personId);
					// The snapshot comes from the data provider rather than from personDb, so Undo
					// can recreate the person with ToPerson.
					var trackedPerson = NordetiaDataProvider.People[personId];
					deletedPeople.Add(trackedPerson);

					entityChangeTracker.AddModifiedPerson(personDb);
					entityChangeTracker.AddOrphanedPersonId(personId);

					// Suggestions get removed because their person was removed.
					var suggestions = await this.suggestionService.GetAllSuggestionsForPerson(personId);
					foreach (var suggestion in suggestions)
					{
						await suggestionService.DeleteAsync(suggestion);
						entityChangeTracker.DeleteSuggestion(suggestion);
					}

					var faces = await FaceService.GetFacesByPerson(personId);
					foreach (var face in faces)
					{
						// Keep a record of affected faces
						affectedFaces.Add(NordetiaDataProvider.Faces[face.Id]);
						// In both branches the face snapshot was recorded above with its original
						// PersonId, which Undo relies on.
						if (deleteFaces)
						{
							await FaceService.DeleteAsync(face);
							entityChangeTracker.DeleteFace(face);
						}
						else
						{
							// Disassociate this face with the person
							face.PersonId = null;
							face.SuggestionCandidate = false;
							await FaceService.UpdateAsync(face);
							entityChangeTracker.AddModifiedFace(face);
						}
						entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
					}

					recentlyUsedPeopleService.RemovePerson(trackedPerson.Id);
				}
				// One save commits the changes for every person in the loop together.
				await scope.SaveChangesAsync();
			}
			
			// Image ids are deduplicated. For example, faces on images 7, 7 and 9 give [7, 9].
			SetAffectedImages(affectedFaces.Select(f => f.NordetiaImageId.Value).Distinct().ToArray());

			// Only faces known to the recognition service are sent there. Deleted faces are
			// removed from it, while unlinked faces have their subject reset and are added to the
			// monitor list.
			var trackedFaces = GetApiTrackedFaces(affectedFaces);
			if (trackedFaces.Any())
			{
				if (deleteFaces)
				{
					var faceApiIds = trackedFaces.Select(tf => tf.ExternalId).ToArray();
					await FaceRecognitionService.DeleteFaces(faceApiIds);
				}
				else
				{
					var ids = trackedFaces.Select(tf => tf.ExternalId).ToArray();
					await FaceRecognitionService.ResetSubject(ids);
					AddExternalFacesToMonitorList(ids);
				}
			}

			await entityChangeTracker.PublishChangesToDataProvider();
		}

		public override Task Redo()
		{
			// Execute appends to both lists, so without clearing them a later Undo would re-add
			// duplicate people and faces.
			this.deletedPeople.Clear();
			this.affectedFaces.Clear();
			return Execute();
		}

		public override async Task Undo()
		{
			Log.Debug("Undoing deletion command");
			if (Log.IsDebugEnabled)
			{
				Log.Debug("People IDs = {0}", string.Join(", ", peopleIds));
			}

			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			// Built from the pre-deletion snapshots, so each face's PersonId still names the
			// deleted person.
			var trackedFaces = GetApiTrackedFaces(affectedFaces);
			var facesNotTracked = GetFacesNotApiTracked(affectedFaces);
			var minimumQualityScore = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
			using (var scope = DbContextScopeFactory.Create())
			{
				foreach (var deletedPerson in deletedPeople)
				{
					var person = deletedPerson.ToPerson();
					await PeopleService.AddAsync(person);
					entityChangeTracker.AddNewPerson(person);
				}

				// If delete faces was true, they need to be re-added. If delete faces was false, they
				// need to have their person IDs reset.
				foreach (var affectedFace in affectedFaces)
				{
					Face face = null;
					if (deleteFaces)
					{
						// The face is rebuilt from its snapshot, with Deleted cleared so it is
						// live again.
						face = affectedFace.ToFace();
						face.Deleted = false;
						face.SuggestionCandidate = false;
						FaceService.Add(face);
						entityChangeTracker.AddNewFace(face);
					}
					else
					{
						face = FaceService.Find(affectedFace.Id);
						// Restores the link from the snapshot, because Execute set PersonId to
						// null.
						face.PersonId = affectedFace.PersonId;
						face.SuggestionCandidate = false;
						FaceService.Update(face);
						entityChangeTracker.AddModifiedFace(face);
					}
					if (face.NordetiaImageId.HasValue)
					{
						entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
					}
				}

				await scope.SaveChangesAsync();
			}

			if (trackedFaces.Any())
			{
				// Groups the tracked faces by their original person. For example, faces of persons
				// 4, 4 and 5 give the ids 4 and 5.
				var personIds = trackedFaces
					.Where(tf => tf.PersonId.HasValue)
					.Select(tf => tf.PersonId.Value)
					.Distinct();

				foreach (var personId in personIds)
				{
					var person = deletedPeople.FirstOrDefault(p => p.Id == personId);
					var personAffectedFaces = trackedFaces.Where(af => af.PersonId.HasValue && af.PersonId.Value == personId).ToArray();
					var faceExternalIds = personAffectedFaces.Select(tf => tf.ExternalId).ToArray();
					// Only faces that pass IsSuitableForRecognition with the configured minimum
					// quality score are given a subject, but every face of the person is
					// monitored.
					var suitableFaces = personAffectedFaces.Where(f => f.IsSuitableForRecognition(minimumQualityScore)).ToArray();

					if (suitableFaces.Any())
					{
						await templateService.SetSubjectForFaces(suitableFaces, person.Id, false);
					}
					AddExternalFacesToMonitorList(faceExternalIds);
				}
			}
			// Runs after the database save, so the data provider receives changes that are already
			// committed.
			await entityChangeTracker.PublishChangesToDataProvider();
		}
	}
}
