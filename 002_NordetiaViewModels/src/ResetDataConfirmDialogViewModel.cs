/*
 * Confirmation dialog for resetting data: ResetDataCommand closes it with true and CancelCommand
 * closes it with false. CanExecuteDelete is true only when the typed text, after trimming, equals
 * ConfirmWord under case-sensitive ordinal comparison; for example " DELETE " passes but "delete"
 * does not. The commands themselves never check CanExecuteDelete.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    public class ResetDataConfirmDialogViewModel : MvxViewModel<bool, bool>
    {
        private readonly IMvxNavigationService navigationService;

        private string deleteConfirmValue;

        public const string ConfirmWord = "DELETE";

        public string DeleteConfirmValue
        {
            get { return deleteConfirmValue; }
            set
            {
                SetProperty(ref deleteConfirmValue, value);
                // CanExecuteDelete is computed from this value, so its change is raised here for
                // the view.
                RaisePropertyChanged(nameof(CanExecuteDelete));
            }
        }

        private IMvxCommand cancelCommand;
        public IMvxCommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new MvxCommand(async () => await navigationService.Close(this, false))); }
        }

        private IMvxCommand resetDataCommand;
        public IMvxCommand ResetDataCommand
        {
            get { return resetDataCommand ?? (resetDataCommand = new MvxCommand(async () => await navigationService.Close(this, true))); }
        }

        /// <summary>
        /// Returns whether or not deletion can execute
        /// </summary>
        public bool CanExecuteDelete
        {
            get
            {
                return string.Equals((DeleteConfirmValue ?? string.Empty).Trim(), ConfirmWord, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="navigationService">The navigation service</param>
        public ResetDataConfirmDialogViewModel(IMvxNavigationService navigationService)
        {
            this.navigationService = navigationService;
        }

        /// <summary>
        /// The incoming parameter is not used.
        /// </summary>
        public override void Prepare(bool parameter)
        {
        }
    }
}
