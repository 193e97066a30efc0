/*
 * Entity for one face region found on an image. It holds a pixel rectangle in X, Y, Width and
 * Height plus a rotation and a source. It has optional links to a person, a thumbnail and a
 * suggestion. Flags mark suggestion candidacy, saved-for-later and deletion. Key exposes Id for
 * IKeyedEntity.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public class Face : IKeyedEntity<long>
	{
		public long Key => Id;

		/// <summary>
		/// Nullable, so a face row may exist with no image attached.
		/// </summary>
		public long? NordetiaImageId { get; set; }
		public NordetiaImage NordetiaImage { get; set; }

		public long Id { get; set; }
		public string ExternalId { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public float Rotation { get; set; }
		public FaceSource Source { get; set; }

		//[Optional]
		public long? PersonId { get; set; }
		public Person Person { get; set; }

		//[Optional]
		public long? ThumbnailId { get; set; }

		public System.DateTime CreatedOn { get; set; }

		//[Optional]
		public Suggestion Suggestion { get; set; }

		//[Optional]
		public float? Quality { get; set; }

		//[Default = false]
		public bool SuggestionCandidate { get; set; } = false;

		//[Default = false]
		public bool SavedForLater { get; set; }

		//[Default = false]
		public bool Deleted { get; set; }
	}
}
