/*
 * Lets the user pick string tokens by typing. Once FilterBox holds at least two characters after
 * trimming, its text is matched case-insensitively against TokensSource, and up to
 * NumberOfSuggestions matches fill a popup list. Enter in the box adds the typed text, while Enter
 * or a click on a suggestion adds that item. Both paths go through AddTokenEventHandler, which
 * records SelectedToken, appends to SelectedTokens unless the token is already there, and resets
 * the box. Keyboard handlers move focus between the box and the list, and moves or resizes of the
 * host window nudge the popup to redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using NLog;
using Xceed.Wpf.Toolkit;
using Key = System.Windows.Input.Key;
using UserControl = System.Windows.Controls.UserControl;

namespace Nordetia.Windows.Tray.View.Controls;

/// <summary>
/// Interaction logic for TokenizedSuggestionTextBox.xaml
/// </summary>
public partial class TokenizedSuggestionTextBox : UserControl
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Tokens picked so far; adding and removing cast this to ICollection&lt;string&gt;, so
    /// whatever is bound here must implement that interface for those steps to work.
    /// </summary>
    public IEnumerable<string> SelectedTokens
    {
        get => (IEnumerable<string>)GetValue(SelectedTokensProperty);
        set => SetValue(SelectedTokensProperty, value);
    }

    /// <summary>
    /// Set to each token as it is added, including one already in SelectedTokens, so a binding sees
    /// every pick and not only new ones.
    /// </summary>
    public string SelectedToken
    {
        get => (string)GetValue(SelectedTokenProperty);
        set => SetValue(SelectedTokenProperty, value);
    }

    /// <summary>
    /// Candidate strings for suggestions; while this is null, filtering leaves the previous
    /// suggestions in place.
    /// </summary>
    public IEnumerable<string> TokensSource
    {
        get => (IEnumerable<string>)GetValue(TokensSourceProperty);
        set => SetValue(TokensSourceProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>
    /// Maximum number of suggestions shown, 3 by default; zero or a negative value yields an empty
    /// list, so the popup stays closed.
    /// </summary>
    public int NumberOfSuggestions
    {
        get => (int)GetValue(NumberOfSuggestionsProperty);
        set => SetValue(NumberOfSuggestionsProperty, value);
    }

    public bool DisplaySelectedTokens
    {
        get => (bool)GetValue(DisplaySelectedTokensProperty);
        set => SetValue(DisplaySelectedTokensProperty, value);
    }

    /// <summary>
    /// Binds two-way by default, so assigning a new collection to this property is pushed back to
    /// the bound source.
    /// </summary>
    public static readonly DependencyProperty SelectedTokensProperty =
        DependencyProperty.RegisterAttached(nameof(SelectedTokens),
            typeof(IEnumerable<string>), typeof(TokenizedSuggestionTextBox),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SelectedTokenProperty =
        DependencyProperty.RegisterAttached(nameof(SelectedToken), typeof(string),
            typeof(TokenizedSuggestionTextBox), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty TokensSourceProperty =
        DependencyProperty.RegisterAttached(nameof(TokensSource),
            typeof(IEnumerable<string>), typeof(TokenizedSuggestionTextBox),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.RegisterAttached(nameof(PlaceholderText), typeof(string),
            typeof(TokenizedSuggestionTextBox),
            new FrameworkPropertyMetadata("Add new tag..."));

    public static readonly DependencyProperty NumberOfSuggestionsProperty =
        DependencyProperty.RegisterAttached(nameof(NumberOfSuggestions), typeof(int),
            typeof(TokenizedSuggestionTextBox),
            new FrameworkPropertyMetadata(3));

    public static readonly DependencyProperty DisplaySelectedTokensProperty =
        DependencyProperty.RegisterAttached(nameof(DisplaySelectedTokens), typeof(bool),
            typeof(TokenizedSuggestionTextBox),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Backing list for the popup; FilterSuggestedTokens clears and refills it in place, so the
    /// list bound once in the constructor sees the changes.
    /// </summary>
    private ObservableCollection<string> SuggestedTokens { get; } = new();

    /// <summary>
    /// Seeds SelectedTokens with an empty collection so Contains and Add have a target when no
    /// binding supplies one; ItemsSource is set only after InitializeComponent because the named
    /// parts exist only from then on.
    /// </summary>
    public TokenizedSuggestionTextBox()
    {
        // Constructor.
        SelectedTokens = new ObservableCollection<string>();
        InitializeComponent();
        SuggestedTokenList.ItemsSource = SuggestedTokens;
        SuggestedTokenPopup.Visibility = Visibility.Collapsed;

        // Setup event handlers
        FilterBox.PreviewKeyDown += OnFilterBoxKeyDown;
        // KeyUp, not KeyDown, drives filtering for typed characters, since by then the text box
        // already holds the new character.
        FilterBox.KeyUp += OnFilterBoxKeyUp;
        SuggestedTokenList.KeyDown += FilteredTokenListKeyDown;
        SuggestedTokenList.PreviewKeyDown +=
            SuggestedTokenList_OnPreviewKeyDown;
        // Preview handling catches the click before the list's own handling, so one click both
        // selects and adds the item.
        SuggestedTokenList.PreviewMouseLeftButtonDown +=
            FilteredTokenListClick;
        // Window events are hooked on Loaded because the control has no host window while it is
        // being constructed.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// When Up is pressed on the first suggestion, focus returns to FilterBox, and marking the key
    /// handled stops the list from processing it; on any other item Up moves through the list as
    /// usual.
    /// </summary>
    private void SuggestedTokenList_OnPreviewKeyDown(object sender,
        KeyEventArgs e)
    {
        if (e.Key == Key.Up)
        {
            var listView = (ListView)sender;
            if (listView.Items.Count > 0 && listView.SelectedIndex == 0)
            {
                Dispatcher.Invoke(DispatcherPriority.Input,
                    (Action)delegate { FilterBox.Focus(); });
                e.Handled = true;
            }
        }
    }

    private void FilteredTokenListKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on a focused suggestion adds the selected item through AddToken.
        if (e.Key == Key.Return)
        {
            AddToken();
            e.Handled = true;
        }
    }

    /// <summary>
    /// When the main window is moved, update the popup's position.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(FilterBox);
        // If the control is not inside a Window, no handlers are attached and the popup is not
        // nudged on moves or resizes.
        if (window != null)
        {
            window.LocationChanged += AppMainWindowLocationChanged;
            window.SizeChanged += AppMainWindowSizeChanged;
        }
    }

    private void FilteredTokenListClick(object sender,
        MouseButtonEventArgs e)
    {
        // Check if the click was actually on a ListViewItem
        var clickedItem =
            ItemsControl.ContainerFromElement(sender as ListBox,
                e.OriginalSource as DependencyObject);

        // Clicked item is null, when clicked on scrollbars
        if (clickedItem is ListBoxItem listBoxItem)
        {
            // Selecting the container's content first lets AddToken read it from SelectedItem, the
            // same way the keyboard path does.
            SuggestedTokenList.SelectedItem = listBoxItem.Content;
            AddToken();
        }
    }

    /// <summary>
    /// For Enter, the preview handler has already added any typed text and cleared the selection,
    /// so AddToken here adds only a suggestion still selected at that point.
    /// </summary>
    private void OnFilterBoxKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            AddToken();
            e.Handled = true;
        }
        else
        {
            // Any other key, including arrows and modifiers, re-runs the filter with the box's
            // current text.
            FilterSuggestedTokens();
        }
    }

    private void OnFilterBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Down only leaves the box while the popup is open; otherwise the key reaches the text box
        // normally.
        if (e.Key == Key.Down && SuggestedTokenPopup.IsOpen)
        {
            Dispatcher.Invoke(DispatcherPriority.Input, (Action)delegate
            {
                if (SuggestedTokenList.Items.Count > 0)
                {
                    // Selecting index 0 and focusing its container lets Up return focus through
                    // SuggestedTokenList_OnPreviewKeyDown, and lets Enter add the item through
                    // FilteredTokenListKeyDown.
                    SuggestedTokenList.SelectedIndex = 0;

                    // Change focus to the first list view item.
                    ((ListBoxItem)SuggestedTokenList.ItemContainerGenerator.ContainerFromItem(
                        SuggestedTokenList.Items[0])).Focus();
                }
            });

            // Marking Down handled keeps the text box from also acting on it.
            e.Handled = true;
        }
        else if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            // Preview runs before the deletion, so this pass filters the old text; KeyUp then
            // filters again with the shortened text.
            FilterSuggestedTokens();
        }
        else if (e.Key == Key.Return)
        {
            // When the box holds text, that text is added and the selection cleared here, before
            // KeyUp runs.
            FilterBoxEnterKeyDown();
        }
    }

    private void RemovedSelectedTokenMouseDown(object sender,
        MouseButtonEventArgs e)
    {
        // The token to remove comes from the Tag of the clicked element; Remove deletes the first
        // equal string and does nothing if none matches.
        var token = (string)((FrameworkElement)sender).Tag;
        (SelectedTokens as ICollection<string>).Remove(token);
    }

    private void AddToken()
    {
        // Add the selected suggested tag.
        var selectedToken = SuggestedTokenList.SelectedItem as string;
        // A null or non-string selection, or an empty string, adds nothing.
        if (!string.IsNullOrEmpty(selectedToken))
        {
            AddTokenEventHandler(selectedToken);
        }
    }

    private void FilterSuggestedTokens()
    {
        var filter = FilterBox.Text.Trim();
        // Under two characters after trimming, the popup closes without touching SuggestedTokens;
        // for example " a " trims to "a", which has length 1.
        if (filter.Length < 2)
        {
            SuggestedTokenPopup.IsOpen = false;
            SuggestedTokenPopup.Visibility = Visibility.Collapsed;
            return;
        }

        Dispatcher.Invoke(DispatcherPriority.Input,
            (Action)delegate
            {
                if (TokensSource != null)
                {
                    SuggestedTokens.Clear();
                    if (!string.IsNullOrEmpty(filter) && filter.Length >= 1)
                    {
                        // Matching is a case-insensitive substring test, and results are sorted
                        // and then capped; for example, filter "ad" over Cat, badge and Addition
                        // keeps badge and Addition, ordered Addition then badge.
                        foreach (var option in TokensSource
                                     .Where(s =>
                                         s.ToLower().Contains(filter.ToLower()))
                                     .OrderBy(s => s)
                                     .Take(NumberOfSuggestions))
                        {
                            SuggestedTokens.Add(option);
                        }
                    }
                }

                // The popup opens only when at least one suggestion matched.
                SuggestedTokenPopup.IsOpen = SuggestedTokens.Count() > 0;
                SuggestedTokenPopup.Visibility = SuggestedTokens.Count() > 0
                    ? Visibility.Visible
                    : Visibility.Hidden;
            });
    }

    /// <summary>
    /// Clears unfinished text when focus leaves for anything other than the box or the first
    /// suggestion; the first-item check matches the focus move made by the Down key handler.
    /// </summary>
    private void FilterBoxLostKeyboardFocus(object sender,
        KeyboardFocusChangedEventArgs e)
    {
        var listViewItem = e.NewFocus as ListViewItem;
        var suggestedTagsIsFocus = listViewItem != null &&
                                   SuggestedTokenList.Items.Count > 0 &&
                                   listViewItem.Content ==
                                   SuggestedTokenList.Items[0];

        // Filter box should only be cleared when focus has moved elsewhere.
        // We don't want it to be cleared if focus is shift-tabbed back to FilterBox, or if the first element of the FilterList is focused.
        if (e.NewFocus != FilterBox && !suggestedTagsIsFocus &&
            !string.IsNullOrEmpty(FilterBox.Text))
        {
            FilterBox.Text = string.Empty;
            e.Handled = true;
        }
    }

    private void FilterBoxEnterKeyDown()
    {
        // Add whatever text is in the text box as a token.
        var userInput = FilterBox.Text;
        // Empty text adds nothing, but text made only of spaces is added as it stands, since no
        // trimming happens here.
        if (!string.IsNullOrEmpty(userInput))
        {
            AddTokenEventHandler(userInput);
        }
    }

    private void AddTokenEventHandler(string rawToken)
    {
        SelectedToken = rawToken;
        // add token to token collection, only if token is not already present in Tokens.
        // Although the textbox does check for string equality for exact match, it doesn't check for more general string equality.
        // (eg. the string Addition != addition)
        // The tokens should be unique so as to not annoy the user.
        if (!SelectedTokens.Contains(rawToken))
        {
            (SelectedTokens as ICollection<string>).Add(rawToken);
        }

        // Clearing the selection, closing the popup and emptying the box reset the control for the
        // next token, and focus returns to FilterBox so typing can continue.
        SuggestedTokenList.SelectedItem = null;
        SuggestedTokenList.UnselectAll();
        SuggestedTokenPopup.IsOpen = false;
        FilterBox.Text = "";
        FilterBox.Focus();
    }

    /// <summary>
    /// Touch the popup HorizontalOffset in order to force redraw.
    /// Forces it to redraw at the new MainWindow location.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void AppMainWindowLocationChanged(object sender,
        EventArgs e)
    {
        // The offset goes to the stored value plus 1 and straight back, for example 0 to 1 to 0,
        // so it ends unchanged.
        var storePopupHorizontalOffset = SuggestedTokenPopup.HorizontalOffset;
        SuggestedTokenPopup.HorizontalOffset =
            storePopupHorizontalOffset + 1;
        SuggestedTokenPopup.HorizontalOffset = storePopupHorizontalOffset;
    }

    /// <summary>
    /// Touch the popup HorizontalOffset in order to force redraw.
    /// Forces it to redraw at the new MainWindow configuration (maximized vs.
    /// normal).
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void AppMainWindowSizeChanged(object sender,
        SizeChangedEventArgs e)
    {
        // Same nudge as on a location change, applied after resizes.
        var storePopupHorizontalOffset = SuggestedTokenPopup.HorizontalOffset;
        SuggestedTokenPopup.HorizontalOffset =
            storePopupHorizontalOffset + 1;
        SuggestedTokenPopup.HorizontalOffset = storePopupHorizontalOffset;
    }
}
