using System;
using System.Collections.Generic;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model for a group tile in the Edit People gallery.
    /// </summary>
    public class PeopleGroupGalleryItemViewModel : MvxViewModel
    {
        /// <summary>
        /// The parent is required; the constructor and HasSelectedPeople dereference it without a
        /// null check.
        /// </summary>
        private readonly PeopleViewModel parent;
        private bool selected;
        private bool isDropTarget;
        private bool displayShellMenu;
        public TrackedPersonGroup Group { get; }

        public double FaceItemThumbnailSizeW { get; set; }
        public double FaceThumbnailSizeW { get; set; }
        public double FaceThumbnailSizeH { get; set; }

        /// <summary>Initial size scales with the gallery cell so small thumbnails don't dwarf them.</summary>
        public double InitialFontSize => Math.Max(14, FaceThumbnailSizeW * 0.32);

        public int MemberCount => Group?.MemberPersonIds?.Count ?? 0;

        /// <summary>First letter of the group name, for the tile's initial display.</summary>
        public string DisplayInitial
        {
            get
            {
                string name = Group?.Name?.Trim();
                // A null, empty or whitespace-only name shows "?" instead of throwing.
                if (string.IsNullOrEmpty(name)) return "?";
                return char.ToUpperInvariant(name[0]).ToString();
            }
        }

        /// <summary>True when a representative face thumbnail is available.</summary>
        public bool HasThumbnail => Thumbnail != null && Thumbnail.Data != null;

        /// <summary>Representative face for the tile, or null when the group has none (falls back to the block).</summary>
        public Thumbnail Thumbnail { get; }

        /// <summary>Palette colour for the tile block when there is no face thumbnail.</summary>
        public System.Windows.Media.SolidColorBrush ColorBrush { get; }

        /// <summary>White or black, chosen by band so the initial reads against the palette colour.</summary>
        public System.Windows.Media.SolidColorBrush InitialForegroundBrush { get; }

        /// <summary>Swatches shown in the tile's Set Color submenu, with the group's current colour marked.</summary>
        public IReadOnlyList<GroupColorOption> ColorOptions { get; }

        public bool Selected
        {
            get { return selected; }
            set { SetProperty(ref selected, value); }
        }

        public bool IsDropTarget
        {
            get { return isDropTarget; }
            set { SetProperty(ref isDropTarget, value); }
        }

        public bool DisplayShellMenu
        {
            get { return displayShellMenu; }
            set { SetProperty(ref displayShellMenu, value); }
        }

        /// <summary>True when at least one individual person is selected (enables "Add to Selected Group").</summary>
        public bool HasSelectedPeople => parent.SelectedPeopleCount((PeopleFaceGalleryItemViewModel)null) > 0;

        public void ShowAsDropTarget() => parent.SetGroupDropTarget(this);
        public void HideDropTarget() => parent.ClearGroupDropTarget(this);

        public MvxCommand DisplayContextMenuCommand
        {
            // HasSelectedPeople is computed, so it is raised before the menu opens to refresh the
            // Add item.
            get { return new MvxCommand(() => { RaisePropertyChanged("HasSelectedPeople"); DisplayShellMenu = true; }); }
        }

        public MvxCommand SelectGroupCommand
        {
            get { return new MvxCommand(() => parent.SelectGroup(this)); }
        }

        public MvxCommand SearchGroupPhotosCommand
        {
            get { return new MvxCommand(() => parent.SearchGroupPhotos(Group)); }
        }

        public MvxCommand RenameGroupCommand
        {
            get { return new MvxCommand(async () => await parent.RenameGroup(Group)); }
        }

        public MvxCommand DeleteGroupCommand
        {
            get { return new MvxCommand(async () => await parent.DeleteGroup(Group)); }
        }

        public MvxCommand AddSelectedPeopleToGroupCommand
        {
            get { return new MvxCommand(async () => await parent.AddSelectedPeopleToGroup(Group)); }
        }

        /// <summary>Sets the group's palette colour. The parameter is the index of the chosen swatch.</summary>
        public MvxCommand<object> SetColorCommand
        {
            get
            {
                return new MvxCommand<object>(async (parameter) =>
                {
                    // A null parameter is ignored; any other non-numeric value makes
                    // Convert.ToInt32 throw inside the async handler.
                    if (parameter == null) return;
                    await parent.SetGroupColor(Group, Convert.ToInt32(parameter));
                });
            }
        }

        public System.Threading.Tasks.Task DropPeople(long[] personIds) => parent.AddPeopleToGroup(Group, personIds);

        public PeopleGroupGalleryItemViewModel(TrackedPersonGroup group, Thumbnail thumbnail, PeopleViewModel parent)
        {
            Group = group;
            Thumbnail = thumbnail;
            this.parent = parent;
            FaceThumbnailSizeW = parent.FaceThumbnailSizeW;
            FaceThumbnailSizeH = parent.FaceThumbnailSizeH;
            FaceItemThumbnailSizeW = FaceThumbnailSizeW + 2;
            // A null group falls back to palette index 0.
            ColorBrush = CreateBrush(group?.ColorIndex ?? 0);
            InitialForegroundBrush = PersonGroupPalette.UseLightForeground(group?.ColorIndex ?? 0)
                ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;

            List<GroupColorOption> options = new List<GroupColorOption>(PersonGroupPalette.Size);
            // The stored index is normalized before comparing, so an out-of-range value still
            // marks one swatch as current.
            int current = PersonGroupPalette.Normalize(group?.ColorIndex ?? 0);
            for (int colorIndex = 0; colorIndex < PersonGroupPalette.Size; colorIndex++)
                options.Add(new GroupColorOption(colorIndex, CreateBrush(colorIndex), colorIndex == current));
            ColorOptions = options;
        }

        /// <summary>Creates a frozen brush for the given palette index.</summary>
        private static System.Windows.Media.SolidColorBrush CreateBrush(int colorIndex)
        {
            (byte r, byte g, byte b) = PersonGroupPalette.GetRgb(colorIndex);
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            // Frozen brushes cannot be changed and can be used from any thread, which suits
            // brushes built once and shared by bindings.
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>One swatch in a group tile's Set Color submenu.</summary>
    public class GroupColorOption
    {
        public GroupColorOption(int index, System.Windows.Media.SolidColorBrush brush, bool isCurrent)
        {
            Index = index;
            Brush = brush;
            IsCurrent = isCurrent;
        }

        public int Index { get; }
        public System.Windows.Media.SolidColorBrush Brush { get; }
        public bool IsCurrent { get; }

        /// <summary>
        /// The current swatch gets a thicker white border; the others get a thin dim grey one.
        /// </summary>
        public double BorderThickness => IsCurrent ? 2 : 1;

        public System.Windows.Media.Brush BorderBrush =>
            IsCurrent ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.DimGray;
    }
}
