using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    public class UserNotificationService : IUserNotificationService
    {
        private readonly App _app;
        public UserNotificationService()
        {
            // Requires Application.Current to be this tray App; the cast throws otherwise.
            _app = (App)Application.Current;
        }

        /// <summary>
        /// The click handler is passed through to the balloon tip; Invoke blocks the calling thread
        /// until the UI thread has shown it.
        /// </summary>
        public void ShowNotification(string title, string text, Func<Task> clickHandler)
        {
            // We must invoke anything that touches the UI on the UI thread
            Application.Current.Dispatcher.Invoke(() => _app.ShowNotificationBalloonTip(title, text, clickHandler), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Without a handler, clicking the balloon brings the main window forward.
        /// </summary>
        public void ShowNotification(string title, string text)
        {
            // We must invoke anything that touches the UI on the UI thread
            Application.Current.Dispatcher.Invoke(() => _app.ShowNotificationBalloonTip(title, text, () =>
            {
                ((App)(Application.Current)).ActivateMainWindow();
                return Task.CompletedTask;
            }), DispatcherPriority.Normal);
        }
    }
}
