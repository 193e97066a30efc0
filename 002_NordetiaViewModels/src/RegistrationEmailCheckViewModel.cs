/*
 * Switches one screen between two panels, a top menu and an embedded registration-code form, by
 * toggling boolean flags that the view binds to. The constructor gets the view-model loader from
 * the MvvmCross IoC container and loads a child RegistrationCodeViewModel directly, without
 * navigating to it. It hands the child callbacks into this class and prefills the child's email
 * address. When the child completes, this view model closes; when the child is cancelled, the top
 * menu comes back.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels
{
    public class RegistrationEmailCheckViewModel : NordetiaViewModel
    {
        #region - Fields -
        private readonly IMvxViewModelLoader viewModelLoader;

        private IMvxCommand closeCommand;
        private IMvxCommand enterRegistrationCodeCommand;

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region - MVVM properties -

        public bool ShowRegistrationCodeScreen { get; private set; }
        public bool ShowTopMenuScreen { get; private set; }

        public RegistrationCodeViewModel RegistrationCodeDataContext { get; private set; }
        public UserInfoViewModel UserInfoDataContext { get; private set; }

        public IMvxCommand CloseCommand
        {
            get { return closeCommand ?? (closeCommand = new MvxCommand(() => NavigationService.Close(this))); }
        }

        public IMvxCommand EnterRegistrationCodeCommand
        {
            get { return enterRegistrationCodeCommand ?? (enterRegistrationCodeCommand = new MvxCommand(ShowRegistrationCodeView)); }
        }

        #endregion

        #region - Constructors / Destructors -

        /// <summary>
        /// The child is created here, so it exists before Initialize runs. An omitted argument
        /// leaves the child's email address as an empty string.
        /// </summary>
        public RegistrationEmailCheckViewModel(string newUserEmailMessage = "")
        {
            this.viewModelLoader = Mvx.IoCProvider.Resolve<IMvxViewModelLoader>();

            var registrationCodeViewModelParameters = new RegistrationCodeViewModelParams()
            {
                CompleteAction = new Action(SetValidAndCloseRegistration),
                CancelAction = new Action(ShowTopMenuView),
                ShowTitle = false,
                ShowEmailField = true,
                BackButtonText = "Back"
            };

            this.RegistrationCodeDataContext = (RegistrationCodeViewModel)this.viewModelLoader.LoadViewModel<RegistrationCodeViewModelParams>(
                MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)),
                registrationCodeViewModelParameters,
                null,
                null);

            this.RegistrationCodeDataContext.EmailAddress = newUserEmailMessage;

            // The top menu is the starting panel. It is set with no change notification, so the
            // view reads it on its first binding.
            this.ShowTopMenuScreen = true;

        }

        #endregion

        #region - Method overrides -

        public override Task Initialize()
        {
            return Task.CompletedTask;
        }

        #endregion

        #region - Methods -

        /// <summary>
        /// This sets the flags without raising notifications, so NotifyAllViews must follow it or
        /// the view keeps showing the old panel.
        /// </summary>
        private void HideAllViews()
        {
            this.ShowRegistrationCodeScreen = false;
            this.ShowTopMenuScreen = false;
        }

        private void NotifyAllViews()
        {
            this.RaisePropertyChanged(nameof(ShowRegistrationCodeScreen));
            this.RaisePropertyChanged(nameof(ShowTopMenuScreen));
        }

        /// <summary>
        /// The spinner and error messages are cleared before the form is shown, so reopening it
        /// does not show state left from an earlier attempt.
        /// </summary>
        private void ShowRegistrationCodeView()
        {
            this.HideAllViews();
            this.RegistrationCodeDataContext.ShowBusySpinner = false;
            this.RegistrationCodeDataContext.HideAllErrorMessages();
            ShowRegistrationCodeScreen = true;
            NotifyAllViews();
        }

        private void ShowTopMenuView()
        {
            this.HideAllViews();
            ShowTopMenuScreen = true;
            NotifyAllViews();
        }

        /// <summary>
        /// This is async void because it is passed as a plain Action callback, so nothing awaits it
        /// and the caller never sees a failure from Close.
        /// </summary>
        private async void SetValidAndCloseRegistration()
        {
            await NavigationService.Close(this);
        }
        #endregion

    }
}
