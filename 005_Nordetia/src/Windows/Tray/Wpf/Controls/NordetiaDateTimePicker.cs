/*
 * Extends the toolkit date-time picker so every text change, including typing, is passed straight
 * to SyncTextAndValueProperties to update the value.
 */
using NLog;
using Xceed.Wpf.Toolkit;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
    public class NordetiaDateTimePicker : DateTimePicker
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        protected override void OnTextChanged(string previousValue, string currentValue)
        {
            base.OnTextChanged(previousValue, currentValue);
            SyncTextAndValueProperties(true, currentValue);
        }
    }
}
