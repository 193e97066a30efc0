using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Common;

/// <summary>
/// Entry of a registration code; its DataContext is a RegistrationCodeViewModel.
/// </summary>
public partial class RegistrationCodePane : UserControl
{
    public RegistrationCodePane()
    {
        // Constructor.
        InitializeComponent();
    }
}
