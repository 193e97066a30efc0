/*
 * Holds the sort category, filter text, group filter text and current page number as one settable
 * snapshot of people-view state.
 */
using MvvmCross;
using Nordetia.Core;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PeopleViewModelState
	{
		public SortCategory SortCategory { get; set; }
		public string FilterText { get; set; }
		public string GroupFilterText { get; set; }
		public int CurrentPageNumber { get; set; }
	}
}
