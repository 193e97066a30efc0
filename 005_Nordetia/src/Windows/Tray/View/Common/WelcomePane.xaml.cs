using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Common;

/// <summary>
/// The welcome screen inside the dashboard; its DataContext is the dashboard's WelcomeViewModel.
/// </summary>
public partial class WelcomePane : UserControl
{
    public WelcomePane()
    {
        // Constructor.
        InitializeComponent();
    }
}
