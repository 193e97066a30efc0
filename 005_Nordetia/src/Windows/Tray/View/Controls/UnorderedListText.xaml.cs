/*
 * Hosts a single string, exposed as Text, for its XAML markup to show; the property binds two-way
 * by default, so edits made through the control can flow back to the bound source.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Controls;

/// <summary>
/// Interaction logic for UnorderedListText.xaml
/// </summary>
public partial class UnorderedListText : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(nameof(Text), typeof(string),
            typeof(UnorderedListText),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public UnorderedListText()
    {
        // Constructor.
        InitializeComponent();
    }
}
