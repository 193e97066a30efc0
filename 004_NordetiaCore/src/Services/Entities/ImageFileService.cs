/*
 * Builds filtered image-file queries and runs two bulk SQL updates on the image file table.
 * GetWithSearchCriteria starts from a queryable that loads each file's library and image, plus the
 * image's other files. It then adds one Where per active criterion, so every active filter must
 * hold. The base-directory step reads all libraries from the ambient context to build a
 * per-library predicate. People and group conditions are built as separate PredicateBuilder trees
 * and appended last. The query is returned unexecuted, inside an already-completed task.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Models;
using static Nordetia.Core.IOUtilities;
using static Nordetia.Core.StringExtensions;
using Nordetia.Core.Utility;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities;

/// <summary>
/// Description of ImageFileService.
/// </summary>
public class ImageFileService : GenericEntityService<ImageFile, NordetiaDataContext>, IImageFileService
{
    public ImageFileService(
        IDbContextScopeFactory dbContextScopeFactory,
        IAmbientDbContextLocator ambientDbContextLocator)
        : base(dbContextScopeFactory, ambientDbContextLocator, "ImageFileService")
    {
    }
    
    /* IImageFileService implementations */
    public async Task<int> FixImageFilePaths(long libraryId)
    {
        // The scope delegate yields no value, so the row count is captured in this local and
        // returned after the scope finishes.
        int numRows = 0;
        await ExecuteInDbContextScopeAsync(async db =>
        {
            // Copies Name into Path for files of this library whose Path is null or empty; the
            // result is the number of rows updated.
            numRows = await db.ExecuteSqlCommand(
                $"UPDATE ImageFile Set Path = [Name] Where LibraryId={libraryId} AND (Path IS NULL OR Path = '')");
        });
        return numRows;
    }

    public Task<IQueryable<ImageFile>> GetWithSearchCriteria(ImageFileSearchCriteria imageFileSearchCriteria)
    {
        // AsExpandable lets LinqKit expand the PredicateBuilder expressions added later, from the
        // base-directory, people and group builders.
        var queryable = GetQueryable()
              .Include(i => i.Library)
              .Include(i => i.NordetiaImage).ThenInclude(i => i.ImageFiles).AsExpandable();

        if (!string.IsNullOrEmpty(imageFileSearchCriteria.BaseDirectory))
        {
            queryable = ApplyBaseDirectoryFilter(queryable, imageFileSearchCriteria.BaseDirectory);
        }

        // Always applied: only Normal images whose type is in IncludedImageFileTypes pass, so an
        // empty type list matches nothing.
        queryable = queryable.Where(i => i.NordetiaImage.Status == NordetiaImageStatus.Normal &&
            imageFileSearchCriteria.IncludedImageFileTypes.Contains(i.NordetiaImage.Type));

        if (imageFileSearchCriteria.DuplicatesOnly)
        {
            // A duplicate is an image with more than one file row attached.
            queryable = queryable.Where(i => i.NordetiaImage.ImageFiles.Count() > 1);
        }

        var startDate = imageFileSearchCriteria.StartTime;
        var endDate = imageFileSearchCriteria.EndTime;
        // A missing bound becomes DateTime.MinValue or MaxValue, so setting only StartTime keeps
        // images at or after it with no upper limit; images without an ImageDate are dropped
        // whenever either bound is set.
        if (startDate != null || endDate != null)
        {
            queryable = queryable.Where(i =>
                      i.NordetiaImage.ImageDate != null &&
                      i.NordetiaImage.ImageDate >= (startDate ?? DateTime.MinValue) &&
                      i.NordetiaImage.ImageDate <= (endDate ?? DateTime.MaxValue));
        }

        var fileNameFilter = imageFileSearchCriteria.FileNameFilter;
        if (!string.IsNullOrEmpty(fileNameFilter))
        {
            // Support wildcard '*' in FileNameFilter by using SQL LIKE translation
            if (fileNameFilter.Contains("*"))
            {
                // For example "IMG_*.jpg" becomes the LIKE pattern "IMG_%.jpg".
                var pattern = fileNameFilter.Replace('*', '%');
                queryable = queryable.Where(i => i.Name != null && EF.Functions.Like(i.Name, pattern));
            }
            else
            {
                // If an explicit extension is provided (contains '.'), filter by exact name.
                // Otherwise keep the original behavior where user can omit extension ("abc" matches "abc.jpg").
                if (fileNameFilter.Contains("."))
                {
                    // With no '*' the pattern has no wildcard, so LIKE must match the whole name.
                    queryable = queryable.Where(i => i.Name != null && EF.Functions.Like(i.Name, fileNameFilter));
                }
                else
                {
                    // "abc" matches "abc" itself or "abc." followed by anything, such as
                    // "abc.jpg", but not "abcd.jpg".
                    var patternWithDot = fileNameFilter + ".%";
                    queryable = queryable.Where(i => i.Name != null && (i.Name == fileNameFilter || EF.Functions.Like(i.Name, patternWithDot)));
                }
            }
        }
        else
        {
            // Even with no name filter, files without a Name are excluded.
            queryable = queryable.Where(i => i.Name != null);
        }

        var metadataFilter = imageFileSearchCriteria.MetadataFilter;
        if (!string.IsNullOrEmpty(metadataFilter))
        {
            // The filter applies only when at least three non-'*' characters remain; "a*b" leaves
            // two and is ignored rather than matching almost everything.
            var filterText = metadataFilter.Replace("*", "");
            if (!(filterText.Length < 3))
            {
                // Use '*' as wildcard: translate to SQL LIKE wildcard '%'
                var pattern = metadataFilter.Replace('*', '%');
                // A file passes if the pattern matches the title, description or author; without
                // '*' it must match a whole field, so "beach" does not match a longer title
                // containing it.
                queryable = queryable.Where(i => (i.NordetiaImage.Title != null && EF.Functions.Like(i.NordetiaImage.Title, pattern)) ||
                                     (i.NordetiaImage.Description != null && EF.Functions.Like(i.NordetiaImage.Description, pattern)) ||
                                     (i.NordetiaImage.Author != null && EF.Functions.Like(i.NordetiaImage.Author, pattern)));
            }
        }

        var locationFilter = imageFileSearchCriteria.LocationFilter;
        if (!string.IsNullOrEmpty(locationFilter))
        {
            var filterText = locationFilter.Replace("*", "");
            if (!(filterText.Length < 3))
            {
                // Use '*' as wildcard: translate to SQL LIKE wildcard '%'
                var pattern = locationFilter.Replace('*', '%');
                // Same three-character rule and whole-field matching as the metadata filter,
                // applied to city, region and country.
                queryable = queryable.Where(i => (i.NordetiaImage.AddressCity != null && EF.Functions.Like(i.NordetiaImage.AddressCity, pattern)) ||
                                     (i.NordetiaImage.AddressRegion != null && EF.Functions.Like(i.NordetiaImage.AddressRegion, pattern)) ||
                                     (i.NordetiaImage.AddressCountry != null && EF.Functions.Like(i.NordetiaImage.AddressCountry, pattern)));
            }
        }

        var includedKeywords = imageFileSearchCriteria.IncludedKeywords;
        // Each included keyword adds its own Where, so an image must carry every listed keyword;
        // blank entries are skipped.
        if (includedKeywords != null && includedKeywords.Count() > 0)
        {
            foreach (var item in includedKeywords)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                if (item.Contains("*"))
                {
                    // textual wildcard handling: every '*' becomes a SQL LIKE wildcard
                    var filterText = item.Replace("*", "");
                    // Wildcard keywords with fewer than three non-'*' characters add no condition
                    // at all.
                    if (!(filterText.Length < 3))
                    {
                        var pattern = item.Replace('*', '%');
                        queryable = queryable.Where(i => i.NordetiaImage.NordetiaImageKeywords
                            .Select(r => r.Keyword.Text)
                            .Any(k => k != null && EF.Functions.Like(k, pattern)));
                    }
                }
                else
                {
                    // non-wildcard: case-insensitive exact match
                    var keywordLower = item.ToLower();
                    // Exact keywords compare lower-cased text on both sides, so "Beach" matches a
                    // stored "beach".
                    queryable = queryable.Where(i => i.NordetiaImage.NordetiaImageKeywords
                        .Select(r => r.Keyword.Text)
                        .Any(k => k.ToLower() == keywordLower));
                }
            }
        }

        var excludedKeywords = imageFileSearchCriteria.ExcludedKeywords;
        // Each excluded keyword removes images that carry any matching keyword, with the same
        // blank-skip and three-character wildcard rules as inclusion.
        if (excludedKeywords != null && excludedKeywords.Count() > 0)
        {
            foreach (var item in excludedKeywords)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                if (item.Contains("*"))
                {
                    var filterText = item.Replace("*", "");
                    if (!(filterText.Length < 3))
                    {
                        var pattern = item.Replace('*', '%');
                        queryable = queryable.Where(i => !i.NordetiaImage.NordetiaImageKeywords
                            .Select(r => r.Keyword.Text)
                            .Any(k => k != null && EF.Functions.Like(k, pattern)));
                    }
                }
                else
                {
                    var keywordLower = item.ToLower();
                    queryable = queryable.Where(i => !i.NordetiaImage.NordetiaImageKeywords
                        .Select(r => r.Keyword.Text)
                        .Any(k => k.ToLower() == keywordLower));
                }
            }
        }

        // People filtering
        queryable = queryable.Where(BuildPeopleFilterExpression(imageFileSearchCriteria));
        
        // Group filtering
        queryable = queryable.Where(BuildGroupFilterExpression(imageFileSearchCriteria));
        
        // Nothing has run against the database yet; the caller enumerates the query.
        return Task.FromResult(queryable);
    }

    /// <summary>
    /// Maps an absolute base directory onto library-relative file paths. An empty normalized base,
    /// or one that falls in no library, yields a filter that matches nothing.
    /// </summary>
    private IQueryable<ImageFile> ApplyBaseDirectoryFilter(IQueryable<ImageFile> queryable, string baseDirectory)
    {
        var normalizedBase = PathAdapter.StripLongPathPrefix(NormalizePath(baseDirectory));
        if (string.IsNullOrWhiteSpace(normalizedBase))
            return queryable.Where(i => false);

        // Libraries are loaded untracked into memory on each call, so the predicate can be
        // composed in C#.
        var libraries = GetAmbientDbContext().Set<Library>().AsNoTracking().ToList();
        // Starts false so that only the Or-ed library branches can let a file through.
        var predicate = PredicateBuilder.New<ImageFile>(false);
        var anyMatch = false;

        foreach (var library in libraries)
        {
            if (string.IsNullOrWhiteSpace(library.Path))
                continue;

            var normalizedLibrary = PathAdapter.StripLongPathPrefix(NormalizePath(library.Path));
            if (string.IsNullOrWhiteSpace(normalizedLibrary))
                continue;

            // Skips libraries that neither contain the base nor equal it after trailing
            // backslashes are trimmed. For example, with library C:\Photos, a base of
            // C:\Photos\2020 is kept, while a base of C:\ skips that library.
            if (!normalizedBase.IsSubPathOf(normalizedLibrary) &&
                !string.Equals(normalizedBase.TrimEnd('\\'), normalizedLibrary.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                continue;

            anyMatch = true;
            // Copied to a local so each Or-ed lambda captures its own library's Id.
            var libraryId = library.Id;
            var relativePath = MakeRelativePath(normalizedBase, normalizedLibrary);
            // An empty relative path means the base is the library root, so every file in that
            // library matches.
            if (string.IsNullOrEmpty(relativePath))
            {
                predicate = predicate.Or(i => i.LibraryId == libraryId);
            }
            else
            {
                // The trailing separator keeps "Photos\2020" from also matching "Photos\2020-old";
                // both sides are lower-cased to ignore case.
                var relativePrefix = relativePath.WithEnding(Path.DirectorySeparatorChar.ToString()).ToLower();
                // For library C:\Photos and base C:\Photos\2020, the prefix is "2020\", so
                // matching files have Paths starting with "2020\" in that library.
                predicate = predicate.Or(i => i.LibraryId == libraryId && i.Path != null && i.Path.ToLower().StartsWith(relativePrefix));
            }
        }

        return anyMatch ? queryable.Where(predicate) : queryable.Where(i => false);
    }

    public Task SetDefaultLastScanDate()
    {
        return ExecuteInReadOnlyDbContextScopeAsync(async db =>
        {
            // The statement has no WHERE clause, so every image file's LastScannedDate is
            // overwritten with its library's CreatedOn.
            await db.Database.ExecuteSqlRawAsync("UPDATE [ImageFile] Set LastScannedDate = (Select CreatedOn From Library where Id = ImageFile.LibraryId)");
        });
    }

    /// <summary>
    /// Returns an OR of up to three parts: the named-people condition, zero-face images, and images
    /// with unidentified faces. In LinqKit the first Or replaces the starting true value, so if no
    /// part applies the filter passes every file.
    /// </summary>
    private Expression<Func<ImageFile, bool>> BuildPeopleFilterExpression(ImageFileSearchCriteria imageFileSearchCriteria)
    {
        var q = PredicateBuilder.New<ImageFile>(true);
        var includedNames = imageFileSearchCriteria.IncludedPeopleNames ?? Enumerable.Empty<string>();
        var excludedNames = imageFileSearchCriteria.ExcludedPeopleNames ?? Enumerable.Empty<string>();
        if (includedNames.Any() || excludedNames.Any())
        {
            var hq = PredicateBuilder.New<ImageFile>(true);

            // Blank names are dropped and the rest lower-cased once, so each comparison only
            // lower-cases the stored name.
            var includedNamesLower = includedNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.ToLower()).ToList();
            if (includedNamesLower.Count > 0)
            {
                // When IncludeAllSelectedPeople is false, photos can have ANY of the selected people (OR logic)
                // When IncludeAllSelectedPeople is true, photos must have ALL of the selected people (AND logic)
                if (imageFileSearchCriteria.IncludeAllSelectedPeople)
                {
                    // Each included person must be present
                    foreach (var nameLower in includedNamesLower)
                    {
                        // With Ann and Bob selected, an image needs one face named ann and another
                        // named bob.
                        hq = hq.And(i => i.NordetiaImage.Faces.Select(f => f.Person.Name).Any(n => n.ToLower() == nameLower));
                    }
                }
                else
                {
                    // At least one included person must be present
                    var hqn = PredicateBuilder.New<ImageFile>(false);
                    foreach (var nameLower in includedNamesLower)
                    {
                        // Here any one of the selected names is enough; the Or group is then
                        // AND-ed into hq.
                        hqn = hqn.Or(i => i.NordetiaImage.Faces.Select(f => f.Person.Name).Any(n => n.ToLower() == nameLower));
                    }
                    hq = hq.And(hqn);
                }

                if (imageFileSearchCriteria.IncludePhotosWithOnlyPeople)
                {
                    // Rejects images with an identified face whose person is unnamed or not in the
                    // included list; unidentified faces do not block.
                    hq = hq.And(i => !i.NordetiaImage.Faces
                                        .Where(f => f.Person.IdentificationStatus == PersonIdentificationStatus.Identified)
                                        .Any(f => f.Person.Name == null || !includedNamesLower.Contains(f.Person.Name.ToLower())));
                }
            }

            foreach (var excludedNameLower in excludedNames.Select(n => n.ToLower()))
            {
                // Each excluded name adds a separate condition that no face on the image carries
                // it.
                hq = hq.And(i => !i.NordetiaImage.Faces.Select(f => f.Person.Name).Any(n => n.ToLower() == excludedNameLower));
            }

            // Because hq is OR-ed with the flag branches below, enabling either flag also admits
            // images that fail the name conditions.
            q = q.Or(hq);
        }

        if (imageFileSearchCriteria.IncludePhotosWithZeroFaces)
        {
            q = q.Or(i => i.NordetiaImage.Faces.Count() == 0);
        }

        if (imageFileSearchCriteria.IncludePhotosWithUntaggedFaces)
        {
            // Matches images with at least one face whose person is NotIdentified.
            q = q.Or(i => i.NordetiaImage.Faces.Count() > 0 && i.NordetiaImage.Faces.Any(f => f.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified));
        }
        
        return q;
    }

    /// <summary>
    /// Returns an AND of two parts: the image has a face in at least one included group, and no
    /// face in any excluded group. Group names are trimmed and compared in lower case, and with no
    /// group names the predicate stays true.
    /// </summary>
    private Expression<Func<ImageFile, bool>> BuildGroupFilterExpression(ImageFileSearchCriteria imageFileSearchCriteria)
    {
        var q = PredicateBuilder.New<ImageFile>(true);
        var includedNames = imageFileSearchCriteria.IncludedGroupNames ?? Enumerable.Empty<string>();
        var excludedNames = imageFileSearchCriteria.ExcludedGroupNames ?? Enumerable.Empty<string>();
        
        // In-lists are normalized (trim + ToLower())
        var includedNamesLower = includedNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().ToLower()).ToList();
        var excludedNamesLower = excludedNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().ToLower()).ToList();
        
        // Build the group filter: photo passes if people are present in one of the included groups AND
        // not present in any excluded group.
        
        // First, if we have included groups, require photo must have people from one of those groups
        if (includedNamesLower.Count > 0)
        {
            var groupQuery = PredicateBuilder.New<ImageFile>(false);
            
            foreach (var nameLower in includedNamesLower)
            {
                // Capture nameLower for projection usage
                var nameToMatch = nameLower;
                
                // Check for faces with persons that have a matching PersonGroup
                groupQuery = groupQuery.Or(i =>
                    i.NordetiaImage.Faces.Any(f =>
                        f.Person != null
                        && f.Person.GroupMembers.Any(m => m.PersonGroup.Name != null && m.PersonGroup.Name.ToLower() == nameToMatch)));
            }
            
            // The any-of-included-groups test is AND-ed into q once.
            q = q.And(groupQuery);
        }

        // Situation: If any 'named group' is "exclude", only show photos that do not have anyone from the group,
        // else do not show this photo
        foreach (var nameLower in excludedNamesLower)
        {
            // Capture nameLower for projection usage
            var nameToExclude = nameLower;

            // Exclude photos where ANY person has a group member with matching name (case-insensitive)
            q = q.And(i =>
                !i.NordetiaImage.Faces.Any(f =>
                    f.Person != null
                    && f.Person.GroupMembers.Any(m => m.PersonGroup.Name != null && m.PersonGroup.Name.ToLower() == nameToExclude)));
        }
        
        return q;
    }
}
