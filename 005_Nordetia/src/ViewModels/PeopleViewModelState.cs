/*
 * Holds a people list's sort category, filter text and page number.
 */
namespace Nordetia.ViewModels
{
	public class PeopleViewModelState
	{
		public SortCategory SortCategory { get; set; }
		public string FilterText { get; set; }
		public int CurrentPageNumber { get; set; }
	}
}
