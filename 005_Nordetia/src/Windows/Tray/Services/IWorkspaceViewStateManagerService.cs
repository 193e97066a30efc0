/*
 * Sets an image panel width state for a named subview via a WPF ColumnDefinition.
 */
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Services
{
    public interface IWorkspaceViewStateManagerService
    {
        void SetImagePanelSize(ColumnDefinition imagePanel, string subview, double actualWidth);
    }
}
