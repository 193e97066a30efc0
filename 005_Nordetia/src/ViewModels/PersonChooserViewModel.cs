/*
 * Backs a person chooser that keeps a typed name, lists of recent and popular people taken from
 * their services, and a filtered search list from the people service. UpdateSuggestions fills
 * FilteredPeople for the typed text and can pick a lone match after a short pause. Choosing a
 * recent or popular person copies its name into PersonName, which in turn drives
 * DisplayRecentPeople. The commands do no work of their own but raise async events for a parent to
 * handle. Assign first looks the name up and checks licence counts before raising AssignRequested
 * or CreateNewPersonRequested. ResetState clears the search state and rebuilds the lists on the
 * main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MvvmCross.ViewModels;
using MvvmCross.Commands;

using NLog;
using MvvmCross.Plugin;

namespace Nordetia.ViewModels
{
    public class PersonChooserViewModel
        : NordetiaViewModel
    {
        #region --- Fields ---

        /// <summary>
        /// Static, so one logger is shared by every instance of this view model.
        /// </summary>
        private static ILogger logs = LogManager.GetCurrentClassLogger();

        private readonly Core.Services.Licensing.ILicenseManagerService licenseManagerService;

        protected Core.Services.Entities.IPeopleService peopleService;
        protected IMvxViewModelLoader mvxViewModelLoader;
        protected Core.Services.Entities.IThumbnailService thumbnailService;
        protected Core.Services.Entities.IRecentlyUsedPeopleService recentlyUsedPeopleService;
        protected Core.Services.Entities.IPopularPeopleService popularPeopleService;

        /// <summary>
        /// Public handler fields raised through InvokeAsync; each stays null until a parent
        /// attaches one, so every raise point checks for null first.
        /// </summary>
        public Core.AsyncEventHandler<EventArgs> Cancelled;
        public Core.AsyncEventHandler<EventArgs> UnassignRequested;
        public Core.AsyncEventHandler<EventArgs> DeleteRequested;
        public Core.AsyncEventHandler<EventArgs> AssignRequested;
        public Core.AsyncEventHandler<EventArgs> CreateNewPersonRequested;

        /// <summary>
        /// Set true by the assign action and false by ResetState; while true, the delayed
        /// auto-select in UpdateSuggestions does not fire.
        /// </summary>
        private bool ToggleTextChanged;
        /// <summary>
        /// Last search text that UpdateSuggestions handled; a call with exactly the same text is
        /// ignored until ResetState clears this.
        /// </summary>
        private string PCCLetter;

        private string _personName;

        /// <summary>
        /// Written by the setter and by UpdateSuggestions, but the DisplayRecentPeople getter reads
        /// PersonName instead of this field.
        /// </summary>
        private bool _displayRecentPeople;

        private readonly MvxObservableCollection<PersonChooserPersonViewModel> _recentPeople;
        private readonly MvxObservableCollection<PersonChooserPopularPersonViewModel> _popularPeople;

        /// <summary>
        /// Counts new people requested while a licence people limit applies, and is added to
        /// AmountOfIdPeople in both licence checks; ResetState does not clear it.
        /// </summary>
        public int countPCCForAssign;

        protected int selectionCount;

        private PersonChooserPersonViewModel _selectedRecentPerson;
        private PersonChooserPopularPersonViewModel _selectedPopularPerson;
        private MvxObservableCollection<PersonChooserPersonViewModel> _filteredPeople;

        protected MvxCommand cancelCommand;

        protected MvxCommand deleteCommand;

        protected MvxCommand assignCommand;

        protected MvxCommand unassignCommand;

        private bool _displayDeleteOption;

        #endregion

        #region --- Observable Properties ---

        /// <summary>
        /// Gets or sets the PersonName property value.
        /// </summary>
        public string PersonName
        {
            get { return _personName; }
            set
            {
                // Once the value is stored, a null or empty name also pushes DisplayRecentPeople
                // to true so the view falls back to the recent list.
                SetProperty(ref _personName, value, nameof(PersonName));

                if (string.IsNullOrEmpty(_personName))
                {
                    DisplayRecentPeople = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the DisplayRecentPeople property value.
        /// </summary>
        public bool DisplayRecentPeople
        {
            // True exactly when PersonName is null or empty: "" gives true and "Ann" gives false.
            get { return string.IsNullOrEmpty(PersonName); }
            set { SetProperty(ref _displayRecentPeople, value, nameof(DisplayRecentPeople)); }
        }

        /// <summary>
        /// Gets the RecentPeople property value.
        /// </summary>
        public MvxObservableCollection<PersonChooserPersonViewModel> RecentPeople
        {
            get { return _recentPeople; }
        }

        public MvxObservableCollection<PersonChooserPopularPersonViewModel> PopularPeople
        {
            get { return _popularPeople; }
        }

        /// <summary>
        /// Gets or sets the SelectionCount property value.
        /// </summary>
        public int SelectionCount
        {
            get { return selectionCount; }
            set { SetProperty(ref selectionCount, value, nameof(SelectionCount)); }
        }

        /// <summary>
        /// Gets or sets the SelectedRecentPerson property value.
        /// </summary>
        public PersonChooserPersonViewModel SelectedRecentPerson
        {
            get { return _selectedRecentPerson; }
            set
            {
                // Notifies SelectedPersonName as well, then copies that name into PersonName;
                // clearing both selections yields an empty name, which brings the recent list
                // back.
                SetProperty(ref _selectedRecentPerson, value, nameof(SelectedRecentPerson));
                RaisePropertyChanged(nameof(SelectedPersonName));
                this.PersonName = this.SelectedPersonName;
            }
        }

        public PersonChooserPopularPersonViewModel SelectedPopularPerson
        {
            get { return _selectedPopularPerson; }
            set
            {
                // Same steps as SelectedRecentPerson, so either selection keeps PersonName in
                // step.
                SetProperty(ref _selectedPopularPerson, value, nameof(SelectedPopularPerson));
                RaisePropertyChanged(nameof(SelectedPersonName));
                this.PersonName = this.SelectedPersonName;
            }
        }

        /// <summary>
        /// A recent selection wins over a popular one when both are set; with neither set the
        /// result is an empty string rather than null.
        /// </summary>
        public string SelectedPersonName => _selectedRecentPerson?.Name ?? _selectedPopularPerson?.Name ?? string.Empty;

        /// <summary>
        /// Gets whether or not a non-null person is selected
        /// </summary>
        public bool PersonSelectionExists => _selectedRecentPerson != null || _selectedPopularPerson != null;

        /// <summary>
        /// Gets or sets the FilteredPeople property value.
        /// </summary>
        public MvxObservableCollection<PersonChooserPersonViewModel> FilteredPeople
        {
            get { return _filteredPeople; }
            // The instance is created once in the constructor and then only changed in place with
            // Clear and ReplaceWith, so bound views keep the same collection.
            private set { _filteredPeople = value; }
        }

        #endregion

        #region --- Commands ---

        public MvxCommand CancelCommand
        {
            get
            {
                // Each command is built on first read and cached; its async lambda starts the
                // handler, but the command itself does not wait for the handler to finish.
                if (cancelCommand == null)
                    cancelCommand = new MvxCommand(async () => await CancelAction());

                return cancelCommand;
            }
        }

        public MvxCommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                    deleteCommand = new MvxCommand(async () => await this.HandleDeleteAction());

                return deleteCommand;
            }
        }

        public MvxCommand AssignCommand
        {
            get
            {
                if (assignCommand == null)
                    assignCommand = new MvxCommand(async () => await this.HandleAssignAction());

                return assignCommand;
            }
        }

        public MvxCommand UnassignCommand
        {
            get
            {
                if (unassignCommand == null)
                    unassignCommand = new MvxCommand(async () => await this.HandleUnassignAction());

                return unassignCommand;
            }
        }

        public bool DisplayDeleteOption
        {
            get { return _displayDeleteOption; }
            set { SetProperty(ref _displayDeleteOption, value, nameof(DisplayDeleteOption)); }
        }

        #endregion

        #region --- Constructor ---

        public PersonChooserViewModel(
            Core.Services.Entities.IPeopleService peopleService, 
            IMvxViewModelLoader mvxViewModelLoader, 
            Core.Services.Entities.IRecentlyUsedPeopleService recentlyUsedPeopleService,
            Core.Services.Entities.IPopularPeopleService popularPeopleService,
            Core.Services.Licensing.ILicenseManagerService licenseManagerService)
        {
            // The collections are created here and never replaced, so views that bind to them stay
            // valid for the life of the view model.
            this.ToggleTextChanged = false;
            this.PCCLetter = string.Empty;
            this._recentPeople = new MvxObservableCollection<PersonChooserPersonViewModel>();
            this._popularPeople = new MvxObservableCollection<PersonChooserPopularPersonViewModel>();
            this.countPCCForAssign = 0;
            this.selectionCount = 0;
            this._filteredPeople = new MvxObservableCollection<PersonChooserPersonViewModel>();

            this.peopleService = peopleService;
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.popularPeopleService = popularPeopleService;
            this.licenseManagerService = licenseManagerService;
        }

        #endregion

        #region --- Methods (Protected) ---

        public override Task Initialize()
        {
            // Fills the recent and popular lists synchronously, so the returned task is already
            // complete.
            PopulateRecentPeople();

            // Since we will always display People if nothing has been chosen yet, we may as well set it here.
            this.DisplayRecentPeople = true;
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks the recent selection first, then the popular one, matching the order used by
        /// SelectedPersonName; returns null when nothing is selected.
        /// </summary>
        public Core.Models.TrackedPerson GetSelectedPerson()
        {
            if (_selectedRecentPerson != null)
            {
                return _selectedRecentPerson.Person;
            }
            else if (_selectedPopularPerson != null)
            {
                return _selectedPopularPerson.Person;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// UpdateSuggestions
        /// </summary>
        public async Task UpdateSuggestions(string nameSearchText, bool autoSelectSingleResult)
        {
            // Null text is ignored, and so is a repeat of the last text handled, so calling twice
            // with "An" queries only once.
            if ((nameSearchText != null) && (nameSearchText != this.PCCLetter))
            {
                // If no search string exists, go back to recent people
                var trimmedSearchString = nameSearchText.Trim();
                // Whitespace-only text such as "  " trims to empty, which empties the results and
                // shows the recent list again.
                if (trimmedSearchString.Length == 0)
                {
                    this.FilteredPeople.Clear();
                    this.DisplayRecentPeople = true;
                }
                else
                {
                    // Each match becomes a RecentPerson from its Id and Name and goes through the
                    // same builder as the recent list, so the view model is full or name-only
                    // depending on NordetiaDataProvider.People.
                    var persons = await peopleService.GetPeopleByFilter(trimmedSearchString, 100);
                    var result = new List<PersonChooserPersonViewModel>();
                    foreach (var person in persons)
                    {
                        var personVM = this.CreatePersonChooserRecentPersonViewModel(new Core.Services.Entities.RecentPerson(person.Id, person.Name));
                        result.Add(personVM);
                    }

                    // ReplaceWith swaps in the whole result set in one operation; the notification
                    // raised below makes the view read DisplayRecentPeople again, and its value
                    // still comes from PersonName.
                    this.FilteredPeople.ReplaceWith(result);
                    this._displayRecentPeople = false;

                    // This PropertyChanged invokation is necessary since the executing thread is not the main Xaml/UI thread.
                    await this.RaisePropertyChanged(() => this.DisplayRecentPeople);
                }

                // Stored untrimmed, so "An " and "An" count as different texts.
                this.PCCLetter = nameSearchText;

                // Auto-select is allowed only when the caller asks for it, the text is longer than
                // two characters and exactly one person matched: "Ann" with one hit qualifies,
                // while "An" never does.
                bool autoSelectAndContinue = false;
                if (autoSelectSingleResult)
                {
                    if (nameSearchText?.Length > 2)
                    {
                        autoSelectAndContinue = this.FilteredPeople.Count == 1;
                    }
                }

                if (autoSelectAndContinue)
                {
                    // Give the user a moment to keep typing before selecting the single match.
                    this.InvokeOnMainThread(async () =>
                    {
                        await Task.Delay(350);

                        if (this.FilteredPeople.Count == 1 && !this.ToggleTextChanged)
                        {
                            var matchName = this.FilteredPeople.First().Name;
                            // The lone match must start with the text that was searched, ignoring
                            // case: "ann" matches "Anna", but a hit that only contains the text
                            // elsewhere in its name is not selected.
                            if (matchName.StartsWith(nameSearchText, StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.PersonName = this.FilteredPeople.First().Name;
                                this.FilteredPeople[0].Selected = true;
                                // Assigning SelectedRecentPerson writes PersonName again from the
                                // selected item, which has the same name.
                                this.SelectedRecentPerson = this.FilteredPeople[0];
                            }
                        }
                    }, true);
                }
            }
        }

        /// <summary>
        /// Populate the initial list of recent people from the settings.
        /// </summary>
        public void PopulateRecentPeople()
        {
            // Rebuilds both lists from scratch each time, so repeated calls never add duplicates.
            logs.Debug("Populating recent people.");

            // Clean our initial settings.
            this.RecentPeople.Clear();
            this.PopularPeople.Clear();
            var recentPeople = this.recentlyUsedPeopleService.RecentlyUsedPeople;
            var popularPeople = this.popularPeopleService.PopularPeople;

            logs.Debug("Recent people {recent}", recentPeople.Count);
            logs.Debug("Popular people {popular}", popularPeople.Count);
            foreach (var recentPerson in recentPeople)
            {
                try
                {
                    // A person whose view model throws is logged and skipped, and the loop carries
                    // on with the rest.
                    var personVM = this.CreatePersonChooserRecentPersonViewModel(recentPerson);
                    if (personVM != null)
                    {
                        this.RecentPeople.Add(personVM);
                    }
                }
                catch
                {
                    logs.Warn("Issues loading a recent person.");
                }
            }

            foreach (var popularPerson in popularPeople)
            {
                try
                {
                    var popularPersonVM = this.CreatePersonChooserPopularPersonViewModel(popularPerson);
                    if (popularPersonVM != null)
                    {
                        this.PopularPeople.Add(popularPersonVM);
                    }
                }
                catch
                {
                    logs.Warn("Issues loading a popular person.");
                }
            }
        }

        /// <summary>
        /// Creates a suitable PersonChooserPersonViewModel for the RecentPerson.
        /// </summary>
        protected PersonChooserPersonViewModel CreatePersonChooserRecentPersonViewModel(Core.Services.Entities.RecentPerson recentPerson)
        {
            try
            {
                // A full view model needs a persisted person whose Id is also present in
                // NordetiaDataProvider.People; any other case, including an exception in these
                // checks, ends in a name-only placeholder.
                if (recentPerson.IsPersistedPerson())
                {
                    // For us to recreate a real PersonChooserPersonViewModel, the Person must 
                    // exist in our People data source.
                    if (NordetiaDataProvider.People.ContainsKey(recentPerson.Id))
                    {
                        var person = NordetiaDataProvider.People[recentPerson.Id];
                        return new PersonChooserPersonViewModel(person);
                    }
                }
            }
            catch (Exception ex)
            {
                logs.Warn(ex, "Exception when building recent person {id}, defaulting to Person placeholder.", recentPerson.Id);
            }
            
            // If we can not build a real person, then we will create a placeholder PersonChooserPersonViewModel
            return new PersonChooserPersonViewModel(recentPerson.Name);
        }

        /// <summary>
        /// Creates a suitable PersonChooserPopularPersonViewModel for the PopularPerson.
        /// </summary>
        protected PersonChooserPopularPersonViewModel CreatePersonChooserPopularPersonViewModel(Core.Services.Entities.PopularPerson popularPerson)
        {
            try
            {
                // Uses the same rules as the recent builder but produces the popular view model
                // type.
                if (popularPerson.IsPersistedPerson())
                {
                    // For us to recreate a real PersonChooserPersonViewModel, the Person must 
                    // exist in our People data source.
                    if (NordetiaDataProvider.People.ContainsKey(popularPerson.Id))
                    {
                        var person = NordetiaDataProvider.People[popularPerson.Id];
                        return new PersonChooserPopularPersonViewModel(person);
                    }
                }
            }
            catch (Exception ex)
            {
                logs.Warn(ex, "Exception when building recent person {id}, defaulting to Person placeholder.", popularPerson.Id);
            }

            // If we can not build a real person, then we will create a placeholder PersonChooserPopularPersonViewModel
            return new PersonChooserPopularPersonViewModel(popularPerson.Name);
        }

        protected async Task CancelAction()
        {
            // With no handler attached, this awaits an already completed task and so does nothing.
            await (this.Cancelled?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
        }

        private async Task HandleAssignAction()
        {
            // True when either the selected name or the typed name is non-empty; with both empty,
            // the action does nothing, not even a list refresh.
            bool typedNameNotSelected = !string.IsNullOrEmpty(this.SelectedPersonName) || !string.IsNullOrEmpty(this.PersonName);
            if (typedNameNotSelected)
            {
                // Set before the awaits below so that a pending auto-select from UpdateSuggestions
                // cannot override the name being assigned.
                this.ToggleTextChanged = true;

                // If there is a valid selection, synchronise the names
                if (!string.IsNullOrEmpty(this.SelectedPersonName))
                {
                    // A selection takes priority over typed text, so the lookup uses the selected
                    // person's name.
                    this.PersonName = this.SelectedPersonName;
                }

                // Check whether any people exist with the name entered
                var person = await this.peopleService.GetPersonWithNameAsync(this.PersonName);

                // If the name already exists, set the recent person to that person & tell our 
                // parent view model that it should add said person to the currently selected regions.
                if (null != person)
                {
                    // Known person: assign only when current plus pending IDs stay within the
                    // maximum, e.g. 8 + 1 <= 10 passes and 10 + 1 does not. The selection is set
                    // first so AssignRequested handlers can read it through GetSelectedPerson.
                    if (licenseManagerService.AmountOfIdPeople() + this.countPCCForAssign <= licenseManagerService.MaxIdPeopleAllowed)
                    {
                        this.SelectedRecentPerson = this.CreatePersonChooserRecentPersonViewModel(new Core.Services.Entities.RecentPerson(person.Id, person.Name));
                         await (this.AssignRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
                    }
                }
                else
                {
                    // Unknown name: with a limit, a free slot is required (strict <), e.g. 9 + 0 <
                    // 10 creates and 9 + 1 does not. The counter goes up only after the handler
                    // finishes; without a limit the counter is left unchanged.
                    if (licenseManagerService.HasPeopleCountConstraint())
                    {
                        if (licenseManagerService.AmountOfIdPeople() + this.countPCCForAssign < licenseManagerService.MaxIdPeopleAllowed)
                        {
                            await (this.CreateNewPersonRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
                            this.countPCCForAssign += 1;
                        }
                    }
                    else
                    {
                        await (this.CreateNewPersonRequested?.InvokeAsync(this, new EventArgs()) ?? Task.CompletedTask);
                    }
                    
                }

                // Runs on both paths so the lists pick up whatever the handlers changed in the
                // recent and popular services.
                this.PopulateRecentPeople();
            }
        }

        /// <summary>
        /// Delete the name from the system entirely.
        /// </summary>
        private async Task HandleDeleteAction()
        {
            // Raised only when a handler is attached; the handler alone decides what deleting
            // means.
            if (this.DeleteRequested != null)
            {
                await this.DeleteRequested.InvokeAsync(this, new EventArgs());
            }
        }

        /// <summary>
        /// Unassign the name from all regions
        /// </summary>
        private async Task HandleUnassignAction()
        {
            // Same pattern as delete, with the work left to the UnassignRequested handler.
            if (this.UnassignRequested != null)
            {
                await this.UnassignRequested.InvokeAsync(this, new EventArgs());
            }
        }

        /// <summary>
        /// Resets the view model and refreshes the recent people on the main thread.
        /// </summary>
        public void ResetState()
        {
            logs.Trace("Calling PersonChooserViewModel:ResetState");

            // Instantly reset the state of the search textbox & suggestions.
            this.PCCLetter = string.Empty;
            // The empty PersonName shows the recent list again. PCCLetter was cleared first so
            // that searching the same text later is not skipped, and ToggleTextChanged is cleared
            // below so auto-select works again.
            this.PersonName = string.Empty;
            this.SelectedRecentPerson = null;
            this.SelectedPopularPerson = null;
            this.FilteredPeople.Clear();
            this.SelectionCount = 0;
            this.ToggleTextChanged = false;

            // Only the list rebuild is sent to the main thread, because those collections are
            // bound to the view; the other fields above are reset straight away on the calling
            // thread.
            this.InvokeOnMainThread(() => { PopulateRecentPeople();}, true);
        }

        #endregion
    }
}
