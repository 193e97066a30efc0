// Stands in for the MsgBox library (not served): the message box service, shown through WPF's own
// MessageBox. A help link is written under the text; the Details button shows as OK.
using System;
using System.Windows;

namespace MsgBox
{
    public enum MsgBoxButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        Details
    }

    public enum MsgBoxImage
    {
        None,
        Information,
        Question,
        Warning,
        Alert,
        Stop
    }

    public enum MsgBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum MsgBoxStyle
    {
        ApplicationDefault
    }

    public interface IMessageBoxService
    {
        MsgBoxStyle Style { get; set; }

        MsgBoxResult Show(string messageBoxText, string caption, MsgBoxButtons buttonOption, MsgBoxImage image,
            MsgBoxResult defaultMsgBoxResult = MsgBoxResult.None, object helpLink = null, string helpLinkTitle = "",
            string helpLabel = "", Func<object, bool> navigateHelplinkMethod = null, bool showCopyMessage = false);

        MsgBoxResult Show(Exception exp, string caption, MsgBoxButtons buttonOption, MsgBoxImage image,
            MsgBoxResult defaultMsgBoxResult = MsgBoxResult.None, object helpLink = null, string helpLinkTitle = "",
            string helpLabel = "", Func<object, bool> navigateHelplinkMethod = null, bool showCopyMessage = false);
    }

    public class MessageBoxService : IMessageBoxService
    {
        public MsgBoxStyle Style { get; set; }

        public MsgBoxResult Show(string messageBoxText, string caption, MsgBoxButtons buttonOption, MsgBoxImage image,
            MsgBoxResult defaultMsgBoxResult = MsgBoxResult.None, object helpLink = null, string helpLinkTitle = "",
            string helpLabel = "", Func<object, bool> navigateHelplinkMethod = null, bool showCopyMessage = false)
        {
            string text = messageBoxText ?? string.Empty;
            if (helpLink != null)
            {
                text += Environment.NewLine + Environment.NewLine + (string.IsNullOrEmpty(helpLabel) ? string.Empty : helpLabel + " ") + helpLink;
            }
            MessageBoxResult result = MessageBox.Show(text, caption ?? string.Empty, ToButton(buttonOption), ToImage(image), ToResult(defaultMsgBoxResult));
            return FromResult(result);
        }

        public MsgBoxResult Show(Exception exp, string caption, MsgBoxButtons buttonOption, MsgBoxImage image,
            MsgBoxResult defaultMsgBoxResult = MsgBoxResult.None, object helpLink = null, string helpLinkTitle = "",
            string helpLabel = "", Func<object, bool> navigateHelplinkMethod = null, bool showCopyMessage = false)
        {
            return Show(exp?.ToString(), caption, buttonOption, image, defaultMsgBoxResult, helpLink, helpLinkTitle, helpLabel, navigateHelplinkMethod, showCopyMessage);
        }

        private static MessageBoxButton ToButton(MsgBoxButtons buttons)
        {
            switch (buttons)
            {
                case MsgBoxButtons.OKCancel:
                    return MessageBoxButton.OKCancel;
                case MsgBoxButtons.YesNo:
                    return MessageBoxButton.YesNo;
                case MsgBoxButtons.YesNoCancel:
                    return MessageBoxButton.YesNoCancel;
                default:
                    return MessageBoxButton.OK;
            }
        }

        private static MessageBoxImage ToImage(MsgBoxImage image)
        {
            switch (image)
            {
                case MsgBoxImage.Information:
                    return MessageBoxImage.Information;
                case MsgBoxImage.Question:
                    return MessageBoxImage.Question;
                case MsgBoxImage.Warning:
                case MsgBoxImage.Alert:
                    return MessageBoxImage.Warning;
                case MsgBoxImage.Stop:
                    return MessageBoxImage.Stop;
                default:
                    return MessageBoxImage.None;
            }
        }

        private static MessageBoxResult ToResult(MsgBoxResult result)
        {
            switch (result)
            {
                case MsgBoxResult.OK:
                    return MessageBoxResult.OK;
                case MsgBoxResult.Cancel:
                    return MessageBoxResult.Cancel;
                case MsgBoxResult.Yes:
                    return MessageBoxResult.Yes;
                case MsgBoxResult.No:
                    return MessageBoxResult.No;
                default:
                    return MessageBoxResult.None;
            }
        }

        private static MsgBoxResult FromResult(MessageBoxResult result)
        {
            switch (result)
            {
                case MessageBoxResult.OK:
                    return MsgBoxResult.OK;
                case MessageBoxResult.Cancel:
                    return MsgBoxResult.Cancel;
                case MessageBoxResult.Yes:
                    return MsgBoxResult.Yes;
                case MessageBoxResult.No:
                    return MsgBoxResult.No;
                default:
                    return MsgBoxResult.None;
            }
        }
    }
}
