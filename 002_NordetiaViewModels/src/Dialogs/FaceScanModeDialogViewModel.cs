/*
 * Holds the user's choice between two face scan modes for a dialog and exposes it both as one enum
 * property and as two booleans that are always opposite, one per mode. Setting either boolean to
 * true writes the enum and raises change notices for both booleans, so the option that lost its
 * mark clears too. OK raises ScanModeSelected with the current mode and Cancel raises Cancelled.
 * The host learns the outcome only by subscribing to these events.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Repository.Enums;

namespace Nordetia.ViewModels.Dialogs
{
    public class FaceScanModeDialogViewModel : MvxViewModel
    {
        private FaceScanMode selectedScanMode;

        /// <summary>
        /// The starting mode defaults to AddNewFaces when the caller passes none.
        /// </summary>
        public FaceScanModeDialogViewModel(FaceScanMode defaultMode = FaceScanMode.AddNewFaces)
        {
            SelectedScanMode = defaultMode;
            OkCommand = new MvxCommand(OnOk);
            CancelCommand = new MvxCommand(OnCancel);
        }

        /// <summary>
        /// The setter raises a change notice for this property only. The two boolean views are
        /// refreshed by their own setters.
        /// </summary>
        public FaceScanMode SelectedScanMode
        {
            get => selectedScanMode;
            set => SetProperty(ref selectedScanMode, value);
        }

        public bool IsAddNewFacesSelected
        {
            get => SelectedScanMode == FaceScanMode.AddNewFaces;
            set
            {
                // A false value is ignored, so clearing one option leaves the mode as it was until
                // the other option is set to true.
                if (value)
                {
                    SelectedScanMode = FaceScanMode.AddNewFaces;
                    RaisePropertyChanged(() => IsAddNewFacesSelected);
                    RaisePropertyChanged(() => IsExistingFacesOnlySelected);
                }
            }
        }

        public bool IsExistingFacesOnlySelected
        {
            get => SelectedScanMode == FaceScanMode.ExistingFacesOnly;
            set
            {
                if (value)
                {
                    SelectedScanMode = FaceScanMode.ExistingFacesOnly;
                    RaisePropertyChanged(() => IsAddNewFacesSelected);
                    RaisePropertyChanged(() => IsExistingFacesOnlySelected);
                }
            }
        }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public event EventHandler<FaceScanMode>? ScanModeSelected;
        public event EventHandler? Cancelled;

        private void OnOk()
        {
            // With no subscriber, the null-conditional call does nothing and the choice is
            // dropped.
            ScanModeSelected?.Invoke(this, SelectedScanMode);
        }

        private void OnCancel()
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
