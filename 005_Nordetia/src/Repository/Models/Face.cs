/*
 * Holds one detected face region as a plain data object: its rectangle and rotation in an image,
 * its source, optional links to an image, a person and a thumbnail, a suggestion, a quality score
 * and three state flags. Every property reads or writes its backing field directly, with no
 * checks, so the object keeps no invariant of its own. Key returns Id, so the class can be used
 * wherever an IKeyedEntity<long> is expected.
 */
namespace Nordetia.Repository.Models
{
	using System;

	public class Face : IKeyedEntity<long>
	{
		private long _id;

		private string _externalId;

		private int _x;

		private int _y;

		private int _width;

		private int _height;

		private float _rotation;

		private FaceSource _source;

		private long? _nordetiaImageId;

		private NordetiaImage _nordetiaImage;

		private long? _personId;

		private Person _person;

		private long? _thumbnailId;

		private DateTime _createdOn;

		private Suggestion _suggestion;

		private float? _quality;

		private bool _savedForLater;

		private bool _deleted;

		private bool _suggestionCandidate;

		/// <summary>
		/// Only SuggestionCandidate is set here, to its default. A new face therefore has Id 0,
		/// null links and null Quality.
		/// </summary>
		public Face()
		{
			_suggestionCandidate = false;
		}

		public long Key
		{
			get => Id;
		}

		public long Id
		{
			get
			{
				return _id;
			}

			set
			{
				_id = value;
			}
		}

		public string ExternalId
		{
			get
			{
				return _externalId;
			}

			set
			{
				_externalId = value;
			}
		}

		/// <summary>
		/// X, Y, Width and Height accept any int, including zero or negative values. Nothing here
		/// checks that the rectangle is non-empty or lies inside the image.
		/// </summary>
		public int X
		{
			get
			{
				return _x;
			}

			set
			{
				_x = value;
			}
		}

		public int Y
		{
			get
			{
				return _y;
			}

			set
			{
				_y = value;
			}
		}

		public int Width
		{
			get
			{
				return _width;
			}

			set
			{
				_width = value;
			}
		}

		public int Height
		{
			get
			{
				return _height;
			}

			set
			{
				_height = value;
			}
		}

		public float Rotation
		{
			get
			{
				return _rotation;
			}

			set
			{
				_rotation = value;
			}
		}

		public FaceSource Source
		{
			get
			{
				return _source;
			}

			set
			{
				_source = value;
			}
		}

		/// <summary>
		/// NordetiaImageId and NordetiaImage are set independently. Nothing here keeps them in step, so
		/// callers must update both or rely on Entity Framework Core to fix up the pair.
		/// </summary>
		public long? NordetiaImageId
		{
			get
			{
				return _nordetiaImageId;
			}

			set
			{
				_nordetiaImageId = value;
			}
		}

		public NordetiaImage NordetiaImage
		{
			get
			{
				return _nordetiaImage;
			}

			set
			{
				_nordetiaImage = value;
			}
		}

		public long? PersonId
		{
			get
			{
				return _personId;
			}

			set
			{
				_personId = value;
			}
		}

		public Person Person
		{
			get
			{
				return _person;
			}

			set
			{
				_person = value;
			}
		}

		public long? ThumbnailId
		{
			get
			{
				return _thumbnailId;
			}

			set
			{
				_thumbnailId = value;
			}
		}

		public DateTime CreatedOn
		{
			get
			{
				return _createdOn;
			}

			set
			{
				_createdOn = value;
			}
		}

		public Suggestion Suggestion
		{
			get
			{
				return _suggestion;
			}

			set
			{
				_suggestion = value;
			}
		}

		/// <summary>
		/// A null Quality means no score is held, which is different from a score of 0.
		/// </summary>
		public float? Quality
		{
			get
			{
				return _quality;
			}

			set
			{
				_quality = value;
			}
		}

		public bool SavedForLater
		{
			get
			{
				return _savedForLater;
			}

			set
			{
				_savedForLater = value;
			}
		}

		/// <summary>
		/// Setting Deleted only changes the flag. It does not clear PersonId, Suggestion or any
		/// other link.
		/// </summary>
		public bool Deleted
		{
			get
			{
				return _deleted;
			}

			set
			{
				_deleted = value;
			}
		}

		public bool SuggestionCandidate
		{
			get
			{
				return _suggestionCandidate;
			}

			set
			{
				_suggestionCandidate = value;
			}
		}
	}
}
