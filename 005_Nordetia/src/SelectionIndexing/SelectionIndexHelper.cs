/*
 * Works out which zero-based gallery page holds the first selected item, so a paged view can move
 * to it. Each method walks its item collection in order, counting positions, until an item's id
 * matches the first element of the selection set, then turns that position into a page number.
 * When focus handling is off, the selection is empty or no item matches, the caller's current page
 * index comes back unchanged. The methods differ only in their item and selection types and in
 * which id fields they compare.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.ViewModels;

namespace SelectionIndexing
{
    static class SelectionIndexHelper
    {
        /// <summary>
        /// Matches TrackedFace.Id against the Face.Id of the first selected view model.
        /// </summary>
        public static int FindFaceSlotIndex(int pageIndex, int pageSize, bool processGalleryFocus, HashSet<UnidentifiedFaceViewModel> selectedFaces, HashSet<UnidentifiedFaceViewModel> selectedTrackers, EntityCollectionView<TrackedFace> items)
        {
            int newPageIndex = pageIndex;
            if ((selectedFaces.Count > 0 || selectedTrackers.Count > 0) && processGalleryFocus)
            {
                int i = 0;
                bool found = false;
                // Trackers win when both sets are non-empty; the two sets are alternatives, not
                // merged. HashSet enumeration order is unspecified, so with several selections
                // First() need not be the earliest one selected.
                HashSet<UnidentifiedFaceViewModel> checkedGroup = selectedTrackers.Count > 0 ? selectedTrackers : selectedFaces;
                // One more than the number of full pages, which keeps lastPageIndex * pageSize
                // above every valid position; e.g. 25 items with pageSize 10 gives 3. A pageSize
                // of zero throws DivideByZeroException here, but only once the guard above is
                // passed.
                int lastPageIndex = items.Count / pageSize + 1;

                foreach (var item in items)
                {
                    if (item.Id == checkedGroup.First().Face.Id)
                    {
                        for (int page = 1; page <= lastPageIndex; ++page)
                        {
                            // Finds the smallest one-based page whose end lies past position i,
                            // which works out to i / pageSize; e.g. pageSize 10 and i 23 fails
                            // pages 1 and 2 (23 < 10, 23 < 20), passes page 3 (23 < 30) and yields
                            // page index 2.
                            if (i < page * pageSize)
                            {
                                newPageIndex = page - 1;
                                found = true;
                                break;
                            }
                        }
                    }
                    // The inner break only leaves the page loop; this check ends the item scan so
                    // the first matching position is the one returned.
                    if (found)
                    {
                        break;
                    }
                    // Incremented only past non-matching items, so at a match i is that item's
                    // zero-based position.
                    ++i;
                }
            }
            return newPageIndex;
        }
        /// <summary>
        /// Same scan as FindFaceSlotIndex, comparing each suggestion's FaceId with the
        /// Suggestion.FaceId of the first selected item.
        /// </summary>
        public static int FindSuggestionSlotIndex(int pageIndex, int pageSize, bool processGalleryFocus, ISet<SuggestionItemViewModel> selectedFaces, ISet<SuggestionItemViewModel> selectedTrackers, EntityCollectionView<TrackedSuggestion> items)
        {
            int newPageIndex = pageIndex;
            if ((selectedFaces.Count > 0 || selectedTrackers.Count > 0) && processGalleryFocus)
            {
                int i = 0;
                bool found = false;
                ISet<SuggestionItemViewModel> checkedGroup = selectedTrackers.Count > 0 ? selectedTrackers : selectedFaces;
                int lastPageIndex = items.Count / pageSize + 1;

                foreach (var item in items)
                {
                    if (item.FaceId == checkedGroup.First().Suggestion.FaceId)
                    {
                        for (int page = 1; page <= lastPageIndex; ++page)
                        {
                            if (i < page * pageSize)
                            {
                                newPageIndex = page - 1;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                    ++i;
                }
            }
            return newPageIndex;
        }
        /// <summary>
        /// Same scan, but each person's Id is compared with the Suggestion.FaceId of the first
        /// selected suggestion view model.
        /// </summary>
        public static int FindPersonSlotIndex(int pageIndex, int pageSize, bool processGalleryFocus, ISet<SuggestionItemViewModel> selectedFaces, ISet<SuggestionItemViewModel> selectedTrackers, EntityCollectionView<TrackedPerson> items)
        {
            int newPageIndex = pageIndex;
            if ((selectedFaces.Count > 0 || selectedTrackers.Count > 0) && processGalleryFocus)
            {
                int i = 0;
                bool found = false;
                ISet<SuggestionItemViewModel> checkedGroup = selectedTrackers.Count > 0 ? selectedTrackers : selectedFaces;
                int lastPageIndex = items.Count / pageSize + 1;

                foreach (var item in items)
                {
                    if (item.Id == checkedGroup.First().Suggestion.FaceId)
                    {
                        for (int page = 1; page <= lastPageIndex; ++page)
                        {
                            if (i < page * pageSize)
                            {
                                newPageIndex = page - 1;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                    ++i;
                }
            }
            return newPageIndex;
        }
        /// <summary>
        /// Single-selection variant with no tracker set: the first selected gallery face decides
        /// the page, matched by Face.Id.
        /// </summary>
        public static int FindGalleryFaceSlotIndex(int pageIndex, int pageSize, bool processGalleryFocus, HashSet<PeopleDetailsFaceGalleryItemViewModel> selectedFaces, EntityCollectionView<TrackedFace> items)
        {
            int newPageIndex = pageIndex;
            if (selectedFaces.Count > 0 && processGalleryFocus)
            {
                int i = 0;
                bool found = false;
                int lastPageIndex = items.Count / pageSize + 1;

                foreach (var item in items)
                {
                    if (item.Id == selectedFaces.First().Face.Id)
                    {
                        for (int page = 1; page <= lastPageIndex; ++page)
                        {
                            if (i < page * pageSize)
                            {
                                newPageIndex = page - 1;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                    ++i;
                }
            }
            return newPageIndex;
        }
        /// <summary>
        /// Matches on ImageFile.Id rather than instance identity, so the selected image is found
        /// even if the set holds a different view model object for the same image.
        /// </summary>
        public static int FindGalleryImageSlotIndex(int pageIndex, int pageSize, bool processGalleryFocus, ISet<PeopleDetailsImageGalleryItemViewModel> selectedImages, MvxObservableCollection<PeopleDetailsImageGalleryItemViewModel> items)
        {
            int newPageIndex = pageIndex;
            if (selectedImages.Count > 0 && processGalleryFocus)
            {
                int i = 0;
                bool found = false;
                int lastPageIndex = items.Count / pageSize + 1;

                foreach (var item in items)
                {
                    if (item.ImageFile.Id == selectedImages.First().ImageFile.Id)
                    {
                        for (int page = 1; page <= lastPageIndex; ++page)
                        {
                            if (i < page * pageSize)
                            {
                                newPageIndex = page - 1;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                    ++i;
                }
            }
            return newPageIndex;
        }
    }
}
