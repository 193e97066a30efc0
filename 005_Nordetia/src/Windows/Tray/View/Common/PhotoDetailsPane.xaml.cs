using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Common;

/// <summary>
/// The photo details pane of the workspaces; its DataContext is the workspace's
/// PhotoDetailsPaneBaseViewModel.
/// </summary>
public partial class PhotoDetailsPane : UserControl
{
    public PhotoDetailsPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
