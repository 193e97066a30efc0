/*
 * Runs a registration page that embeds a registration-code sub view and switches between it and a
 * top menu using two boolean flags. The constructor loads the embedded RegistrationCodeViewModel
 * through the view model loader, gives it completion and cancel callbacks, seeds its email address
 * and starts on the top menu. Each switch between screens clears both flags, sets one, then raises
 * change notifications for both so the bound view updates together. Completing registration or
 * invoking CloseCommand closes this view model through the navigation service.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public class RegistrationEmailCheckViewModel : NordetiaViewModel
    {
        private Logger _logger;
        private readonly IMvxViewModelLoader _mvxViewModelLoader;

        /// <summary>
        /// These setters raise no notification, so the view only learns of changes through
        /// RaiseSubViewChanges.
        /// </summary>
        public bool ShowRegistrationCodeScreen { get; private set; }
        public bool ShowTopMenuScreen { get; private set; }
        public RegistrationCodeViewModel RegistrationCodeDataContext { get; private set; }
        public UserInfoViewModel UserInfoDataContext { get; private set; }

        #region Commands

        private IMvxCommand _closeCommand;
        public IMvxCommand CloseCommand
        {
            get
            {
                // The command is created on first access and reused, so every binding gets the
                // same instance.
                _closeCommand = _closeCommand ?? new MvxCommand(DoClose);
                return _closeCommand;
            }
        }

        private IMvxCommand _enterRegistrationCodeCommand;
        public IMvxCommand EnterRegistrationCodeCommand
        {
            get
            {
                _enterRegistrationCodeCommand =
                    _enterRegistrationCodeCommand ?? new MvxCommand(DoEnterRegistrationCode);
                return _enterRegistrationCodeCommand;
            }
        }

        #endregion

        #region Initialize

        /// <summary>
        /// newUserEmailMessage defaults to empty and is copied into the embedded view model's
        /// EmailAddress.
        /// </summary>
        public RegistrationEmailCheckViewModel(string newUserEmailMessage = "")
        {
            _logger = LogManager.GetCurrentClassLogger();

            _mvxViewModelLoader = Mvx.IoCProvider.Resolve<IMvxViewModelLoader>();

            // Embed RegistrationCodeViewModel into this page
            RegistrationCodeViewModelParams registrationCodeViewModelParams = new RegistrationCodeViewModelParams
            {
                CompleteAction = RegisterUser,
                CancelAction = RegisterUserWasCanceled,
                ShowTitle = false,
                ShowEmailField = true,
                BackButtonText = "BACK"
            };
            // The view model is loaded with the loader rather than navigated to, so it lives
            // inside this page, and the params object carries the callbacks it calls on completion
            // or cancel.
            RegistrationCodeDataContext = (RegistrationCodeViewModel)this._mvxViewModelLoader.LoadViewModel(
                MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)),
                registrationCodeViewModelParams, null, null);

            RegistrationCodeDataContext.EmailAddress = newUserEmailMessage;

            // The page opens on the top menu, and the registration code screen stays hidden.
            ShowTopMenuScreen = true;
        }
        public override Task Initialize()
        {
            return Task.CompletedTask;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Perpares the messaging to show one of the "sub views" only.
        /// IMPORTANT: These sub views are embedded in this view so we don't user NavigationService.PushAsync;
        /// they are NOT popups.
        /// </summary>
        void PrepForSubView()
        {
            // Both flags are cleared first, so the caller only sets the one screen to show.
            ShowRegistrationCodeScreen = false;
            ShowTopMenuScreen = false;
        }

        void RaiseSubViewChanges()
        {
            RaisePropertyChanged("ShowRegistrationCodeScreen");
            RaisePropertyChanged("ShowTopMenuScreen");
        }

        /// <summary>
        /// Navigate to the Registration Code screen
        /// </summary>
        void DoEnterRegistrationCode()
        {
            PrepForSubView();

            // The spinner and error messages are reset each time the sub view is shown again.
            RegistrationCodeDataContext.ShowBusySpinner = false;
            RegistrationCodeDataContext.HideAllErrorMessages();

            ShowRegistrationCodeScreen = true;

            RaiseSubViewChanges();
        }


        async void RegisterUser()
        {
            // This runs as the embedded view model's CompleteAction, and finishing registration
            // closes this page.
            bool? dialogResult = await NavigationService.Close(this);
        }


        /// <summary>
        /// If registration process was canceled navigate back to the top menu
        /// </summary>
        void RegisterUserWasCanceled()
        {
            PrepForSubView();

            // This runs as CancelAction and returns the page to the top menu.
            ShowTopMenuScreen = true;

            RaiseSubViewChanges();
        }

        void DoClose()
        {
            NavigationService.Close(this);
        }

        #endregion
    }

}
