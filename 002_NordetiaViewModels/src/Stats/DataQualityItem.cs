using System.Collections.ObjectModel;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Stats
{
    /// <summary>
    /// One row in the data-quality list. Fix and delete each move through available, in progress
    /// and completed states, and those states drive button visibility, enablement and caption.
    /// </summary>
    public class DataQualityItem : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        private bool isExpanded;

        public string Label { get; set; }
        public int Count { get; set; }
        public bool HasDetails => Details.Count > 0;
        /// <summary>
        /// Expansion depends on export details or merge groups, not on Details.
        /// </summary>
        public bool CanExpand => HasExportDetails || HasMergeGroups;
        public bool HasExportDetails => ExportDetails != null && ExportDetails.Count > 0;

        public bool IsExpanded
        {
            get => isExpanded;
            set => SetProperty(ref isExpanded, value);
        }

        public bool HasAffectedImages => AffectedImageIds.Count > 0;

        private bool canDelete;

        public bool CanDelete
        {
            get => canDelete;
            // Every setter that feeds a derived button property raises the whole button group.
            // Without this, the bound buttons would keep stale visibility, enablement or text.
            set
            {
                if (SetProperty(ref canDelete, value))
                    RaiseDeleteButtonState();
            }
        }

        public string DeleteActionLabel
        {
            get => deleteActionLabel;
            set
            {
                // The caption is derived from this label, so a change here must refresh it as
                // well.
                if (SetProperty(ref deleteActionLabel, value))
                    RaisePropertyChanged(nameof(DeleteButtonContent));
            }
        }

        private bool canFix;

        public bool CanFix
        {
            get => canFix;
            set
            {
                if (SetProperty(ref canFix, value))
                    RaiseFixButtonState();
            }
        }

        public string FixActionLabel
        {
            get => fixActionLabel;
            set
            {
                if (SetProperty(ref fixActionLabel, value))
                    RaisePropertyChanged(nameof(FixButtonContent));
            }
        }

        private bool fixInProgress;

        public bool FixInProgress
        {
            get => fixInProgress;
            set
            {
                if (SetProperty(ref fixInProgress, value))
                    RaiseFixButtonState();
            }
        }

        private bool fixCompleted;

        public bool FixCompleted
        {
            get => fixCompleted;
            set
            {
                if (SetProperty(ref fixCompleted, value))
                    RaiseFixButtonState();
            }
        }

        /// <summary>
        /// The button stays visible after CanFix becomes false while work is running or done. This
        /// lets the user see "Working" and then "Done".
        /// </summary>
        public bool ShowFixButton => (CanFix || FixInProgress) || FixCompleted;
        /// <summary>
        /// Enabled only when a fix is available and none has started. This prevents a second run of
        /// the same fix.
        /// </summary>
        public bool IsFixEnabled => CanFix && !FixInProgress && !FixCompleted;

        /// <summary>
        /// Completed takes precedence over in progress, which takes precedence over the configured
        /// label.
        /// </summary>
        public string FixButtonContent =>
            FixCompleted ? Strings.DataQuality_Action_Done :
            FixInProgress ? Strings.DataQuality_Action_Working : FixActionLabel;

        private bool deleteInProgress;

        public bool DeleteInProgress
        {
            get => deleteInProgress;
            set
            {
                if (SetProperty(ref deleteInProgress, value))
                    RaiseDeleteButtonState();
            }
        }

        private bool deleteCompleted;

        public bool DeleteCompleted
        {
            get => deleteCompleted;
            set
            {
                if (SetProperty(ref deleteCompleted, value))
                    RaiseDeleteButtonState();
            }
        }

        /// <summary>
        /// Follows the same visibility rule as the fix button: it stays shown while deleting and
        /// after deleting.
        /// </summary>
        public bool ShowDeleteButton => (CanDelete || DeleteInProgress) || DeleteCompleted;
        public bool IsDeleteEnabled => CanDelete && !DeleteInProgress && !DeleteCompleted;

        /// <summary>
        /// Follows the same caption precedence as the fix button: done first, then working, then
        /// the label.
        /// </summary>
        public string DeleteButtonContent =>
            DeleteCompleted ? Strings.DataQuality_Action_Done :
            DeleteInProgress ? Strings.DataQuality_Action_Working : DeleteActionLabel;

        private void RaiseFixButtonState()
        {
            RaisePropertyChanged(nameof(ShowFixButton));
            RaisePropertyChanged(nameof(IsFixEnabled));
            RaisePropertyChanged(nameof(FixButtonContent));
        }

        private void RaiseDeleteButtonState()
        {
            RaisePropertyChanged(nameof(ShowDeleteButton));
            RaisePropertyChanged(nameof(IsDeleteEnabled));
            RaisePropertyChanged(nameof(DeleteButtonContent));
        }

        public string HelpUrl { get; set; }
        public string HelpLinkLabel { get; set; }
        public bool HasHelpLink => !string.IsNullOrWhiteSpace(HelpUrl);
        public bool HasMergeGroups => MergeGroups.Count > 0;
        public ObservableCollection<string> Details { get; set; } = new ObservableCollection<string>();
        public List<string> ExportDetails { get; set; } = new List<string>();
        public List<long> ExportImageIds { get; set; } = new List<long>();
        public List<long> AffectedImageIds { get; set; } = new List<long>();
        public List<long> DeleteFaceIds { get; set; } = new List<long>();
        public List<long> DeletePersonIds { get; set; } = new List<long>();
        public List<long> FixFaceIds { get; set; } = new List<long>();
        public List<long> RetryMetadataImageIds { get; set; } = new List<long>();
        /// <summary>
        /// These default captions apply until a label is assigned. They are plain literals, not
        /// resource strings.
        /// </summary>
        private string fixActionLabel = "Fix";
        private string deleteActionLabel = "Delete";
        public List<List<long>> MergeGroups { get; set; } = new List<List<long>>();
        public List<long> StaleProxyImageIds { get; set; } = new List<long>();
        public List<long> ClearImplausibleMetadataImageIds { get; set; } = new List<long>();
        public List<long> ResolveDateDiscrepancyImageIds { get; set; } = new List<long>();
    }
}
