/*
 * Plain property bag that CommonTopNavViewModel fills with object initializers and passes to each
 * CommonTopNavItemViewModel constructor, carrying a nav item's label, icons, click handler,
 * selection state, count and badge flag.
 */
using System;
using System.Windows;

namespace Nordetia.ViewModels
{
    public class CommonTopNavItemParams
    {
        public string Label { get; set; }
        public string ToolTip { get; set; }

        public string IconSource { get; set; }
        public string IconSelectedSource { get; set; }

        public EventHandler ClickEventHandler { get; set; }

        public bool Selected { get; set; }
        public bool Visible { get; set; }
        public bool? CanToggleSelection { get; set; }
        public long Count { get; set; }

        public bool Badge { get; set; }
    }
}
