/*
 * Shows a titled notification; the second overload takes an async handler that runs when the
 * notification is clicked.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    public interface IUserNotificationService
    {
        void ShowNotification(string title, string text);
        void ShowNotification(string title, string text, System.Func<Task> clickHandler);
    }
}
