/*
 * Classes mirroring the JSON sidecar files in a Google Takeout export, bound by Newtonsoft.Json
 * through each JsonProperty name, plus GoogleTakeoutPhotoFile, which pairs a photo path with its
 * sidecar path, parsed metadata and album name. Reference-typed properties start as null despite
 * their non-nullable types, so any key absent from the JSON leaves its property null and readers
 * must check before use.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Nordetia.Core.Services.Import
{
    public class GoogleTakeoutMetadata
    {
        [JsonProperty("title")]
        public string Title { get; set; } = null!;

        [JsonProperty("description")]
        public string Description { get; set; } = null!;

        /// <summary>
        /// Kept as a string, so any count in it has to be parsed by the caller.
        /// </summary>
        [JsonProperty("imageViews")]
        public string ImageViews { get; set; } = null!;

        /// <summary>
        /// Both time objects hold their values as strings; turning Timestamp into a date is left to
        /// callers.
        /// </summary>
        [JsonProperty("creationTime")]
        public GoogleTakeoutCreationTime CreationTime { get; set; } = null!;

        [JsonProperty("photoTakenTime")]
        public GoogleTakeoutPhotoTakenTime PhotoTakenTime { get; set; } = null!;

        [JsonProperty("geoData")]
        public GoogleTakeoutGeoData GeoData { get; set; } = null!;

        /// <summary>
        /// The same shape serves geoData and geoDataExif, so both locations are read the same way.
        /// </summary>
        [JsonProperty("geoDataExif")]
        public GoogleTakeoutGeoData GeoDataExif { get; set; } = null!;

        [JsonProperty("people")]
        public List<GoogleTakeoutPerson> People { get; set; } = null!;

        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = null!;

        [JsonProperty("albums")]
        public List<string> Albums { get; set; } = null!;

        [JsonProperty("url")]
        public string Url { get; set; } = null!;

        [JsonProperty("googlePhotosOrigin")]
        public GoogleTakeoutGooglePhotosOrigin GooglePhotosOrigin { get; set; } = null!;
    }

    public class GoogleTakeoutCreationTime
    {
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = null!;

        [JsonProperty("formatted")]
        public string Formatted { get; set; } = null!;
    }

    public class GoogleTakeoutPhotoTakenTime
    {
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = null!;

        [JsonProperty("formatted")]
        public string Formatted { get; set; } = null!;
    }

    public class GoogleTakeoutGeoData
    {
        /// <summary>
        /// These doubles default to 0 when a key is missing, so an absent coordinate reads the same
        /// as a real 0.
        /// </summary>
        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        [JsonProperty("longitude")]
        public double Longitude { get; set; }

        [JsonProperty("altitude")]
        public double Altitude { get; set; }

        [JsonProperty("latitudeSpan")]
        public double LatitudeSpan { get; set; }

        [JsonProperty("longitudeSpan")]
        public double LongitudeSpan { get; set; }
    }

    /// <summary>
    /// Only the name of each person is bound; any other fields in a people entry are ignored.
    /// </summary>
    public class GoogleTakeoutPerson
    {
        [JsonProperty("name")]
        public string Name { get; set; } = null!;
    }

    /// <summary>
    /// FromDefaultFolder defaults to false when the key is missing.
    /// </summary>
    public class GoogleTakeoutGooglePhotosOrigin
    {
        [JsonProperty("mobileUpload")]
        public GoogleTakeoutMobileUpload MobileUpload { get; set; } = null!;

        [JsonProperty("fromDefaultFolder")]
        public bool FromDefaultFolder { get; set; }
    }

    public class GoogleTakeoutMobileUpload
    {
        [JsonProperty("deviceFolder")]
        public GoogleTakeoutDeviceFolder DeviceFolder { get; set; } = null!;

        [JsonProperty("deviceType")]
        public string DeviceType { get; set; } = null!;
    }

    public class GoogleTakeoutDeviceFolder
    {
        [JsonProperty("localFolderName")]
        public string LocalFolderName { get; set; } = null!;
    }

    /// <summary>
    /// Represents a photo file from Google Takeout with metadata
    /// </summary>
    public class GoogleTakeoutPhotoFile
    {
        /// <summary>
        /// PhotoFilePath and JsonFilePath point to the image and to the sidecar whose parsed
        /// content Metadata holds.
        /// </summary>
        public string PhotoFilePath { get; set; } = null!;
        public string JsonFilePath { get; set; } = null!;
        public GoogleTakeoutMetadata Metadata { get; set; } = null!;
        public string AlbumName { get; set; } = null!;
    }
}
