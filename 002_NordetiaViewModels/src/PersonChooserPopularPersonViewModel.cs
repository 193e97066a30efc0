/*
 * Represents one row of the chooser's popular-people list, wrapping either a tracked person or
 * just a name. The thumbnail is resolved through the IoC container on the first read that finds a
 * thumbnail id, then cached. Selected notifies bindings when it changes.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PersonChooserPopularPersonViewModel : MvxNotifyPropertyChanged
	{
		public TrackedPerson Person { get; private set; }
		public string Name { get; private set; }

		private Thumbnail thumbnail;
		public Thumbnail Thumbnail
		{
			get
			{
				if (thumbnail == null && Person != null && Person.ThumbnailId.HasValue)
				{
					var thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
					thumbnail = thumbnailService.GetThumbnail(Person.ThumbnailId.Value);
				}

				return thumbnail;
			}
		}

		private bool selected;
		public bool Selected
		{
			get { return selected; }
			set
			{
				SetProperty(ref selected, value);
			}
		}

		public PersonChooserPopularPersonViewModel(TrackedPerson person)
		{
			Person = person;
			Name = person.Name;
		}

		/// <summary>
		/// Name-only rows have no Person, so Thumbnail always returns null for them.
		/// </summary>
		public PersonChooserPopularPersonViewModel(string name)
		{
			Name = name;
		}
	}
}
