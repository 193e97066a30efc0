/*
 * Gives gallery items a bindable Selected flag plus commands for focus, selection, confirm,
 * reject, reassign and add, each created on first access and cached. Every command calls a virtual
 * hook that does nothing here. Subclasses supply the behaviour by overriding only the hooks they
 * need.
 */
#region

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

#endregion

namespace Nordetia.ViewModels;

public abstract class CommonGalleryItemViewModel : MvxNotifyPropertyChanged
{

	private MvxCommand focusCommand;
	public MvxCommand FocusCommand => focusCommand ??= new(() => Focus());
	/// <summary>
	/// This hook is internal virtual, so only types in this assembly can override it.
	/// </summary>
	internal virtual void Focus() { }

	private MvxCommand replaceSelectionsCommand;
	public MvxCommand ReplaceSelectionsCommand => replaceSelectionsCommand ??= new(() => ReplaceSelections());
	protected virtual void ReplaceSelections() { }

	private MvxCommand toggleSelectionCommand;

	public MvxCommand ToggleSelectionCommand =>
		toggleSelectionCommand ??= new(() => ToggleSelection());
	protected virtual void ToggleSelection() { }

	private MvxCommand rangeSelectCommand;
	public MvxCommand RangeSelectCommand => rangeSelectCommand ??= new(() => RangeSelect());
	protected virtual void RangeSelect() { }

	protected bool selected = false;

	public bool Selected
	{
		get => selected;
		set => SetProperty(ref selected, value);
	}

	private MvxCommand confirmCommand;
	public MvxCommand ConfirmCommand => confirmCommand ??= new(() => Confirm());

	private MvxCommand negatoryCommand;
	/// <summary>
	/// The async lambda is passed as a plain action, so the command does not wait for the task from
	/// NegatoryAction to complete.
	/// </summary>
	public MvxCommand NegatoryCommand => negatoryCommand ??= new(async () => await NegatoryAction());

	private MvxCommand reassignCommand;
	public MvxCommand ReassignCommand => reassignCommand ??= new(() => Reassign());

	private MvxCommand addCommand;
    public MvxCommand AddCommand => addCommand ??= new(() => Add());

	protected virtual Task NegatoryAction()
	{
		return Task.CompletedTask;
	}

	protected virtual void Reassign()
	{
	}

	protected virtual void Confirm()
	{
	}

	protected virtual void Add()
	{
	}

}
