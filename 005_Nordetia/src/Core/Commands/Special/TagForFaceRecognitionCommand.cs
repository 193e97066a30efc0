/*
 * Undoable command that assigns one person as the recognition subject for a fixed set of tracked
 * faces. Execute looks up the person from the first face's PersonId, sets that subject on every
 * face inside a database scope, saves, then publishes the tracked changes and adds the faces'
 * external ids to the monitor list. Undo clears SuggestionCandidate on each stored face that
 * matches an external id, saves and publishes the same way, then deletes those ids from the
 * recognition service. Redo simply runs Execute again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Special
{
	public class TagForFaceRecognitionCommand : UndoableCommand
	{
		private IFaceTemplateService _faceTemplateService;
		private TrackedFace[] _faces;

		private readonly IFaceService _faceService;
		private readonly IFaceRecognitionService _faceRecognitionService;
		private readonly IPeopleService _peopleService;

		private static ILogger logger = LogManager.GetCurrentClassLogger();

		public TagForFaceRecognitionCommand(List<TrackedFace> trackedFaces)
		{
			// ToArray snapshots the caller's list, so later edits to that list do not change what
			// Undo reverts.
			_faces = trackedFaces.ToArray();
			_faceService = Mvx.IoCProvider.Resolve<IFaceService>();
			_faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
			_faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
			_peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
		}

		public override async Task<bool> CanUndo()
		{
			return await Task.FromResult(true);
		}

		public override async Task Execute()
		{
			var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (var dbContext = DbContextScopeFactory.Create())
			{
				//get first person id
				var personId = _faces.Select(x => x.PersonId).FirstOrDefault();
				var person = await _peopleService.FindAsync(personId);
				await _faceTemplateService.SetSubjectForFaces(_faces, person, true);
				await dbContext.SaveChangesAsync();
			}

			// Publishing happens after the scope is disposed, so only saved changes are pushed.
			await tracker.PublishChangesToDataProvider();
			AddExternalFacesToMonitorList(_faces.Select(x => x.ExternalId).ToArray());
		}

		public override Task Redo()
		{
			return Execute();
		}

		public override async Task Undo()
		{
			var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			var faceIds = _faces.Select(x => x.ExternalId).ToArray();
			using (var dbContext = DbContextScopeFactory.Create())
			{
				foreach (var id in faceIds)
				{
					var face = _faceService.GetFaceWithExternalId(id);
					var isFacesEmpty = face == null;

					// A face with no local match is logged and skipped, so the remaining faces are
					// still reverted.
					if (isFacesEmpty)
					{
						logger.Warn(@"External Face Id: " + id + @" and face is null");
						continue;
					}

					face.SuggestionCandidate = false;
					tracker.AddModifiedFace(face);
					_faceService.Update(face);
				}

				await dbContext.SaveChangesAsync();
			}

			await tracker.PublishChangesToDataProvider();
			AddExternalFacesToMonitorList(faceIds);
			// The remote deletes use the full id list, including ids skipped above, and run only
			// after the local save and publish.
			await _faceRecognitionService.DeleteSubjects(faceIds);
			await _faceRecognitionService.DeleteFaces(faceIds);
		}
	}
}
