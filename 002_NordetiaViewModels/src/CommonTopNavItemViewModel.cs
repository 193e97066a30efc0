/*
 * Models a top navigation entry built from a parameter object. The constructor copies the labels,
 * icons, count and badge state, and subscribes the supplied click handler to SelectionTriggered. A
 * click marks the entry selected when toggling is allowed and then raises that event. Dispose
 * removes the handler again.
 */
#region

using MvvmCross.ViewModels;
using MvvmCross.Commands;
using Nordetia.ViewModels.Resources;
using System;

#endregion

namespace Nordetia.ViewModels;





public class CommonTopNavItemViewModel : MvxNotifyPropertyChanged, IDisposable
{

	// Public properties
	public string Label { get; private set; }
	public string ToolTip { get; private set; }
	public string DefaultIconSource { get; private set; }
	public string SelectedIconSource { get; private set; }

	private bool selected = false;
	public bool Selected
	{
		get => selected;
		set => SetProperty(ref selected, value);
	}

	private bool hasBadge = false;
	public bool HasBadge
	{
		get => hasBadge;
		set => SetProperty(ref hasBadge, value);
	}

	public long count;
	public long Count
	{
		get => count;
		set 
		{ 
			SetProperty(ref count, value); 
			// CountGreaterThanZero has no backing field, so its change must be raised here for
			// bindings to update when Count crosses zero, for example going from 0 to 3.
			RaisePropertyChanged(nameof(CountGreaterThanZero));
		}
	}
	public bool CountGreaterThanZero => Count > 0;

	public EventHandler? SelectionTriggeredAction;
	public event EventHandler? SelectionTriggered;

	private MvxCommand? clickCommand;
	public MvxCommand ClickCommand => clickCommand ??= new (() => Click());
	public bool LastRightButton => lastRightButton;
	private bool lastRightButton;
	private readonly bool canToggleSelection;

	private bool _visible = true;

	private string _iconSource;

	public CommonTopNavItemViewModel(CommonTopNavItemParams parameters)
	{

		Label = parameters.Label;
		ToolTip = parameters.ToolTip;
		DefaultIconSource = parameters.IconSource;
		SelectedIconSource = parameters.IconSelectedSource;
		SelectionTriggeredAction = parameters.ClickEventHandler;
		Selected = parameters.Selected;
		// A missing CanToggleSelection value counts as true, so entries toggle unless the
		// parameters say otherwise.
		canToggleSelection = parameters.CanToggleSelection ?? true;
		Count = parameters.Count;
		HasBadge = parameters.Badge;
		// Identifies the settings entry by comparing its tooltip with the localized settings
		// tooltip string.
		lastRightButton = ToolTip == Strings.NavMenu_Settings_Tooltip;

		// The handler is also kept in SelectionTriggeredAction so that Dispose can unsubscribe the
		// same delegate later.
		if (SelectionTriggeredAction != null)
			SelectionTriggered += parameters.ClickEventHandler;
	}

	private void Click()
	{
		// This only ever sets Selected to true; nothing in this class sets it back to false.
		if (canToggleSelection)
			Selected = true;
		SelectionTriggered?.Invoke(this, new EventArgs());
	}


	public void Dispose()
	{
		// Clearing the field after unsubscribing makes a second Dispose call do nothing.
		if (SelectionTriggeredAction != null)
			SelectionTriggered -= SelectionTriggeredAction;
		SelectionTriggeredAction = null;
	}
    /// <summary>
    /// This is separate from DefaultIconSource and SelectedIconSource. The constructor does not set
    /// it, so it stays null until assigned.
    /// </summary>
    public string IconSource
    {
        get => _iconSource;
        set => SetProperty(ref _iconSource, value);
    }

    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }
}
