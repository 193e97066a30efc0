/*
 * Provides an abstract bindable keyword item. The Keyword is fixed at construction and Selected is
 * observable. Two cached commands call abstract actions that each subclass must implement.
 */
#region

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

#endregion

namespace Nordetia.ViewModels;

public abstract class CommonKeywordItemViewModel : MvxViewModel
{
	private bool selected;
	public bool Selected
	{
		get => selected;
		set => SetProperty(ref selected, value);
	}


	private Keyword keyword;
	public Keyword Keyword
	{
		get => keyword;
		private set => SetProperty(ref keyword, value);
	}

	private MvxCommand leftClickCommand;
	public MvxCommand LeftClickCommand =>
		leftClickCommand ??= new(() => LeftClick_Action());

	protected abstract Task LeftClick_Action();

	private MvxCommand negatoryCommand;
	public MvxCommand NegatoryCommand =>
		negatoryCommand ??= new(() => Negatory_Action());

	protected abstract Task Negatory_Action();

	public CommonKeywordItemViewModel(Keyword keyword)
	{
		this.Keyword = keyword;
	}
}
