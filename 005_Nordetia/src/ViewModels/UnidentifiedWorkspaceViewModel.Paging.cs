/*
 * Pages through one of three face lists (lone faces, saved-for-later faces, or all faces of the
 * current cluster), chosen by the IsDisplayingLoneFaces and IsDisplayingSavedForLaterFaces flags,
 * and commits marked faces. Both paging methods follow the same sequence: set
 * IsReplacingDisplayedLoneFaces, await ValidateFacesAsync, move currentPage with wrap-around,
 * rebuild the matching window, await RefreshFaceViewsAsync, clear the flag and call
 * UpdateRowCount. DeleteMarkedFaces uses the pendingFaceIndex counter and
 * IsCommittingIntendedActions to keep ProcessFacesAsync from running again while a commit is still
 * in progress.
 */
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Messages;
using Nordetia.Core.Models;
using Nordetia.Messages;
using Nordetia.Services.Services;
using Nordetia.TronClient;
using Nordetia.ViewModels.Unidentified.Interfaces;
using MvvmCross.Plugin.Messenger;
using Nordetia.Common;
using Nordetia.Ui.Common.ViewModels.Messages;
using Nordetia.Ui.Common.ViewModels.Search;
using Nordetia.ViewModels.ContentPanel;

using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;



namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {

        /// <summary>
        /// Runs ProcessFacesAsync only when no commit is in progress; a call that arrives while one
        /// is running just logs and does not start a second commit.
        /// </summary>
        public async Task DeleteMarkedFaces()
        {
            // Zero means no commit is currently in progress.
            if (pendingFaceIndex == 0)
            {
                try
                {
                    // Incremented before the first await, so a call that re-enters while the
                    // busy flag is announced or during ProcessFacesAsync sees a nonzero value.
                    pendingFaceIndex++;
                    IsCommittingIntendedActions = true;
                    await this.RaisePropertyChanged("IsCommittingIntendedActions");

                    await ProcessFacesAsync();
                }
                finally
                {
                    // Math.Max keeps the counter from going below zero, so after the single
                    // increment above it returns to 0 (1 becomes 0) and later calls can commit
                    // again.
                    pendingFaceIndex = Math.Max(pendingFaceIndex - 1, 0);
                    // Inside finally, so the busy flag is cleared and its change announced even if
                    // ProcessFacesAsync throws.
                    IsCommittingIntendedActions = false;
                    await this.RaisePropertyChanged("IsCommittingIntendedActions");
                }
            }
            else
            {
                logger.Debug("Intended actions are already being committed");
            }

            // Reached on both paths, so assignments are cleared even when the commit was skipped
            // as a duplicate.
            selectedClusterInfo.ClearItemAssigned();
        }

        /// <summary>
        /// Moves currentPage forward by one in the displayed list, wrapping from the last page back
        /// to page 0.
        /// </summary>
        public async Task DisplayAssignedLoneFacesPrev()
        { 
            if (IsDisplayingLoneFaces)
            {
                IsReplacingDisplayedLoneFaces = true;
                // A false result leaves currentPage and the displayed faces unchanged and only
                // clears the replacing flag.
                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                }
                else
                { 
                    // Ceiling division: 25 faces with MaxFaceDisplayed 10 gives 24 / 10 + 1 = 3
                    // pages. An empty list gives -1 / 10 + 1 = 1, because integer division
                    // truncates toward zero, so the page count is never below 1.
                    int loneFacePageCount = (loneFaces.Count - 1) / MaxFaceDisplayed + 1;
                    // Wraps forward: on page 2 of 3, currentPage + 1 equals 3, so the page goes
                    // back to 0.
                    if (currentPage + 1 >= loneFacePageCount)
                    {
                        currentPage = 0;
                    }
                    else
                    {
                        currentPage++;
                    }

                    // Called after currentPage changes, so the window is built with the new page
                    // index before the views are refreshed.
                    CreateUnidentifiedFacesWindow();
                    await RefreshFaceViewsAsync();

                    // Cleared only after the refresh has finished, so the flag stays set during
                    // the whole replacement.
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            }
            else if (IsDisplayingSavedForLaterFaces)
            {
                IsReplacingDisplayedLoneFaces = true;
                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                }
                else
                { 
                    // Same page-count formula, applied to savedForLaterFaces.
                    int savedFacePageCount = (savedForLaterFaces.Count - 1) / MaxFaceDisplayed + 1;
                    if (currentPage + 1 >= savedFacePageCount)
                    {
                        currentPage = 0;
                    }
                    else
                    {
                        currentPage++;
                    }

                    CreateSavedForLaterFacesWindow();
                    await RefreshFaceViewsAsync();
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            } else {
                // Neither flag is set, so paging runs over allFaces and the current cluster's
                // window.
                IsReplacingDisplayedLoneFaces = true;

                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                } else { 
                    int otherFacePageCount = (allFaces.Count - 1) / MaxFaceDisplayed + 1;
                    if (currentPage + 1 >= otherFacePageCount)
                    {
                        currentPage = 0;
                    }
                    else
                    {
                        currentPage++;
                    }
                    CreateCurrentClusterFaceWindow();

                    await RefreshFaceViewsAsync();
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            }
        }

        /// <summary>
        /// Moves currentPage back by one in the displayed list, wrapping from page 0 to the last
        /// page.
        /// </summary>
        public async Task DisplayAssignedLoneFaces()
        {
            if (IsDisplayingLoneFaces)
            {
                IsReplacingDisplayedLoneFaces = true;
                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                }
                else
                {
                    int loneFacePageCount = (loneFaces.Count - 1) / MaxFaceDisplayed + 1;
                    // Wraps backward: from page 0 with 3 pages, currentPage becomes 2. With one
                    // page it stays at 0.
                    if (currentPage - 1 < 0)
                    {
                        currentPage = loneFacePageCount - 1;
                    }
                    else
                    {
                        currentPage--;
                    }
                    CreateUnidentifiedFacesWindow();
                    await RefreshFaceViewsAsync();
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            }
            else if (IsDisplayingSavedForLaterFaces)
            {
                IsReplacingDisplayedLoneFaces = true;
                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                }
                else
                { 
                    int savedFacePageCount = (savedForLaterFaces.Count - 1) / MaxFaceDisplayed + 1;
                    if (currentPage - 1 < 0)
                    {
                        // Uses the saved-for-later page count, so wrapping lands on that list's
                        // last page.
                        currentPage = savedFacePageCount - 1;
                    }
                    else
                    {
                        currentPage--;
                    }

                    CreateSavedForLaterFacesWindow();
                    await RefreshFaceViewsAsync();
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            } else {
                IsReplacingDisplayedLoneFaces = true;

                var canContinue = await ValidateFacesAsync();
                if (!canContinue)
                {
                    IsReplacingDisplayedLoneFaces = false;
                } else { 
                    int otherFacePageCount = (allFaces.Count - 1) / MaxFaceDisplayed + 1;
                    if (currentPage - 1 < 0)
                    {
                        // Wraps to the last page of allFaces, computed from the same formula.
                        currentPage = otherFacePageCount - 1;
                    } 
                    else
                    {
                        currentPage--;
                    }
                    // Rebuilt after currentPage changes, as in the other branches.
                    CreateCurrentClusterFaceWindow();

                    await RefreshFaceViewsAsync();
                    IsReplacingDisplayedLoneFaces = false;
                    UpdateRowCount();
                }
            }
        }
    }
}
