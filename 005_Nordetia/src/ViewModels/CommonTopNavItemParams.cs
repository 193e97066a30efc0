/*
 * Settable values for one top navigation item: label, tooltip, normal and selected icon paths, a
 * click handler, selection and visibility flags, and a count with a badge flag.
 */
using MvvmCross.Commands;
using System;
using Nordetia.Core.Collections;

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

        /// <summary>
        /// Nullable, so this can be left unset as well as true or false.
        /// </summary>
        public bool? CanToggleSelection { get; set; }

        public long Count { get; set; }
        
        public bool Badge { get; set; }

        public CommonTopNavItemParams() : base()
        {
        }
    }
}
