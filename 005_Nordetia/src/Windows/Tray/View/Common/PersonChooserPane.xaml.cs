using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Common;

/// <summary>
/// The person chooser of the workspaces; its DataContext is the workspace's
/// PersonChooserViewModel.
/// </summary>
public partial class PersonChooserPane : UserControl
{
    public PersonChooserPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
