/*
 * Carries one image through import, holding its path, attributes, hash and the metadata to store
 * with it: face regions, GPS position, address, tags, description and person names.
 * Reference-typed members start null.
 */
using System.Collections.Generic;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Imaging;

namespace Nordetia.Core.Services.Import
{
    public class ImportableImage
    {
        public string Path { get; set; } = null!;
        public ImageAttributes ImageAttributes { get; set; }
        public byte[] Hash { get; set; } = null!;
        public List<MetadataFaceRegion> FaceRegions { get; set; } = null!;
        public GpsPosition GpsPosition { get; set; } = null!;
        public Address AddressOfLocationShown { get; set; } = null!;
        public TagList Tags { get; set; } = null!;
        public string Description { get; set; } = null!;
        public List<string> GoogleTakeoutPeopleNames { get; set; } = null!;
    }
}
