/*
 * Backs a reset confirmation dialog that returns true when the reset button is used and false when
 * it is cancelled. The delete button's enabled state follows CanExecuteDelete, which is true only
 * when the typed text is exactly "delete".
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using Nordetia.Core.Services;

namespace Nordetia.ViewModels
{
    public class ResetDataConfirmDialogViewModel : MvxViewModel<bool, bool>
    {
        private readonly IMvxNavigationService _navigationService;

        public ResetDataConfirmDialogViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public string DeleteConfirmValue
        {
            get => _deleteConfirmValue;
            set
            {
                SetProperty(ref _deleteConfirmValue, value);
                // CanExecuteDelete is computed from this text, so it is re-announced on every
                // change; typing "Delete" leaves it false because the comparison is
                // case-sensitive.
                RaisePropertyChanged(nameof(CanExecuteDelete));
            }
        }
        private string _deleteConfirmValue;

        /// <summary>
        /// Used to control the enabled state of the "Delete data" button in the UI dialog.
        /// </summary>
        public bool CanExecuteDelete => DeleteConfirmValue == "delete";

        /// <summary>
        /// The incoming value is ignored; the dialog keeps no state from its caller.
        /// </summary>
        public override void Prepare(bool parameter)
        {
        }

        private IMvxCommand _cancelCommandValue = null;
        public IMvxCommand CancelCommand => _cancelCommandValue ?? (_cancelCommandValue = new MvxCommand(async () =>
        {
            // Closes the dialog and hands false back to the awaiting caller.
            await _navigationService.Close(this, false);
        }));

        private IMvxCommand _resetDataCommandValue = null;
        public IMvxCommand ResetDataCommand => _resetDataCommandValue ?? (_resetDataCommandValue = new MvxCommand((async () =>
        {
            // Closes the dialog and hands true back as the result.
            await _navigationService.Close(this, true);
        })));
    }
}
