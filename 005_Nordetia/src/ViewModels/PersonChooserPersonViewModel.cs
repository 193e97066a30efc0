/*
 * Wraps one person entry for a chooser list, exposing a display name, a selectable flag with
 * change notification, and a thumbnail fetched on first read.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using System;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PersonChooserPersonViewModel : MvxNotifyPropertyChanged
	{
		public TrackedPerson Person { get; private set; }

		public string Name { get; private set; }

		private Thumbnail _thumbnail;

		public Thumbnail Thumbnail
		{
			get
			{
				// Loads once through the IoC-resolved service; a null result leaves the field
				// null, so later reads retry.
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

		public PersonChooserPersonViewModel(TrackedPerson person)
		{
			this.Person = person;
			this.Name = person.Name;
		}

		/// <summary>
		/// Name-only entries have no Person, so Thumbnail stays null.
		/// </summary>
		public PersonChooserPersonViewModel(String name)
		{
			this.Name = name;
		}
	}
}
