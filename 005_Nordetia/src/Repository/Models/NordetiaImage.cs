/*
 * Holds one image record: pixel size, file size, pixel hash, orientation, processing and metadata
 * counters, GPS coordinates, address, text and status, plus its files, faces, suggestions and
 * keyword links. The constructor gives each collection an empty HashSet, so a new instance can
 * take children without null checks. SetImageDate merges an incoming date into ImageDate, and a
 * flag decides whether the stored time of day survives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
    public class NordetiaImage
    {
        public NordetiaImage()
        {
            Faces = new HashSet<Face>();
            Suggestions = new HashSet<Suggestion>();
            ImageFiles = new HashSet<ImageFile>();
            NordetiaImageKeywords = new HashSet<NordetiaImageKeyword>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public ImageFileType Type { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long FileSize { get; set; }
        public string PixelHash { get; set; }
        public int ExifOrientation { get; set; }
        public DateTime? ImageDate { get; set; }
        public int Version { get; set; }
        public int Processed { get; set; }
        public DateTime? ProcessedDate { get; set; }
        public int MetadataVersion { get; set; }
        public int MetadataProcessed { get; set; }
        public MetadataSections DirtyMetadataSections { get; set; }
        public DateTime? ImageMetadataDate { get; set; }
        /// <summary>
        /// The attribute maps this property to the column GpsLatLocationCreated, and the one on the
        /// longitude below does the same with GpsLonLocationCreated.
        /// </summary>
        [Column("GpsLatLocationCreated")]
        public double? GpsLatLocation { get; set; }
        [Column("GpsLonLocationCreated")]
        public double? GpsLonLocation { get; set; }
        public string AddressCountry { get; set; }
        public string AddressRegion { get; set; }
        public string AddressCity { get; set; }
        public string AddressLine { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public NordetiaImageStatus Status { get; set; }
        public DateTime CreatedOn { get; set; }

        public ICollection<ImageFile> ImageFiles { get; set; }
        public ICollection<Face> Faces { get; set; }
        public ICollection<Suggestion> Suggestions { get; set; }
        public ICollection<NordetiaImageKeyword> NordetiaImageKeywords { get; set; }

        public void SetImageDate(DateTime? newDateTime,bool updateImageTimes)
        {
            // With the flag off, only the calendar day of newDateTime is used, and a null still
            // clears ImageDate.
            if(!updateImageTimes)
            {
                if(!newDateTime.HasValue)
                {
                    ImageDate = null;
                }
                else
                {
                    if(ImageDate.HasValue)
                    {
                        var newdate = newDateTime.Value;
                        var oldTime = ImageDate.Value;
                        // Keeps the stored time of day: a stored 14:30:05.250 stays 14:30:05.250
                        // while year, month and day come from newDateTime; ticks finer than a
                        // millisecond are dropped.
                        ImageDate = new DateTime(newdate.Year, newdate.Month, newdate.Day, oldTime.Hour, oldTime.Minute, oldTime.Second, oldTime.Millisecond);
                    }
                    else
                    {
                        var newdate = newDateTime.Value;
                        // With no stored date there is no time to keep, so the result is midnight.
                        ImageDate = new DateTime(newdate.Year, newdate.Month, newdate.Day,0,0,0,0);
                    }
                }
            }
            else
            {
                // With the flag on, date and time are replaced exactly as given, null included.
                ImageDate = newDateTime;
            }
        }
    }
}
