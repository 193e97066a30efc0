/*
 * Converts a region given in fractional coordinates into a pixel box for an image stored with a
 * given orientation. The constructor stores the region and the parent image size, then looks up
 * the orientation in the static Translations table and runs the matching translate method once.
 * That method fills Width, Height and the centre point X, Y. The translate methods differ in
 * whether they mirror the centre along each axis, using one minus the fractional centre, and in
 * which parent dimension scales which value. Results are computed only at construction, so later
 * changes to the public parent-size fields do not update them.
 */
namespace Nordetia.Core.Imaging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Nordetia.Core.Imaging.Metadata;

    public class ExifRegion
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ExifOrientation _Orientation;
        /// <summary>
        /// Source region whose Left, Top, Width and Height the translate methods treat as
        /// fractions, multiplying them by a parent dimension.
        /// </summary>
        private MicrosoftImageRegion _region;
        public int _parentWidth;
        public int _parentHeight;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Width;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Height;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _X;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Y;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _Left;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _Top;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Name;

        /// <summary>
        /// Keyed by ExifOrientation, whose Equals and GetHashCode use the ordinal, so any instance
        /// with a listed ordinal finds its entry. Each action calls one translate method on the
        /// region passed in.
        /// </summary>
        static readonly Dictionary<ExifOrientation, Action<ExifRegion>> Translations = new Dictionary<ExifOrientation, Action<ExifRegion>>()
        {
            { ExifOrientation.TopLeft,      v => v.translateTopLeft()    },
            { ExifOrientation.TopRight,     v => v.translateTopRight()   },
            { ExifOrientation.BottomRight,  v => v.translateBottomRight()},
            { ExifOrientation.BottomLeft,   v => v.translateBottomLeft() },
            { ExifOrientation.LeftTop,      v => v.translateLeftTop()    },
            { ExifOrientation.RightBottom,  v => v.translateLeftBottom() },
            { ExifOrientation.LeftBottom,   v => v.translateRightTop()   },
            { ExifOrientation.RightTop,     v => v.translateRightTop()   }
        };

        #region Properties
        public ExifOrientation Orientation
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Orientation; }
        }

        public int Width
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Width; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Width = value; }
        }

        public int Height
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Height; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Height = value; }
        }

        public int X
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _X; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._X = value; }
        }

        public int Y
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Y; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Y = value; }
        }

        public float Left
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Left; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Left = value; }
        }

        public float Top
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Top; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Top = value; }
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Name; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this._Name = value; }
        }
        #endregion

        /// <summary>
        /// The parameters take height before width and are stored by name into _parentHeight and
        /// _parentWidth. Every field the translate methods read is assigned before the lookup
        /// below, so the Invoke call must stay last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExifRegion(string name, MicrosoftImageRegion region, int imageHeight, int imageWidth, ExifOrientation orientation)
        {
            this.Name = name;
            this._region = region;
            this._parentWidth = imageWidth;
            this._parentHeight = imageHeight;
            this._Orientation = orientation;

            // A null orientation makes ContainsKey throw ArgumentNullException before this check
            // can raise its own exception.
            if (!Translations.ContainsKey(orientation))
            {
                throw new System.ArgumentException("Unsupported ExifOrientation value.");
            }

            Translations[orientation].Invoke(this);
        }
        /* Top Left
         * (&<_)--------(&<_)  
         * |              |
         * |              |
         * (&<_)--------(&<_)  
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateTopLeft()
        {
            // Height scales by the parent width and Width by the parent height. With region Height
            // 0.2 and _parentWidth 1000, Height is 200. The int cast truncates toward zero.
            this.Height = (int)(this._region.Height * this._parentWidth);
            this.Width = (int)(this._region.Width * this._parentHeight);
            // X and Y are the region's centre, not its corner. Left 0.1 and Width 0.2 give 0.2,
            // and times _parentHeight 800 that is 160.
            this.X = (int)(((this._region.Left + (this._region.Width / 2d))) * this._parentHeight);
            this.Y = (int)(((this._region.Top + (this._region.Height / 2d))) * this._parentWidth);
        }

        /* Top Right
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateTopRight()
        {
            // Sizes and X use the same formulas as translateTopLeft; only Y differs.
            this.Height = (int)(this._region.Height * this._parentWidth);
            this.Width = (int)(this._region.Width * this._parentHeight);
            this.X = (int)(((this._region.Left + (this._region.Width / 2d))) * this._parentHeight);
            // Y mirrors the vertical centre. Top 0.1 and Height 0.2 give 1 - 0.1 - 0.1 = 0.8, and
            // times _parentWidth 1000 that is 800.
            this.Y = (int)((1 - this._region.Top - (this._region.Height / 2d)) * this._parentWidth);
        }

        /* Bottom Right
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateBottomRight()
        {
            this.Height = (int)(this._region.Height * this._parentWidth);
            this.Width = (int)(this._region.Width * this._parentHeight);
            // Both centres are mirrored here. Left 0.1 and Width 0.2 give X = 0.8 × _parentHeight,
            // which is 640 for a height of 800.
            this.X = (int)((1 - this._region.Left - (this._region.Width / 2d)) * this._parentHeight);
            this.Y = (int)((1 - this._region.Top - (this._region.Height / 2d)) * this._parentWidth);
        }

        /* Bottom Left
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateBottomLeft()
        {
            this.Height = (int)(this._region.Height * this._parentWidth);
            this.Width = (int)(this._region.Width * this._parentHeight);
            // X is mirrored as in translateBottomRight, while Y keeps the unmirrored centre as in
            // translateTopLeft.
            this.X = (int)((1 - this._region.Left - (this._region.Width / 2d)) * this._parentHeight);
            this.Y = (int)((this._region.Top + (this._region.Height / 2d)) * this._parentWidth);
        }

        /* Left Top
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateLeftTop()
        {
            // Unlike the first four methods, Height scales by the parent height and Width by the
            // parent width.
            this.Height = (int)(this._region.Height * _parentHeight);
            this.Width = (int)(this._region.Width * _parentWidth);
            // X is Left plus half the width, the horizontal centre. Left 0.3 and Width 0.1 give
            // 0.35 × parent height.
            this.X = (int)((this._region.Left + (this._region.Width / 2d)) * _parentHeight);
            // Y mirrors the vertical centre: Top 0.1 and Height 0.2 give 0.8 × _parentWidth.
            this.Y = (int)((1 - this._region.Top - (this._region.Height / 2d)) * _parentWidth);
        }

        /* Left Bottom
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateLeftBottom()
        {
            // The region axes are swapped here: Height comes from the region's Width and Width
            // from its Height. Region Width 0.3 with _parentHeight 800 gives Height 240.
            this.Height = (int)(this._region.Width * _parentHeight);
            this.Width = (int)(this._region.Height * _parentWidth);
            this.X = (int)((this._region.Left + (this._region.Width / 2d)) * _parentHeight);
            this.Y = (int)((1 - this._region.Top - (this._region.Height / 2d)) * _parentWidth);
        }

        /* Right Top
         * (&#9716;)--------(&#9716;)
         * |              |
         * |              |
         * (&#9716;)--------(&#9716;)
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void translateRightTop()
        {
            // Uses the same size formulas as translateLeftTop, but mirrors both centre
            // coordinates.
            this.Height = (int)(this._region.Height * _parentHeight);
            this.Width = (int)(this._region.Width * _parentWidth);
            // With Left 0.1 and Width 0.2, X is (1 - 0.1 - 0.1) × _parentHeight, which is 640 for
            // a height of 800.
            this.X = (int)((1 - this._region.Left - (this._region.Width / 2d)) * _parentHeight);
            this.Y = (int)((1 - this._region.Top - (this._region.Height / 2d)) * _parentWidth);
        }
    }
}
