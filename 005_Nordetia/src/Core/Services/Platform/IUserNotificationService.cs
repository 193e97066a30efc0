/*
 * Shows notifications with title and text, optionally with an asynchronous click handler; also
 * declares license-expiry reminder link destinations.
 */
using System;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    public enum LicenseExpiryReminderLinkDestinaton
    {
        LicenseDialog,
        TagThatPhotoWebsite,
    }

    public interface IUserNotificationService
    {
        void ShowNotification(string title, string text);
        void ShowNotification(string title, string text, Func<Task> clickHandler);
    }
}
