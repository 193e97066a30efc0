using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

namespace TileImages
{
    /// <summary>
    /// Image that loads the bitmap for its zoom and tile coordinates on a thread-pool thread.
    /// </summary>
    sealed class TileImage : Image
    {
        int tileX;
        int tileY;

        int zoom;

        int gridColumn;
        int gridRow;

        public TileImage(int zoomLevel, int x, int y)
            : base()
        {
            tileX = x; tileY = y; zoom = zoomLevel; BeginLoad();
        }

        public int GetTileX() { return tileX; }
        /// <summary>
        /// Setting the same value again does not start another load.
        /// </summary>
        public void SetTileX(int value)
        { if (value != tileX) { tileX = value; BeginLoad(); } }

        public int GetTileY() { return tileY; }
        public void SetTileY(int value)
        { if (value != tileY) { tileY = value; BeginLoad(); } }

        internal int GetGridColumn() { return gridColumn; }
        internal void SetGridColumn(int value) { gridColumn = value; }
        internal int GetGridRow() { return gridRow; }
        internal void SetGridRow(int value) { gridRow = value; }

        void BeginLoad()
        {
            // The old picture is cleared first, so a recycled tile shows nothing until its new
            // bitmap arrives.
            Source = null;
            ThreadPool.QueueUserWorkItem(LoadTile);
        }

        void LoadTile(object state)
        {
            ImageSource tileBitmap = Nordetia.Windows.Tray.Wpf.Controls.TileGenerator.GenerateTile(zoom, tileX, tileY);
            if (tileBitmap != null)
            {
                // Source belongs to the UI thread, so the bitmap is handed over through the
                // Dispatcher. A null bitmap leaves the tile empty.
                Dispatcher.BeginInvoke(new Action(() => { Source = tileBitmap; }));
                return;
            }
        }
    }
}
