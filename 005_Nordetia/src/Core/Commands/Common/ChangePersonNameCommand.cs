/*
 * Renames a person in the database and marks each image holding that person's faces as having
 * dirty face-region metadata. If any of those faces are tracked by the external face recognition
 * service, it also renames the subject there. It then publishes the changes to the data provider
 * and refreshes the recently-used people list. Execute stores the tracked person and faces in
 * fields that Undo reads later, so Undo needs a prior Execute. The database save happens before
 * the external rename, so if that call fails, the database change is already committed.
 */
namespace Nordetia.Core.Commands.Common
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using EntityFrameworkCore.DbContextScope;
	using MvvmCross;
	using NLog;
	using Repository.Enums;
	using Repository.Models;
	using Services.Entities;
	using Services.Entities.Interfaces;
	using Services.FileProcessing;
	using Models;

	public class ChangePersonNameCommand : BaseUndoableImagingCommand
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Captured by Execute before the rename; Undo restores the person's name from this
		/// object's Name.
		/// </summary>
		private TrackedPerson _person;
		/// <summary>
		/// Snapshot of the person's faces at Execute time; Undo reuses it, and Redo recaptures it
		/// through Execute.
		/// </summary>
		private IList<TrackedFace> _faces;

		private readonly IRecentlyUsedPeopleService _recentlyUsedPeopleService;
		private readonly IFaceTemplateService _faceTemplateService;

		private readonly long _personId;
		private readonly string _newName;
	
		public ChangePersonNameCommand(long personId, string newName)
		{
			_recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
			_faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();

			_personId = personId;
			_newName = newName;
		}

		public override async Task Execute()
		{
			Logger.Debug("============= CHANGE PERSON NAME START ===========");

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("Changing name to {Name}, personId: {PersonId}...", _personId, _newName);
			}

			var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (var dbContextScope = DbContextScopeFactory.Create())
			{
				_person = NordetiaDataProvider.People[_personId];

				var person = await PeopleService.FindAsync(_personId);

				person.Name = _newName;

				await PeopleService.UpdateAsync(person);
				changeTracker.AddModifiedPerson(person);

				_faces = NordetiaDataProvider.Faces.Values.Where(a => a.PersonId == _personId).ToList();

				// Every face here must have a NordetiaImageId; .Value throws on a face without
				// one.
				SetAffectedImages(_faces.Select(a => a.NordetiaImageId.Value).Distinct().ToArray());

				foreach (var face in _faces)
				{
					changeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
				}

				await dbContextScope.SaveChangesAsync();
			}

			var apiTrackedFaces = GetApiTrackedFaces(_faces);

			// Only faces known to the external service need the remote rename; RenameSubject takes
			// the old name first, then the new one.
			if (apiTrackedFaces.Any())
			{
				await FaceRecognitionService.RenameSubject(_person.Name, _newName);
				AddExternalFacesToMonitorList(apiTrackedFaces.Select(a => a.ExternalId).ToArray());
			}

			await changeTracker.PublishChangesToDataProvider();

			// Removing before adding replaces the entry so it carries the new name.
			_recentlyUsedPeopleService.RemovePerson(_personId);
			_recentlyUsedPeopleService.AddPerson(_personId, _newName);
		}
		
		public override async Task Redo()
		{
			// Rerunning Execute re-reads the person, so _person and _faces are refreshed each
			// time.
			await Execute();
		}

		
		public override async Task Undo()
		{
			var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (var dbContextScope = DbContextScopeFactory.Create())
			{
				var person = await PeopleService.FindAsync(_personId);


				person.Name = _person.Name;

				await PeopleService.UpdateAsync(person);
				changeTracker.AddModifiedPerson(person);

				await dbContextScope.SaveChangesAsync();
			}

			var apiTrackedFaces = GetApiTrackedFaces(_faces);
			var facesNotApiTracked = GetFacesNotApiTracked(_faces);

			if (apiTrackedFaces.Any())
			{
				// Arguments are swapped compared with Execute, which renames the subject back.
				await FaceRecognitionService.RenameSubject(_newName, _person.Name);
				AddExternalFacesToMonitorList(apiTrackedFaces.Select(a => a.ExternalId).ToArray());
			}

			// The dirty-metadata marks come after the save, inside a read-only scope, unlike
			// Execute where they share the write scope.
			using (DbContextScopeFactory.CreateReadOnly())
			{
				foreach (var face in _faces)
				{
					changeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
				}
			}

			await changeTracker.PublishChangesToDataProvider();
		}
	}
}
