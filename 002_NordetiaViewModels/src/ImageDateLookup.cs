using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Collections;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.ViewModels;

/// <summary>
/// Builds a newest-first ordering for a library view, caching each image id's date so a sort reads
/// the database once per id.
/// </summary>
internal static class ImageDateLookup
{
    //Bound the image library to a newest-first default presentation. comparator resolves each owning entity's
    //linked image date from deferred SQL reads and ends with a stable id tie-break.
    public static void ApplyNewestFirst<T>(EntityCollectionView<T> view, INordetiaImageService nordetiaImageService, IDbContextScopeFactory dbContextScopeFactory, Func<T, long?> imageId) where T : class, IKeyedEntity<long>
    {
        // Keyed by image id; a null value means the id was looked up and has no date, so it is not
        // queried again.
        var dates = new Dictionary<long, DateTime?>();

        // Loads the dates of every item already in the view up front, so sorting does not issue
        // one query per item.
        Ensure(dates, nordetiaImageService, dbContextScopeFactory, view.Select(imageId));

        // Items with no image id or no image date compare as null, so where they fall depends on
        // how the view orders nulls.
        view.SortDescriptions.Add(new SortDescription { Direction = ListSortDirection.Descending, PropertyValueProvider = o => Get(dates, nordetiaImageService, dbContextScopeFactory, imageId((T)o)) });
        // Tie-breaks for equal dates: the image id, then the entity id, so items with equal dates
        // keep a fixed order between sorts.
        view.SortDescriptions.Add(new("NordetiaImageId", ListSortDirection.Descending));
        view.SortDescriptions.Add(new("Id", ListSortDirection.Descending));
    }

    /// <summary>
    /// Returns the cached date for an image id and loads it on a cache miss, which covers items
    /// added to the view after setup.
    /// </summary>
    private static IComparable Get(Dictionary<long, DateTime?> dates, INordetiaImageService nordetiaImageService, IDbContextScopeFactory dbContextScopeFactory, long? imageId)
    {
        if (!imageId.HasValue) return null;
        if (!dates.TryGetValue(imageId.Value, out var value))
        {
            Ensure(dates, nordetiaImageService, dbContextScopeFactory, [imageId]);
            dates.TryGetValue(imageId.Value, out value);
        }

        return value.HasValue ? (IComparable)value.Value : null;
    }

    /// <summary>
    /// Fetches dates for ids not yet cached, in batches of 400, all inside one read-only scope.
    /// Null ids and duplicates are dropped first.
    /// </summary>
    private static void Ensure(Dictionary<long, DateTime?> dates, INordetiaImageService nordetiaImageService, IDbContextScopeFactory dbContextScopeFactory, IEnumerable<long?> imageIds)
    {
        var missingIds = imageIds.Where(id => id.HasValue && !dates.ContainsKey(id.Value)).Select(id => id.Value).Distinct().ToList();
        if (missingIds.Count == 0) return;

        using (dbContextScopeFactory.CreateReadOnly())
        {
            //The view may carry an unknown number of identifiers so keep repository predicates below SQL Server's parameter limit.
            for (var i = 0; i < missingIds.Count; i += 400)
            {
                var batch = missingIds.Skip(i).Take(400).ToList();
                //Mark the batch as looked up so images without a row are not queried again.
                foreach (var id in batch) dates[id] = null;

                var rows = nordetiaImageService.GetQueryable()
                    .Where(img => batch.Contains(img.Id))
                    .Select(img => new { img.Id, img.ImageDate })
                    .ToList();

                // Overwrites the null placeholder set above; ids with no matching row stay null.
                foreach (var row in rows) dates[row.Id] = row.ImageDate;
            }
        }
    }
}
