/*
 * Drives the face-naming chooser. It matches typed text against groups and people, offers a
 * create-new row, keeps recent and popular lists, and turns the user's choice into events or
 * commands. UpdateSuggestions fills FilteredPeople from the search text. Choosing a row sets
 * SelectedRecentPerson or SelectedPopularPerson, and that copies the chosen name into PersonName
 * through SelectedPersonName. AssignAction then picks a group, an existing person or a new person,
 * checks the people-count license limit, raises the matching event for the host, and reloads the
 * lists. ResetState clears this state so the chooser can be reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.People;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PersonChooserViewModel : NordetiaViewModel
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// These are async hooks the host subscribes to. Each action awaits its handler, or
		/// completes at once when no handler is attached.
		/// </summary>
		public AsyncEventHandler<EventArgs> Cancelled;
		public AsyncEventHandler<EventArgs> UnassignRequested;
		public AsyncEventHandler<EventArgs> DeleteRequested;
		public AsyncEventHandler<EventArgs> AssignRequested;
		public AsyncEventHandler<EventArgs> CreateNewPersonRequested;

		private readonly ILicenseManagerService licenseManagerService;
		protected IPeopleService peopleService;
		protected IMvxViewModelLoader mvxViewModelLoader;
		protected IThumbnailService thumbnailService;
		protected IRecentlyUsedPeopleService recentlyUsedPeopleService;
		protected IPopularPeopleService popularPeopleService;

		private string personName;
		public string PersonName
		{
			get { return personName; }
			set
			{
				SetProperty(ref personName, value);
				// Clearing the name sends the view back to the recent and popular lists.
				if (string.IsNullOrEmpty(personName))
				{
					DisplayRecentPeople = true;
				}
			}
		}

		private bool displayRecentPeople;
		public bool DisplayRecentPeople
		{
			// The getter ignores the backing field and always derives its value from PersonName.
			// The setter stores the field and notifies through SetProperty.
			get { return string.IsNullOrEmpty(PersonName); }
			set
			{
				SetProperty(ref displayRecentPeople, value);
			}
		}

		/// <summary>
		/// Example: with SelectionCount 3 the label reads "Name 3 Faces:". At 0 the count is left
		/// out.
		/// </summary>
		public string NamingLabelText => SelectionCount > 0 ? $"Name {SelectionCount} Faces:" : "Name Faces:";

		protected int selectionCount = 0;
		public int SelectionCount
		{
			get { return selectionCount; }
			set
			{
				SetProperty(ref selectionCount, value);
				// NamingLabelText is computed from SelectionCount, so its change notification is
				// raised here by hand.
				RaisePropertyChanged("NamingLabelText");
			}
		}

		private PersonChooserPersonViewModel selectedRecentPerson;
		public PersonChooserPersonViewModel SelectedRecentPerson
		{
			get { return selectedRecentPerson; }
			set
			{
				SetProperty(ref selectedRecentPerson, value);
				RaisePropertyChanged("PersonSelectionExists");
				// Copies the selection's derived name into PersonName. SelectedPersonName prefers
				// the recent selection, so setting a popular row while a recent row is selected
				// still copies the recent row's name.
				PersonName = SelectedPersonName;
			}
		}

		private PersonChooserPopularPersonViewModel selectedPopularPerson;
		public PersonChooserPopularPersonViewModel SelectedPopularPerson
		{
			get { return selectedPopularPerson; }
			set
			{
				SetProperty(ref selectedPopularPerson, value);
				RaisePropertyChanged("PersonSelectionExists");
				PersonName = SelectedPersonName;
			}
		}

		public string SelectedPersonName
		{
			get
			{
				if (selectedRecentPerson != null)
				{
					var name = selectedRecentPerson.Name;
					// For a create-new row, the typed text is recovered from the label. Example:
					// "Create New Person: \"Ann Lee\"" yields Ann Lee, the text between the first
					// and last quotes. Without a pair of quotes, the prefix is removed and stray
					// quotes and spaces are trimmed.
					if (name != null && name.StartsWith("Create New Person: "))
					{
						var firstQuote = name.IndexOf('"');
						if (firstQuote != -1)
						{
							var lastQuote = name.LastIndexOf('"');
							if (lastQuote > firstQuote)
							{
								return name.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
							}
						}
						return name.Replace("Create New Person: ", "").Trim('"', ' ');
					}

					// Group rows return the raw group name, not the formatted display name shown
					// in the list.
					if (selectedRecentPerson.IsGroup && selectedRecentPerson.Group != null)
						return selectedRecentPerson.Group.Name;

					return name;
				}
				else if (selectedPopularPerson != null)
				{
					return selectedPopularPerson.Name;
				}
				else
					return string.Empty;
			}
		}

		public bool PersonSelectionExists => selectedRecentPerson != null || selectedPopularPerson != null;

		protected MvxCommand cancelCommand;
		public MvxCommand CancelCommand
		{
			get
			{
				// Each command is created on first access and reused after that.
				if (cancelCommand == null)
					cancelCommand = new MvxCommand(async () => await CancelAction());
				return cancelCommand;
			}
		}

		protected MvxCommand deleteCommand;
		public MvxCommand DeleteCommand
		{
			get
			{
				if (deleteCommand == null)
					deleteCommand = new MvxCommand(async () => await DeleteAction());
				return deleteCommand;
			}
		}

		protected MvxCommand assignCommand;
		public MvxCommand AssignCommand
		{
			get
			{
				if (assignCommand == null)
					assignCommand = new MvxCommand(async () => await AssignAction());
				return assignCommand;
			}
		}

		protected MvxCommand unassignCommand;
		public MvxCommand UnassignCommand
		{
			get
			{
				if (unassignCommand == null)
					unassignCommand = new MvxCommand(async () => await UnassignAction());
				return unassignCommand;
			}
		}

		private bool displayDeleteOption;
		public bool DisplayDeleteOption
		{
			get { return displayDeleteOption; }
			set
			{
				SetProperty(ref displayDeleteOption, value);
			}
		}

		/// <summary>
		/// Stops the delayed auto-select in UpdateSuggestions once an assign has started.
		/// ResetState clears it.
		/// </summary>
		private bool isClosing = false;
		/// <summary>
		/// Holds the raw, untrimmed text from the last search, so a repeated call with the same
		/// text does nothing.
		/// </summary>
		private string lastUsedNameSearchText = string.Empty;

		public MvxObservableCollection<PersonChooserPersonViewModel> FilteredPeople { get; private set; } = new MvxObservableCollection<PersonChooserPersonViewModel>();
		public MvxObservableCollection<PersonChooserPersonViewModel> RecentPeople { get; } = new MvxObservableCollection<PersonChooserPersonViewModel>();
		public MvxObservableCollection<PersonChooserPopularPersonViewModel> PopularPeople { get; } = new MvxObservableCollection<PersonChooserPopularPersonViewModel>();
		/// <summary>
		/// Counts the assignments and new-person requests made through this chooser. It is added to
		/// the licensed people count before comparing against the maximum. ResetState leaves it
		/// unchanged.
		/// </summary>
		public int countPCCForAssign = 0;

		public PersonChooserViewModel
		(
			IPeopleService peopleService,
			IMvxViewModelLoader mvxViewModelLoader,
			IRecentlyUsedPeopleService recentlyUsedPeopleService,
			IPopularPeopleService popularPeopleService,
			ILicenseManagerService licenseManagerService
		)
		{
			this.peopleService = peopleService;
			this.mvxViewModelLoader = mvxViewModelLoader;
			this.recentlyUsedPeopleService = recentlyUsedPeopleService;
			this.popularPeopleService = popularPeopleService;
			this.licenseManagerService = licenseManagerService;
		}

		public override Task Initialize()
		{
			// Loads the recent and popular lists synchronously, so the returned task is already
			// complete.
			PopulateRecentPeople();
			DisplayRecentPeople = true;

			return Task.CompletedTask;
		}

		public TrackedPerson GetSelectedPerson()
		{
			// Group rows carry no Person, so they give null here and are reported through
			// GetSelectedGroup instead.
			if (selectedRecentPerson != null && selectedRecentPerson.IsGroup)
				return null;

			if (selectedRecentPerson != null)
			{
				return selectedRecentPerson.Person;
			}
			else if (selectedPopularPerson != null)
			{
				return selectedPopularPerson.Person;
			}
			else
				return null;
		}

		public TrackedPersonGroup GetSelectedGroup()
		{
			if (selectedRecentPerson != null && selectedRecentPerson.IsGroup)
				return selectedRecentPerson.Group;
			return null;
		}

		/// <summary>Assigns <paramref name="faceIds"/> to the selected group, tracked person, or a new/named person from typed text.</summary>
		public async Task AssignSelectedFacesAsync(ICommandManagerService commandManager, long[] faceIds)
		{
			// A null or empty face array does nothing.
			if (faceIds == null || faceIds.Length == 0) return;

			var group = GetSelectedGroup();
			if (group != null)
			{
				await commandManager.Execute(new AssociateFacesToGroupCommand(faceIds, group.Id));
				return;
			}

			var person = GetSelectedPerson();
			// Without a group, the tracked person's name is used, or else the typed text. If
			// neither gives a name, no command runs.
			var name = person?.Name ?? PersonName;

			if (string.IsNullOrEmpty(name)) return;

			await commandManager.Execute(new AssociateFacesToPersonCommand(faceIds, name));
		}

		public async Task UpdateSuggestions(string nameSearchText, bool autoSelectSingleResult)
		{
			// Null or unchanged text is skipped. The check compares untrimmed text, so "ann"
			// followed by "ann " runs again but produces the same trimmed search.
			if (nameSearchText != null && nameSearchText != lastUsedNameSearchText)
			{
				string nameSearchTextProcessed = nameSearchText.Trim();

				if (nameSearchTextProcessed.Length == 0)
				{
					FilteredPeople.Clear();
					DisplayRecentPeople = true;
				}
				else
				{
					List<PersonChooserPersonViewModel> newFilteredPeople = new List<PersonChooserPersonViewModel>();

					// Groups match on a case-insensitive substring at any text length. They are
					// listed first, sorted by name.
					var matchingGroups = NordetiaDataProvider.Groups.Values
						.Where(g => g.Name != null
							&& g.Name.IndexOf(nameSearchTextProcessed, StringComparison.OrdinalIgnoreCase) >= 0)
						.OrderBy(g => g.Name)
						.ToList();

					foreach (var group in matchingGroups)
						newFilteredPeople.Add(new PersonChooserPersonViewModel(group));

					// People are searched only from three characters on, with at most 100 results.
					// Shorter text shows the matching groups plus a create-new row.
					if (nameSearchTextProcessed.Length >= 3)
					{
						var people = await peopleService.GetPeopleByFilter(nameSearchTextProcessed, 100);

						// The create-new row is left out when a returned person's name equals the
						// text, ignoring case. Example: typing "ann" when a person named "Ann"
						// exists shows no create row.
						bool exactMatchExists = people.Any(p => p.Name.Equals(nameSearchTextProcessed, StringComparison.InvariantCultureIgnoreCase));

						if (!exactMatchExists)
						{
							newFilteredPeople.Add(new PersonChooserPersonViewModel("Create New Person: \"" + nameSearchTextProcessed + "\""));
						}

						foreach (var person in people)
						{
							// Each result goes through the recent-person factory, so it gets the
							// cached TrackedPerson when its id is known and a name-only row
							// otherwise.
							var personChooserRecentPersonViewModel = CreatePersonChooserRecentPersonViewModel(new RecentPerson(person.Id, person.Name));
							newFilteredPeople.Add(personChooserRecentPersonViewModel);
						}
					}
					else
					{
						newFilteredPeople.Add(new PersonChooserPersonViewModel("Create New Person: \"" + nameSearchTextProcessed + "\""));
					}

					// The new list is built separately and then swapped in with ReplaceWith.
					FilteredPeople.ReplaceWith(newFilteredPeople);

					// Writes the field directly and raises the notification by hand. The getter
					// still derives its value from PersonName.
					displayRecentPeople = false;
					await RaisePropertyChanged("DisplayRecentPeople");
				}

				lastUsedNameSearchText = nameSearchText;

				// Auto-select needs more than two characters and exactly one row. Example: typing
				// "Ann" when no group matches and the only person found is named Ann gives a
				// single row.
				if (autoSelectSingleResult && nameSearchText?.Length > 2 && FilteredPeople.Count == 1)
				{
					InvokeOnMainThread(async () =>
					{
						// The 350 ms delay lets further typing replace the list first. The row
						// count and isClosing are checked again after the delay.
						await Task.Delay(350);
						if (FilteredPeople.Count == 1 && !isClosing)
						{
							var match = FilteredPeople.First().Name;
							// A create-new row's name begins with its label, so it is
							// auto-selected only if the typed text is itself a prefix of that
							// label.
							if (match.StartsWith(nameSearchText, StringComparison.InvariantCultureIgnoreCase))
							{
								PersonName = FilteredPeople.First().Name;
								FilteredPeople[0].Selected = true;
								SelectedRecentPerson = FilteredPeople[0];
							}
						}
					});
				}
			}
		}

		/// <summary>
		/// Rebuilds both lists from the services' current contents. An entry that throws is logged
		/// and skipped, so the remaining entries still load.
		/// </summary>
		public void PopulateRecentPeople()
		{
			logger.Debug("Clearing recent people list");
			RecentPeople.Clear();
			PopularPeople.Clear();

			List<RecentPerson> recents = recentlyUsedPeopleService.RecentlyUsedPeople;
			List<PopularPerson> populars = popularPeopleService.PopularPeople;

			logger.Debug("(Re)populating recent people list. List had {0} items", recents.Count);
			logger.Debug("(Re)populating popular people list. List had {0} items", populars.Count);

			foreach (var person in recents)
			{
				try
				{
					PersonChooserPersonViewModel recentPerson = CreatePersonChooserRecentPersonViewModel(person);

					if (recentPerson != null)
					{
						RecentPeople.Add(recentPerson);
					}
				}
				catch
				{
					logger.Warn("Unable to create a recent person from recently used people list");
				}
			}

			foreach (var person in populars)
			{
				try
				{
					PersonChooserPopularPersonViewModel popularPerson = CreatePersonChooserPopularPersonViewModel(person);

					if (popularPerson != null)
					{
						PopularPeople.Add(popularPerson);
					}
				}
				catch
				{
					logger.Warn("Unable to create a popular person from popular people list");
				}
			}
		}

		protected PersonChooserPersonViewModel CreatePersonChooserRecentPersonViewModel(RecentPerson recentPerson)
		{
			try
			{
				// A persisted id found in NordetiaDataProvider.People gives a row bound to the
				// tracked person. An unpersisted entry, an unknown id or an exception falls back
				// to a name-only row.
				if (recentPerson.IsPersistedPerson())
				{
					if (NordetiaDataProvider.People.ContainsKey(recentPerson.Id))
					{
						var trackedPerson = NordetiaDataProvider.People[recentPerson.Id];
						return new PersonChooserPersonViewModel(trackedPerson);
					}
				}
			}
			catch (Exception e)
			{
				logger.Warn(e, "Unable to create recent person for Id {0}", recentPerson.Id);
			}

			return new PersonChooserPersonViewModel(recentPerson.Name);
		}

		protected PersonChooserPopularPersonViewModel CreatePersonChooserPopularPersonViewModel(PopularPerson popularPerson)
		{
			try
			{
				if (popularPerson.IsPersistedPerson())
				{
					if (NordetiaDataProvider.People.ContainsKey(popularPerson.Id))
					{
						var trackedPerson = NordetiaDataProvider.People[popularPerson.Id];
						return new PersonChooserPopularPersonViewModel(trackedPerson);
					}
				}
			}
			catch (Exception e)
			{
				logger.Warn(e, "Unable to create popular person for Id {0}", popularPerson.Id);
			}

			// Uses the same fallback as the recent-person factory, producing a name-only popular
			// row.
			return new PersonChooserPopularPersonViewModel(popularPerson.Name);
		}

		protected async Task CancelAction()
		{
			// With no subscriber, the null-conditional gives null, so the await uses a completed
			// task instead.
			await (Cancelled?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
		}

		async Task AssignAction()
		{
			// Does nothing when neither a selection nor the typed text supplies a name.
			if (!string.IsNullOrEmpty(SelectedPersonName) || !string.IsNullOrEmpty(PersonName))
			{
				isClosing = true;

				// A chosen row's name overrides whatever was typed.
				if (!string.IsNullOrEmpty(SelectedPersonName))
					PersonName = SelectedPersonName;

				var selectedGroup = GetSelectedGroup();
				// If no group row is selected, a group whose name equals the text (ignoring case)
				// is still preferred over people.
				if (selectedGroup == null && !string.IsNullOrEmpty(PersonName))
				{
					selectedGroup = NordetiaDataProvider.Groups.Values.FirstOrDefault(
						g => g.Name != null && g.Name.Equals(PersonName, StringComparison.OrdinalIgnoreCase));
				}

				if (selectedGroup != null)
				{
					// Replaces the selection with a new group row, so AssignRequested handlers can
					// read the group through GetSelectedGroup.
					SelectedRecentPerson = new PersonChooserPersonViewModel(selectedGroup);

					// Group assignment proceeds when the license has no people-count limit, or
					// when licensed people plus this session's count stay below the maximum.
					// Example: 8 used, 1 in session and max 10 gives 9 < 10, so it proceeds and
					// the session count becomes 2.
					if (licenseManagerService.AmountOfIdPeople() + countPCCForAssign < licenseManagerService.MaxIdPeopleAllowed || !licenseManagerService.HasPeopleCountConstraint())
					{
						await (AssignRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
						countPCCForAssign++;
					}
					PopulateRecentPeople();
					return;
				}

				// Looks up an exact name through the people service. A hit assigns to that person,
				// and a miss requests a new person.
				var existingPerson = await peopleService.GetPersonWithNameAsync(PersonName);

				if (existingPerson != null)
				{
					// This branch compares with <=, does not consult HasPeopleCountConstraint and
					// does not increase the session count. Example: 9 used, 1 in session and max
					// 10 gives 10 <= 10, so it proceeds.
					if (licenseManagerService.AmountOfIdPeople() + countPCCForAssign <= licenseManagerService.MaxIdPeopleAllowed)
					{
						SelectedRecentPerson = CreatePersonChooserRecentPersonViewModel(new RecentPerson(existingPerson.Id, existingPerson.Name));
						await (AssignRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
					}
				}
				else
				{
					// New people are limited, and counted in countPCCForAssign, only when the
					// license has a people-count constraint.
					var hasPeopleCountConstraint = licenseManagerService.HasPeopleCountConstraint();
					if (hasPeopleCountConstraint)
					{
						if (licenseManagerService.AmountOfIdPeople() + countPCCForAssign < licenseManagerService.MaxIdPeopleAllowed)
						{
							await (CreateNewPersonRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
							countPCCForAssign++;
						}
					}
					else
					{
						await (CreateNewPersonRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
					}
				}
				// Reloads the recent and popular lists after the event handlers have run.
				PopulateRecentPeople();
			}
		}

		async Task UnassignAction()
		{
			if (UnassignRequested != null)
				await UnassignRequested.InvokeAsync(this, new EventArgs());
		}

		/// <summary>
		/// Returns the chooser to its empty state. Clearing lastUsedNameSearchText lets the next
		/// UpdateSuggestions run even with the same text as before.
		/// </summary>
		public void ResetState()
		{
			logger.Trace("ResetState()");

			lastUsedNameSearchText = string.Empty;
			PersonName = string.Empty;
			// Clearing the recent selection first briefly copies the popular row's name into
			// PersonName. The next line empties it again.
			SelectedRecentPerson = null;
			SelectedPopularPerson = null;
			FilteredPeople.Clear();
			SelectionCount = 0;
			isClosing = false;

			// The list reload is dispatched to the main thread.
			InvokeOnMainThread(() => PopulateRecentPeople());
		}

		async Task DeleteAction()
		{
			// Raises DeleteRequested only when it has a subscriber. Unlike AssignAction, it does
			// not reload the lists.
			if (DeleteRequested != null)
				await DeleteRequested.InvokeAsync(this, new EventArgs());
		}
	}
}
