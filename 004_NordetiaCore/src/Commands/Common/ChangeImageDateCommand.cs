/*
 * Sets the date taken on a set of images, either to one given date and precision or by promoting
 * each image's own stored main or alternate date, and can restore the earlier values. Execute
 * loads each image in one database scope. It keeps the old date, precision, discrepancy flag and
 * alternate date in four dictionaries keyed by id, writes the new date, clears the discrepancy and
 * alternate date, and queues DateTimeTaken metadata. After a single save it reports the affected
 * images and publishes. Undo replays the four dictionaries in a forced new scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Common
{
    public class ChangeImageDateCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private DateTime? imageDate;
        private DatePrecision precision;
        private Dictionary<long, DateTime?> previousImageDates = [];
        private Dictionary<long, DatePrecision?> previousPrecisions = [];
        private Dictionary<long, bool> previousHasDateDiscrepancy = [];
        private Dictionary<long, DateTime?> previousAlternateImageDates = [];
        private List<long> imageIds = [];
        private INordetiaImageService nordetiaImageService;
        private bool updateImageTimes;
        /// <summary>
        /// Set only by the second constructor; when true, Execute ignores imageDate and precision
        /// and reads each image's own stored value.
        /// </summary>
        private readonly bool resolveStoredDates;
        private readonly bool useAlternateDate;

        public ChangeImageDateCommand(DateTime? imageDate, DatePrecision precision, List<long> imageIds) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.imageDate = imageDate;
            this.precision = precision;
            this.imageIds.AddRange(imageIds.Distinct());
            // Counts the list as passed. One id, or full date-and-time precision, makes the flag
            // given to SetImageDate true. For example, three ids with DateOnly give false, while
            // one id with DateOnly gives true.
            updateImageTimes = (imageIds.Count == 1) || (precision == DatePrecision.FullDateTime);
        }

        public ChangeImageDateCommand(List<long> imageIds, bool useAlternateDate) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.imageIds.AddRange(imageIds.Distinct());
            // This form takes no date: Execute reads each image's ImageDate, or its
            // AlternateImageDate when useAlternateDate is set, and the flag for SetImageDate is
            // always true.
            resolveStoredDates = true;
            this.useAlternateDate = useAlternateDate;
            updateImageTimes = true;
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    if (image != null)
                    {
                        DateTime? chosenDate;
                        DatePrecision chosenPrecision;

                        if (resolveStoredDates)
                        {
                            chosenDate = useAlternateDate ? image.AlternateImageDate : image.ImageDate;
                            // An image with nothing in the chosen field is skipped before any
                            // previous value is recorded, so Undo leaves it untouched.
                            if (chosenDate == null)
                            {
                                continue;
                            }

                            // An alternate date always has its precision inferred from its value.
                            // The main date keeps its stored precision and falls back to inference
                            // only when that is null.
                            chosenPrecision = useAlternateDate
                                ? InferDatePrecisionFromValue(chosenDate.Value)
                                : (image.ImageDatePrecision ?? InferDatePrecisionFromValue(chosenDate.Value));
                        }
                        else
                        {
                            chosenDate = imageDate;
                            chosenPrecision = precision;
                        }

                        // Indexer assignment rather than Add, so a repeated run overwrites entries
                        // instead of failing on an existing key. All four dictionaries gain the
                        // same key together.
                        previousImageDates[imageId] = image.ImageDate;
                        previousPrecisions[imageId] = image.ImageDatePrecision;
                        previousHasDateDiscrepancy[imageId] = image.HasDateDiscrepancy;
                        previousAlternateImageDates[imageId] = image.AlternateImageDate;

                        // A null date stores a null precision, so clearing the date also clears
                        // its precision.
                        image.ImageDatePrecision = chosenDate == null ? (DatePrecision?)null : chosenPrecision;
                        image.SetImageDate(chosenDate, updateImageTimes);
                        // Once a date is written, the discrepancy flag is reset and the alternate
                        // value is dropped; Undo puts both back from the recorded values.
                        image.HasDateDiscrepancy = false;
                        image.AlternateImageDate = null;

                        await nordetiaImageService.UpdateAsync(image, false);
                        entityChangeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.DateTimeTaken);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            return Execute();
        }

        public override async Task Undo()
        {
            logger.Debug("Undo() Begin");

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (KeyValuePair<long, DateTime?> imageDate in previousImageDates)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageDate.Key);

                    // Execute fills all four dictionaries together, so these lookups find the key
                    // for every entry it recorded. The fallbacks keep the image's current values
                    // when a key is absent.
                    image.ImageDatePrecision = previousPrecisions.ContainsKey(imageDate.Key)
                        ? previousPrecisions[imageDate.Key]
                        : image.ImageDatePrecision;
                    // Undo always passes true as the flag, whatever Execute used for this image.
                    image.SetImageDate(imageDate.Value, true);
                    if (previousHasDateDiscrepancy.ContainsKey(imageDate.Key))
                    {
                        image.HasDateDiscrepancy = previousHasDateDiscrepancy[imageDate.Key];
                    }
                    if (previousAlternateImageDates.ContainsKey(imageDate.Key))
                    {
                        image.AlternateImageDate = previousAlternateImageDates[imageDate.Key];
                    }

                    await nordetiaImageService.UpdateAsync(image, false);

                    entityChangeTracker.AddImageWithDirtyMetadata(imageDate.Key, MetadataSections.DateTimeTaken);
                }

                await dbContext.SaveChangesAsync();
            }

            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Infers precision from which parts of the value are zero, ignoring milliseconds. Midnight
        /// on 1 January of any year gives YearOnly, midnight on any other day gives DateOnly, and
        /// any non-zero hour, minute or second gives FullDateTime. A real capture at midnight on 1
        /// January is therefore read as YearOnly.
        /// </summary>
        private static DatePrecision InferDatePrecisionFromValue(DateTime value)
        {
            if (value.Month == 1 && value.Day == 1 && value.Hour == 0 && value.Minute == 0 && value.Second == 0)
            {
                return DatePrecision.YearOnly;
            }

            if (value.Hour == 0 && value.Minute == 0 && value.Second == 0)
            {
                return DatePrecision.DateOnly;
            }

            return DatePrecision.FullDateTime;
        }
    }
}
