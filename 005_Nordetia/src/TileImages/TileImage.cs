/*
 * Shows one generated map tile as a WPF Image and fills it in off the UI thread. Construction and
 * each change of tile X or Y clear the picture and queue a background load. The loaded bitmap is
 * handed back to the dispatcher and shown only if no newer load has started since.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

namespace TileImages
{
    sealed class TileImage : Image
    {
        int tileX;
        int tileY;

        int zoom;

        /// <summary>
        /// Bumped by each load. A result whose captured value is stale (5 after a move raised it to
        /// 6) is dropped, so a slow older tile cannot overwrite the newer one.
        /// </summary>
        int loadGeneration;

        int gridColumn;
        int gridRow;

        public TileImage(int zoomLevel, int x, int y)
            : base()
        {
            tileX = x; tileY = y; zoom = zoomLevel; BeginLoad();
        }

        public int GetTileX() { return tileX; }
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
            Source = null;
            loadGeneration++;
            ThreadPool.QueueUserWorkItem(LoadTile, new int[] { loadGeneration, tileX, tileY });
        }

        void LoadTile(object state)
        {
            int[] request = (int[])state;
            ImageSource tileBitmap = Nordetia.Windows.Tray.Wpf.Controls.TileGenerator.GenerateTile(zoom, request[1], request[2]);
            if (tileBitmap != null)
            {
                Dispatcher.BeginInvoke(new Action(() => { if (request[0] == loadGeneration) Source = tileBitmap; }));
                return;
            }
        }
    }
}
