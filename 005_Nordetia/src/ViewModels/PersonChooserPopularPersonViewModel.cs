/*
 * Holds one popular-person entry for a chooser: a display name, a Selected flag that notifies
 * bindings, and a thumbnail looked up lazily by the person's thumbnail id.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using System;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PersonChooserPopularPersonViewModel : MvxNotifyPropertyChanged
	{
		public TrackedPerson Person { get; private set; }

		public string Name { get; private set; }
		
		private Thumbnail _thumbnail;
		
		public Thumbnail Thumbnail
		{
			get
			{
				// Fetched only on the first read that finds an id; cached afterwards unless the
				// service returned null.
				if (_thumbnail == null && Person != null && Person.ThumbnailId.HasValue)
				{
					IThumbnailService service = Mvx.IoCProvider.Resolve<IThumbnailService>();
					_thumbnail = service.GetThumbnail(Person.ThumbnailId.Value);
				}
				return _thumbnail;
			}
		}
		
		private bool _selected;
		
		public bool Selected
		{
			get { return _selected; }
			set
			{
				SetProperty(ref _selected, value, "Selected");
			}
		}
		
		public PersonChooserPopularPersonViewModel(TrackedPerson person)
		{
			this.Person = person;
			this.Name = person.Name;
		}
		
		/// <summary>
		/// Without a Person this entry never gets a thumbnail.
		/// </summary>
		public PersonChooserPopularPersonViewModel(String name)
		{
			this.Name = name;
		}
	}
}
