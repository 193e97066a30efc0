using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Picker card for one person with two or more suggestions; selecting it opens the suggestions
    /// workspace filtered on that person.
    /// </summary>
    public class PersonSuggestionCardViewModel : PersonPickerCardViewModelBase
    {
        public TrackedPerson Person { get; }

        /// <summary>
        /// Null when the person has no thumbnail.
        /// </summary>
        public Thumbnail Thumbnail { get; }

        public string Name => Person.Name;

        public long SuggestionsCount => Person.SuggestionsCount;

        public PersonSuggestionCardViewModel(TrackedPerson person, Thumbnail thumbnail, SuggestionsPersonPickerViewModel parent)
            : base(parent)
        {
            Person = person;
            Thumbnail = thumbnail;
        }

        protected override void Select()
        {
            parent.SelectPerson(Person);
        }
    }
}
