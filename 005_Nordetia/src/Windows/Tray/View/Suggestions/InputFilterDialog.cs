using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Suggestions
{
    /// <summary>
    /// Asks for one line of text: the message, a text box holding the default value, OK and
    /// Cancel. ShowDialog gives true only for OK; the text is then in ResponseText.
    /// </summary>
    public class InputFilterDialog : Window
    {
        private readonly TextBox responseTextBox;

        public InputFilterDialog(string message, string title, string defaultValue)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }

            responseTextBox = new TextBox { Text = defaultValue ?? string.Empty, MinWidth = 300, Margin = new Thickness(0, 8, 0, 8) };
            var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 8, 0) };
            okButton.Click += (sender, e) => DialogResult = true;
            var cancelButton = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75 };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            panel.Children.Add(responseTextBox);
            panel.Children.Add(buttons);
            Content = panel;

            Loaded += (sender, e) =>
            {
                responseTextBox.Focus();
                responseTextBox.SelectAll();
            };
        }

        public string ResponseText
        {
            get { return responseTextBox.Text; }
        }
    }
}
