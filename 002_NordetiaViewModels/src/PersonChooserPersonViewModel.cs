/*
 * Represents one row of the person chooser: a tracked person, a group, or a bare name such as a
 * create-new entry. The person constructor copies the person's name. The group constructor builds
 * a display name, a one-letter initial and a color brush from the group's color index. The
 * thumbnail is fetched on first read through the IoC container and then cached. Selected raises
 * change notifications so bindings can follow it.
 */
using System;
using System.Windows.Media;
using MvvmCross;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class PersonChooserPersonViewModel : MvxNotifyPropertyChanged
	{
		public TrackedPerson Person { get; private set; }
		/// <summary>Non-null when this row represents a <see cref="TrackedPersonGroup"/> in naming search results.</summary>
		public TrackedPersonGroup Group { get; private set; }
		public bool IsGroup => Group != null;
		public string Name { get; private set; }
		/// <summary>
		/// True for any name starting with "Create New", which includes the "Create New Person:
		/// ..." rows that PersonChooserViewModel builds.
		/// </summary>
		public bool IsCreateNewAction => Name != null && Name.StartsWith("Create New");

		private Thumbnail thumbnail;
		public Thumbnail Thumbnail
		{
			get
			{
				// Only rows holding a person with a thumbnail id load an image, so group and
				// name-only rows stay null. A null result leaves the field null, which means the
				// next read asks the service again.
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

		public PersonChooserPersonViewModel(TrackedPerson person)
		{
			Person = person;
			Name = person.Name;
		}

		public PersonChooserPersonViewModel(string name)
		{
			Name = name;
		}

		public PersonChooserPersonViewModel(TrackedPersonGroup group)
		{
			Group = group;
			Name = PersonGroupNaming.ChooserDisplayName(group.Name, Resources.Strings.People_ChooserGroupFormat);

			// Example: a group named " anna" gives "A". A null, empty or whitespace name gives
			// "?".
			DisplayInitial = string.IsNullOrWhiteSpace(group.Name) ? "?" : char.ToUpperInvariant(group.Name.Trim()[0]).ToString();
			var rgb = PersonGroupPalette.GetRgb(group.ColorIndex);
			var brush = new SolidColorBrush(Color.FromRgb(rgb.r, rgb.g, rgb.b));
			// Freezing makes the brush unmodifiable, so it can be shared across threads and
			// bindings.
			brush.Freeze();
			GroupColorBrush = brush;
		}

		/// <summary>First visible character of the group name, or <c>?</c> when blank.</summary>
		public string DisplayInitial { get; }

		/// <summary>Stable color for the naming dropdown group disc.</summary>
		public SolidColorBrush GroupColorBrush { get; }
	}
}
