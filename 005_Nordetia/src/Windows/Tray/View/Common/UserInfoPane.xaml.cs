using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Common;

/// <summary>
/// Entry of the user's email address for a free licence; its DataContext is a UserInfoViewModel.
/// </summary>
public partial class UserInfoPane : UserControl
{
    public UserInfoPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
