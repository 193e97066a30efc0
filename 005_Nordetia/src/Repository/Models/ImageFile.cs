/*
 * Describes one file in a library and the image it belongs to, as get/set properties over private
 * fields with no checks. Unlike Face and Keyword, it has no Key property and does not implement
 * IKeyedEntity<long>.
 */
namespace Nordetia.Repository.Models
{
using System;

	public class ImageFile
	{
		private long _id;

		private long _libraryId;

		private Library _library;

		private string _name;

		private string _path;

		private DateTime _fileCreationTimeUtc;

		private DateTime _fileLastWriteTimeUtc;

		/// <summary>
		/// The sidecar write time and LastScannedDate are nullable, so null can mean there is no
		/// value. The two file times always hold a value: a new instance has DateTime.MinValue in
		/// them until they are assigned.
		/// </summary>
		private DateTime? _sidecarFileLastWriteTimeUtc;

		private DateTime? _lastScannedDate;

		private long _nordetiaImageId;

		private NordetiaImage _nordetiaImage;

		public ImageFile()
		{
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

		public long LibraryId
		{
			get
			{
				return _libraryId;
			}

			set
			{
				_libraryId = value;
			}
		}

		public Library Library
		{
			get
			{
				return _library;
			}

			set
			{
				_library = value;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}

			set
			{
				_name = value;
			}
		}

		/// <summary>
		/// Name and Path are stored separately. Nothing keeps Name matching the last part of Path.
		/// </summary>
		public string Path
		{
			get
			{
				return _path;
			}

			set
			{
				_path = value;
			}
		}

		public DateTime FileCreationTimeUtc
		{
			get
			{
				return _fileCreationTimeUtc;
			}

			set
			{
				_fileCreationTimeUtc = value;
			}
		}

		public DateTime FileLastWriteTimeUtc
		{
			get
			{
				return _fileLastWriteTimeUtc;
			}

			set
			{
				_fileLastWriteTimeUtc = value;
			}
		}

		public DateTime? SidecarFileLastWriteTimeUtc
		{
			get
			{
				return _sidecarFileLastWriteTimeUtc;
			}

			set
			{
				_sidecarFileLastWriteTimeUtc = value;
			}
		}

		public DateTime? LastScannedDate
		{
			get
			{
				return _lastScannedDate;
			}

			set
			{
				_lastScannedDate = value;
			}
		}

		/// <summary>
		/// NordetiaImageId is a non-nullable long, unlike the nullable link on Face, so every file row
		/// refers to an image.
		/// </summary>
		public long NordetiaImageId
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
	}
}
