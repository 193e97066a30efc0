/*
 * Top navigation bar for one person's details screens, with a Faces tab and a Photos tab plus a
 * command that returns to the People workspace. The constructor casts the passed object to
 * TrackedPerson, and both tab handlers use that person when they navigate. Each ViewAppearing
 * builds a new read-only set of tab items and marks as selected the one whose target type matches
 * SelectedViewModelType. ViewDisappearing disposes those items, so it must come after
 * ViewAppearing has assigned them.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Commands;
using Nordetia.Core.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels {
    public class PeopleDetailsTopNavViewModel : NavBaseViewModel {
        public PeopleDetailsTopNavViewModel (Type selectedViewModel, object person)
            : base (selectedViewModel) {
            // A non-null argument that is not a TrackedPerson throws InvalidCastException here.
            _person = (TrackedPerson)person;
        }
        private TrackedPerson _person;

        public MvxCommand ReturnToPeopleViewCommand {
            get {
                // The command is created on first access and the same instance is returned after
                // that.
                return _returnToPeopleViewCommand ??
                    (_returnToPeopleViewCommand = new MvxCommand (() => ReturnToPeopleView ()));
            }
        }
        private MvxCommand _returnToPeopleViewCommand;

        private void ReturnToPeopleView () {
            // Navigation is started with no parameter, and the returned task is not awaited.
            NordetiaNavigationService.NavigateToWorkspace (typeof (PeopleViewModel), null);
        }

        public override void ViewAppearing () {
            // The list is rebuilt on every appearance because the previous items were disposed on
            // disappearance.
            TopNavTextCommands = CreateTopNavCommands ();
            RaisePropertyChanged ("TopNavTextCommands");
            base.ViewAppearing ();
        }

        public override void ViewDisappearing () {
            foreach (CommonTopNavItemViewModel textCommand in TopNavTextCommands) {
                textCommand.Dispose ();
            }
            base.ViewDisappearing ();
        }

        private async void PeopleCommandItemClicked (object sender, EventArgs args) {
            // The person is passed in both navigation argument positions.
            await NordetiaNavigationService.NavigateToWorkspace (typeof (PeopleDetailsFaceGalleryViewModel), _person, _person);
        }

        private async void PeopleCommandItemImageGalleryClicked (object sender, EventArgs args) {
            await NordetiaNavigationService.NavigateToWorkspace (typeof (PeopleDetailsImageGalleryViewModel), _person, _person);
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<CommonTopNavItemViewModel> TopNavTextCommands { get; private set; }

        /// <summary>
        /// Produces exactly two items, Faces then Photos, each selected only when the current view
        /// model type is its own target.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<CommonTopNavItemViewModel> CreateTopNavCommands () {
            var commands = new List<CommonTopNavItemViewModel> ();

            commands.Add (new CommonTopNavItemViewModel (
                new CommonTopNavItemParams {
                    Label = Strings.NavMenu_Faces,
                    ToolTip = Strings.NavMenu_PeopleDetails_Faces_Tooltip,
                    ClickEventHandler = PeopleCommandItemClicked,
                    Selected = SelectedViewModelType.Equals (typeof (PeopleDetailsFaceGalleryViewModel))
                }));

            commands.Add (new CommonTopNavItemViewModel (
                new CommonTopNavItemParams {
                    Label = Strings.NavMenu_Photos,
                    ToolTip = Strings.NavMenu_PeopleDetails_Images_Tooltip,
                    ClickEventHandler = PeopleCommandItemImageGalleryClicked,
                    Selected = SelectedViewModelType.Equals (typeof (PeopleDetailsImageGalleryViewModel))
                }));
            return new System.Collections.ObjectModel.ReadOnlyCollection<CommonTopNavItemViewModel> (commands);
        }
    }
}
