/*
 * Recomputes which zero-based page a paged gallery should show after the screen size changes, so
 * that a chosen item stays in view. Each method runs the same steps on a different item type. If
 * the size changed and something is chosen, it takes the first chosen item and finds that item's
 * position in the view's enumeration order. It then turns that position into a page for the given
 * page size. When the size did not change, nothing is chosen, or the item is not in the view, the
 * current page is returned unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels
{
    internal static class ViewExtensions
    {
        /// <summary>
        /// Returns the page holding the first chosen unidentified face. Otherwise it returns
        /// displayedPageNumber.
        /// </summary>
        public static int SetUnknownNewDisplayedPageNumber(
            int displayedPageNumber, 
            int maxFaceDisplayed, 
            bool ScreenSizeChanged,
            HashSet<UnidentifiedFaceViewModel> SelectedFaces,
            HashSet<UnidentifiedFaceViewModel> facesWithIntendedActions,
            EntityCollectionView<TrackedFace> unidentifiedFacesWithoutClusterView)
        {
            int _displayedPageNumber = displayedPageNumber;
            // maxFaceDisplayed is the page size. It is only used as a divisor inside this branch,
            // where a value of zero would throw DivideByZeroException.
            if ((SelectedFaces.Count > 0 || facesWithIntendedActions.Count > 0) && ScreenSizeChanged)
            {
                int index = 0;
                bool hasFoundPhoto = false;
                // Faces with intended actions take precedence. The selection is used only when
                // that set is empty.
                var faceToKeep = facesWithIntendedActions.Count > 0 ? facesWithIntendedActions : SelectedFaces;
                // One more than the number of whole pages. For example, 45 faces at 20 per page
                // gives 3, and 40 faces also gives 3. The page search below always ends within
                // this bound, because index stays below Count.
                int totalPages = (unidentifiedFacesWithoutClusterView.Count / maxFaceDisplayed) + 1;
                foreach (TrackedFace faceInView in unidentifiedFacesWithoutClusterView)
                {
                    // Matching is by face Id. When the set holds several faces, the one used is
                    // whichever the HashSet enumerates first, and it is read again for every item.
                    if (faceInView.Id == faceToKeep.First().Face.Id)
                    {
                        // Finds the first page whose end passes index, which equals index /
                        // maxFaceDisplayed. For example, index 45 at 20 per page fails i=1 (20)
                        // and i=2 (40) and passes i=3 (60), giving zero-based page 2.
                        for (int i = 1; i <= totalPages; i++)
                        {
                            if (index < i * maxFaceDisplayed)
                            {
                                _displayedPageNumber = i - 1;
                                hasFoundPhoto = true;
                                break;
                            }
                        }
                    }
                    if (hasFoundPhoto)
                    {
                        break;
                    }

                    // index counts the items before the match, so on a match it is that item's
                    // zero-based position.
                    index++;
                }
            }
            // Stays unchanged when no face in the view matched the kept face.
            return _displayedPageNumber;
        }

        /// <summary>
        /// Same steps for suggestions, matched on FaceId. Suggestions with intended actions take
        /// precedence over selected ones.
        /// </summary>
        public static int SetSuggestedNewDisplayedPageNumber(
            int displayedPageNumber,
            int maxFaceDisplayed,
            bool ScreenSizeChanged,
            ISet<SuggestionItemViewModel> selectedSuggestions,
            ISet<SuggestionItemViewModel> suggestionsWithIntendedActions,
            EntityCollectionView<TrackedSuggestion> currentPersonSuggestionsView)
        {
            int _displayedPageNumber = displayedPageNumber;
            if ((selectedSuggestions.Count > 0 || suggestionsWithIntendedActions.Count > 0) && ScreenSizeChanged)
            {
                int index = 0;
                bool hasFoundPhoto = false;
                ISet<SuggestionItemViewModel> suggestionToKeep = suggestionsWithIntendedActions.Count > 0 ? suggestionsWithIntendedActions : selectedSuggestions;
                int totalPages = (currentPersonSuggestionsView.Count / maxFaceDisplayed) + 1;
                foreach (TrackedSuggestion suggestionInView in currentPersonSuggestionsView)
                {
                    if (suggestionInView.FaceId == suggestionToKeep.First().Suggestion.FaceId)
                    {
                        for (int i = 1; i <= totalPages; i++)
                        {
                            if (index < i * maxFaceDisplayed)
                            {
                                _displayedPageNumber = i - 1;
                                hasFoundPhoto = true;
                                break;
                            }
                        }
                    }
                    if (hasFoundPhoto)
                    {
                        break;
                    }

                    index++;
                }
            }
            return _displayedPageNumber;
        }

        /// <summary>
        /// Overload for a view of people with one suggestion each: each person's Id is compared
        /// with the kept suggestion's PersonId, the person it suggests.
        /// </summary>
        public static int SetSuggestedNewDisplayedPageNumber(
            int displayedPageNumber,
            int maxFaceDisplayed,
            bool ScreenSizeChanged,
            ISet<SuggestionItemViewModel> selectedSuggestions,
            ISet<SuggestionItemViewModel> suggestionsWithIntendedActions,
            EntityCollectionView<TrackedPerson> peopleWithOneSuggestionView)
        {
            int _displayedPageNumber = displayedPageNumber;

            if ((selectedSuggestions.Count > 0 || suggestionsWithIntendedActions.Count > 0) && ScreenSizeChanged)
            {
                int index = 0;
                bool hasFoundPhoto = false;
                ISet<SuggestionItemViewModel> suggestionToKeep = suggestionsWithIntendedActions.Count > 0 ? suggestionsWithIntendedActions : selectedSuggestions;
                int totalPages = (peopleWithOneSuggestionView.Count / maxFaceDisplayed) + 1;
                foreach (TrackedPerson personInView in peopleWithOneSuggestionView)
                {
                    // Here the position counts people rather than suggestions, so the result is
                    // the page of the person that the kept suggestion points to.
                    if (personInView.Id == suggestionToKeep.First().Suggestion.PersonId)
                    {
                        for (int i = 1; i <= totalPages; i++)
                        {
                            if (index < i * maxFaceDisplayed)
                            {
                                _displayedPageNumber = i - 1;
                                hasFoundPhoto = true;
                                break;
                            }
                        }
                    }
                    if (hasFoundPhoto)
                    {
                        break;
                    }

                    index++;
                }
            }

            return _displayedPageNumber;
        }

        /// <summary>
        /// Same steps for a face gallery, driven by the selection alone, since there is no
        /// intended-action set to prefer.
        /// </summary>
        public static int SetPeopleNewDisplayedPageNumber(
            int displayedPageNumber,
            int maxFaceDisplayed,
            bool ScreenSizeChanged,
            HashSet<PeopleDetailsFaceGalleryItemViewModel> selectedFaces,
            EntityCollectionView<TrackedFace> facesView)
        {
            int _displayedPageNumber = displayedPageNumber;
            if (selectedFaces.Count > 0 && ScreenSizeChanged)
            {
                int index = 0;
                bool hasFoundPerson = false;
                int totalPages = (facesView.Count / maxFaceDisplayed) + 1;
                // The items are faces despite the loop variable's name, and they are matched by
                // face Id.
                foreach (TrackedFace personInView in facesView)
                {
                    if (personInView.Id == selectedFaces.First().Face.Id)
                    {
                        for (int i = 1; i <= totalPages; i++)
                        {
                            if (index < i * maxFaceDisplayed)
                            {
                                _displayedPageNumber = i - 1;
                                hasFoundPerson = true;
                                break;
                            }
                        }
                    }
                    if (hasFoundPerson)
                    {
                        break;
                    }

                    index++;
                }
            }
            return _displayedPageNumber;
        }

        /// <summary>
        /// Same steps for an image gallery held in an observable collection, matching images by
        /// ImageFile.Id. maxFaceDisplay serves as the number of images per page.
        /// </summary>
        public static int SetPhotosNewDisplayedPageNumber(
            int currentPageNumber,
            int maxFaceDisplay,
            bool ScreenSizeChanged,
            ISet<PeopleDetailsImageGalleryItemViewModel> selectedImages,
            MvxObservableCollection<PeopleDetailsImageGalleryItemViewModel> imagesView)
        {
            int _displayedPageNumber = currentPageNumber;
            if (selectedImages.Count > 0 && ScreenSizeChanged)
            {
                int index = 0;
                bool hasFoundPhoto = false;
                int totalPages = (imagesView.Count / maxFaceDisplay) + 1;
                foreach (PeopleDetailsImageGalleryItemViewModel fileInView in imagesView)
                {
                    if (fileInView.ImageFile.Id == selectedImages.First().ImageFile.Id)
                    {
                        for (int i = 1; i <= totalPages; i++)
                        {
                            if (index < i * maxFaceDisplay)
                            {
                                _displayedPageNumber = i - 1;
                                hasFoundPhoto = true;
                                break;
                            }
                        }
                    }
                    if (hasFoundPhoto)
                    {
                        break;
                    }

                    index++;
                }
            }
            // Stays currentPageNumber when no image in the collection matched.
            return _displayedPageNumber;
        }
    }
}
