/*
 * A WPF main window hosted by MvvmCross, whose constructor only loads its XAML-defined content.
 */
using System.Runtime.CompilerServices;
using MvvmCross.Platforms.Wpf.Views;

namespace Nordetia.Windows.Tray
{
	public partial class MainWindow : MvxWindow
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MainWindow()
		{
			this.InitializeComponent();
		}
	}
}
