/*
 * Exposes queries and bulk SQL updates over image files and libraries through the shared
 * database-context scopes of the generic entity service. GetWithSearchCriteria builds a query in
 * steps, one Where per filter, so every active filter must hold for an image to match. The people
 * and face options come from BuildPredicateForPeopleSearch as one combined predicate. The two
 * update methods run raw SQL and do not depend on the search path.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using System.IO;
using LinqKit;
using System.Globalization;
using Nordetia.Core.Constants;

namespace Nordetia.Core.Services.Entities
{
    public class ImageFileService : GenericEntityService<ImageFile, NordetiaDataContext>, Nordetia.Core.Services.Entities.IImageFileService
    {
        /// <summary>
        /// Rewrites stored paths so backslash separators become forward slashes, for example
        /// 'a\b\c.jpg' becomes 'a/b/c.jpg'. Only rows whose path contains a backslash are touched,
        /// and the count of updated rows is returned.
        /// </summary>
        public async Task<int> FixImageFilePaths(long libraryId)
        {
            int rows = 0;

            await ExecuteInDbContextScopeAsync(async context =>
            {
                // The lambda assigns rows from the SQL result, and the outer method returns it
                // only after the awaited scope has finished.
                rows = await context.ExecuteSqlCommand(string.Format(
                        @"UPDATE ImageFile
                            SET ImageFile.Path = REPLACE(ImageFile.Path, '\', '/')
                            WHERE ImageFile.Path LIKE '%\%';", libraryId));
            });

            return rows;
        }
        /// <summary>
        /// Returns the query without running it, so filtering happens when the caller enumerates
        /// it.
        /// </summary>
        public Task<IQueryable<ImageFile>> GetWithSearchCriteria(ImageFileSearchCriteria imageFileSearchCriteria)
        {
            StringComparer stringComparer = CultureInfo.CurrentCulture.CompareInfo.GetStringComparer(CompareOptions.OrdinalIgnoreCase);
            // Library and NordetiaImage are loaded with each image because the filters below read
            // their fields. AsExpandable lets the LinqKit predicate built later be applied to this
            // query.
            IQueryable<ImageFile> query = GetQueryable().Include(imageFile => imageFile.Library)
                                                        .Include(imageFile => imageFile.NordetiaImage)
                                                        .AsExpandable();

            // Filter Criteria

            //  Only return results included in the base directory.
            if (!string.IsNullOrEmpty(imageFileSearchCriteria.BaseDirectory))
            {
                // Joins the library root with the image's relative path and checks the start of
                // that full path against BaseDirectory, ignoring case.
                query = query.Where(image => Path.Combine(image.Library.Path, image.Path).StartsWith(imageFileSearchCriteria.BaseDirectory, StringComparison.OrdinalIgnoreCase));
            }

            // Only return results included in the included file types.
            query = query.Where(image => image.NordetiaImage.Status == (int)NordetiaImageStatus.ProcessingComplete && imageFileSearchCriteria.IncludedImageFileTypes.Contains(image.NordetiaImage.Type));

            // Only return results with dates between the supplied start and end dates.
            DateTime? startTime = imageFileSearchCriteria.StartTime;
            DateTime? endTime = imageFileSearchCriteria.EndTime;

            if (startTime != null || endTime != null)
            {
                // An unset bound falls back to MinValue or MaxValue, so giving only a start date
                // keeps every dated image from that date on. Images with no ImageDate are dropped
                // only when at least one bound is set.
                query = query.Where(image => image.NordetiaImage.ImageDate != null && image.NordetiaImage.ImageDate >= (startTime ?? DateTime.MinValue) && image.NordetiaImage.ImageDate <= (endTime ?? DateTime.MaxValue));
            }

            // Only return results with a name that contains the supplied file name filter.
            string fileNameFilter = imageFileSearchCriteria.FileNameFilter;

            if (!string.IsNullOrEmpty(fileNameFilter))
            {
                query = query.Where(image => image.Name != null && image.Name.IndexOf(fileNameFilter, 0, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else
            {
                // Images with a null name are left out even when no name filter is given.
                query = query.Where(image => image.Name != null);
            }


            // Only return results included the specified keywords.
            IEnumerable<string> includedKeywords = imageFileSearchCriteria.IncludedKeywords;
            if (includedKeywords != null && includedKeywords.Count() > 0)
            {
                foreach (string keyword in includedKeywords)
                {
                    // One Where is added per keyword, so an image must carry every included
                    // keyword. Each pass of the loop has its own keyword variable, so each lambda
                    // compares against a different keyword.
                    query = query.Where(image => image.NordetiaImage.NordetiaImageKeywords.Select(nordetiaImageKeyword => nordetiaImageKeyword.Keyword.Text).Any(text => stringComparer.Compare(text, keyword) == 0));
                }
            }

            // Only return results that do not include the specified keywords.
            IEnumerable<string> excludedKeywords = imageFileSearchCriteria.ExcludedKeywords;
            if (excludedKeywords != null && excludedKeywords.Count() > 0)
            {
                foreach (string keyword in excludedKeywords)
                {
                    // One Where per keyword means an image is dropped if it carries any of the
                    // excluded keywords.
                    query = query.Where(image => !image.NordetiaImage.NordetiaImageKeywords.Select(nordetiaImageKeyword => nordetiaImageKeyword.Keyword.Text).Any(text => stringComparer.Compare(text, keyword) == 0));
                }
            }

            query = query.Where(BuildPredicateForPeopleSearch(imageFileSearchCriteria));

            return Task.FromResult<IQueryable<ImageFile>>(query);
        }

        public Task SetDefaultLastScanDate()
        {
            var task = ExecuteInReadOnlyDbContextScopeAsync(
                async context =>
                {
                    await context.Database.ExecuteSqlCommandAsync(
                        "UPDATE Library SET LastScanDate = CURRENT_TIMESTAMP WHERE LastScanDate is NULL;");
                });

            return task;
        }

        /// <summary>
        /// Builds an OR of the chosen face options. If no option adds a condition, the predicate
        /// stays true and every image passes.
        /// </summary>
        private Expression<Func<ImageFile, bool>> BuildPredicateForPeopleSearch(ImageFileSearchCriteria imageFileSearchCriteria)
        {
            ExpressionStarter<ImageFile> predicate = PredicateBuilder.New<ImageFile>(true);

            // Only return results included in the included people.
            bool anyPeopleInSearch = imageFileSearchCriteria.IncludedPeopleNames.Any() || imageFileSearchCriteria.ExcludedPeopleNames.Any();


            ExpressionStarter<ImageFile> peoplePredicate = null;
            if (anyPeopleInSearch)
            {
                peoplePredicate = PredicateBuilder.New<ImageFile>(true);
                if (imageFileSearchCriteria.IncludePhotosWithOnlyPeople)
                {
                    foreach (string includedPersonName in imageFileSearchCriteria.IncludedPeopleNames)
                    {
                        // In addition to naming each included person, the image's count of
                        // identified faces must equal the number of included names. With Ann and
                        // Ben included, an image with exactly those two identified faces passes.
                        // If a third identified face is present, the count is 3 against 2 and the
                        // image fails.
                        peoplePredicate = peoplePredicate.And(image => image.NordetiaImage.Faces.Select(face => face.Person.Name).Any(name => name.Equals(includedPersonName, StringComparison.OrdinalIgnoreCase)) &&
                        image.NordetiaImage.Faces.Where(face => face.Person.IdentificationStatus == (int)IdentificationStatus.Identified).Count() == imageFileSearchCriteria.IncludedPeopleNames.Count());
                    }
                }
                else
                {
                    foreach (string includedPersonName in imageFileSearchCriteria.IncludedPeopleNames)
                    {
                        peoplePredicate = peoplePredicate.And(image => image.NordetiaImage.Faces.Select(face => face.Person.Name).Any(name => name.Equals(includedPersonName, StringComparison.OrdinalIgnoreCase)));
                    }
                }

                // Excluded names are ANDed into the same people predicate, so a matching image
                // must also contain none of them.
                foreach (string excludedPersonName in imageFileSearchCriteria.ExcludedPeopleNames)
                {
                    peoplePredicate = peoplePredicate.And(image => !image.NordetiaImage.Faces.Select(face => face.Person.Name).Any(name => name.Equals(excludedPersonName, StringComparison.OrdinalIgnoreCase)));
                }

                predicate = predicate.Or(peoplePredicate);
            }

            if (imageFileSearchCriteria.IncludePhotosWithZeroFaces)
            {
                // Pulls in images with no faces at all as an alternative to the people match.
                predicate = predicate.Or(image => image.NordetiaImage.Faces.Count() == 0);
            }

            if (imageFileSearchCriteria.IncludePhotosWithUntaggedFaces)
            {
                // Pulls in images that have at least one face whose person is still unidentified.
                predicate = predicate.Or(image => image.NordetiaImage.Faces.Count() > 0 && image.NordetiaImage.Faces.Any(face => face.Person.IdentificationStatus == (int)IdentificationStatus.Unidentified));
            }

            return predicate;
        }
    }
}
