/*
 * Provides the shared state for undoable commands that act on face suggestions. Each constructor
 * looks up the given suggestions and snapshots the distinct people and images they reference,
 * reading inside a read-only database scope. CanUndo later re-reads those images and refuses the
 * undo if any has vanished or changed. GetDistinctFaceIdsToSubjects groups the faces' external ids
 * by person name. The services are resolved lazily from the MvvmCross IoC container and cached on
 * first use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Suggestions
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Nordetia.Core.Models;
	using Nordetia.Core.Services.Api;
	using Nordetia.Core.Services.Entities;
	using Nordetia.Repository.Models;

	public abstract class BaseSuggestionCommand : UndoableCommand
	{
		#region Fields

		private static NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Snapshots keyed by entity id and taken at construction; CanUndo compares the current
		/// store against affectedImages.
		/// </summary>
		protected Dictionary<long, NordetiaImage> affectedImages;
		protected Dictionary<long, Person> affectedPeople;
		protected List<TrackedSuggestion> trackedSuggestions;

		private IPeopleService _peopleService;
		private INordetiaImageService _nordetiaImageService;
		private ISuggestionService _suggestionService;
		private IFaceRecognitionService _faceRecognitionService;
		private IFaceService _faceService;

		#endregion

		#region Properties

		/// <summary>
		/// Each service property resolves from the container on first access and keeps the instance
		/// in its backing field for later calls.
		/// </summary>
		protected IPeopleService PeopleService => this._peopleService ?? (this._peopleService = MvvmCross.Mvx.IoCProvider.Resolve<IPeopleService>());

		protected INordetiaImageService NordetiaImageService => this._nordetiaImageService ?? (this._nordetiaImageService = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageService>());

		protected ISuggestionService SuggestionService => this._suggestionService ?? (this._suggestionService = MvvmCross.Mvx.IoCProvider.Resolve<ISuggestionService>());

		protected IFaceRecognitionService FaceRecognitionService => this._faceRecognitionService ?? (this._faceRecognitionService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceRecognitionService>());

		protected IFaceService FaceService => this._faceService ?? (this._faceService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceService>());

		#endregion

		#region Constructors

		public BaseSuggestionCommand(long suggestionId)
		{
			// InitializeFromIds replaces these empty dictionaries, so they only hold until that
			// call returns.
			this.affectedImages = new Dictionary<long, NordetiaImage>();
			this.affectedPeople = new Dictionary<long, Person>();

			this.InitializeFromIds(new[] { suggestionId });
		}

		public BaseSuggestionCommand(long[] suggestionIds)
		{
			this.affectedImages = new Dictionary<long, NordetiaImage>();
			this.affectedPeople = new Dictionary<long, Person>();

			this.InitializeFromIds(suggestionIds);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns one tuple per distinct person, in the order each PersonId first appears. For
		/// example, a person with faces A (ExternalId "x") and B (no ExternalId) gives (name,
		/// ["x"]). A person whose faces all lack an id still appears, with an empty array.
		/// </summary>
		protected List<System.Tuple<string, string[]>> GetDistinctFaceIdsToSubjects()
		{
			var result = new List<System.Tuple<string, string[]>>();

			using (var ctx = DbContextScopeFactory.CreateReadOnly())
			{
				var people = this.trackedSuggestions.Select(s => s.PersonId).Distinct();

				foreach (var personId in people)
				{
					// Assumes every person id was loaded at construction; the indexer throws if it
					// was not.
					var person = this.affectedPeople[personId];

					var ids = new List<string>();
					var matchingSuggestions = this.trackedSuggestions.Where(s => s.PersonId == personId).ToList();
					foreach (var suggestion in matchingSuggestions)
					{
						var face = this.FaceService.Find(suggestion.FaceId);
						// Faces that are missing or have a null or empty ExternalId are skipped,
						// not reported.
						var hasId = face != null && !string.IsNullOrEmpty(face.ExternalId);
						if (hasId)
						{
							ids.Add(face.ExternalId);
						}
					}

					result.Add(new System.Tuple<string, string[]>(person.Name, ids.ToArray()));
				}
			}

			return result;
		}

		/// <summary>
		/// A repeated id adds the same suggestion twice, but the Distinct calls below keep the
		/// people and image lookups to one entry per id.
		/// </summary>
		private void InitializeFromIds(long[] suggestionIds)
		{
			this.trackedSuggestions = new List<TrackedSuggestion>();

			using (var ctx = DbContextScopeFactory.CreateReadOnly())
			{
				foreach (var suggestionId in suggestionIds)
				{
					this.trackedSuggestions.Add(NordetiaDataProvider.Suggestions[suggestionId]);
				}

				var affectedPeopleIds = this.trackedSuggestions.Select(s => s.PersonId).Distinct();
				this.affectedPeople = this.DictionaryOfAffectedPeople(affectedPeopleIds.ToArray());

				var affectedImageIds = this.trackedSuggestions.Select(s => s.NordetiaImageId).Distinct();
				this.affectedImages = this.DictionaryOfAffectedImages(affectedImageIds.ToArray());
			}
		}

		private Dictionary<long, Person> DictionaryOfAffectedPeople(long[] personIds)
		{
			var affectedPeople = new Dictionary<long, Person>();

			// Ids with no matching entity are simply absent from the dictionary, so later lookups
			// must not assume every requested id is a key.
			foreach (var person in this.PeopleService.GetQueryable().Where(p => personIds.Contains(p.Id)))
			{
				affectedPeople.Add(person.Id, person);
			}

			return affectedPeople;
		}

		private Dictionary<long, NordetiaImage> DictionaryOfAffectedImages(long[] imageIds)
		{
			var affectedImages = new Dictionary<long, NordetiaImage>();

			foreach (var image in this.NordetiaImageService.GetQueryable().Where(p => imageIds.Contains(p.Id)))
			{
				affectedImages.Add(image.Id, image);
			}

			return affectedImages;
		}

		/// <summary>
		/// Only images are checked. Undo is refused if an image has been deleted, its PixelHash
		/// differs or its Status differs from the snapshot.
		/// </summary>
		public override Task<bool> CanUndo()
		{
			var affectedPeopleIds = this.affectedPeople.Keys.ToArray();

			var affectedImageIds = this.affectedImages.Keys.ToArray();
			Dictionary<long, NordetiaImage> currentImages = null;

			// A fresh scope makes sure the current stored state is read rather than the objects
			// held in the snapshot.
			using (var ctx = DbContextScopeFactory.CreateReadOnly())
			{
				currentImages = this.DictionaryOfAffectedImages(affectedImageIds);
			}

			foreach (var imageId in affectedImageIds)
			{
				if (!currentImages.ContainsKey(imageId))
				{
					return Task.FromResult(false);
				}

				var originalImage = this.affectedImages[imageId];
				var laterImage = currentImages[imageId];

				// Only this case is logged; a missing image or a status change returns false
				// without logging.
				if (originalImage.PixelHash != laterImage.PixelHash)
				{
					_logger.Info("Cannot undo suggestion command because NordetiaImage has been altered.");
					return Task.FromResult(false);
				}

				if (originalImage.Status != laterImage.Status)
				{
					return Task.FromResult(false);
				}
			}

			return Task.FromResult(true);
		}

		#endregion
	}
}
