/*
 * Holds what is gathered about one image for import, such as its file location, content hash,
 * location data, faces, tags and text, as plain settable properties with no validation, so any of
 * them may be left null.
 */
using System.Collections.Generic;
using System.IO;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import
{
	public class ImportableImage
	{
		public string Path { get; set; }
		public ImageAttributes ImageAttributes { get; set; }

		public byte[] Hash { get; set; }

		public List<MetadataFaceRegion> FaceRegions { get; set; }
		public GpsPosition GpsPosition { get; set; }

		public Address AddressOfLocationShown { get; set; }

		public TagList Tags { get; set; }
		public string Description { get; set; }

	}
}
