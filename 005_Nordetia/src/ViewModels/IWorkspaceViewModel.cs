using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Transient workspaces must implement IWorkspaceViewModel; persistent ones:
    /// - Library
    /// - Identified
    /// - Unidentified (actually an item of Unidentified collections but currently registered inside distinctly)
    /// - PhotoDetails
    /// </summary>
    public interface IWorkspaceViewModel : IMvxViewModel
    {
        // NORDETIA is a bit more complicated with sub-nav based upon ViewModel type.
        // This removes the requirement for relying on CallBase, inheriting the
        // from a ViewModel enables the ID or Signature pivotbars.
        Type TopNavViewModelType { get; }

        // Used for passing parameters to the target Workspace
        IDictionary<string, object> PassoverParameters { set; }

        // Used to prepare parameters to passover to the target Workspace
        IDictionary<string, object> ParametersToPassover { get; }

        /// <summary>
        /// Prepares the source workspace's outgoing values, which are read through
        /// ParametersToPassover.
        /// </summary>
        void PrepareParametersToPassover();
        /// <summary>
        /// Applies the values that were set through PassoverParameters in the target workspace.
        /// </summary>
        void PreparePassoverParameters();

        /// <summary>
        /// Lets a workspace veto navigation, for example while it has unsaved state.
        /// </summary>
        Task<bool> IsValidStateForNavigation();
    }
}
