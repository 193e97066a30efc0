/*
 * Covers a canvas with a grid of 256-pixel TileImages kept aligned with the tile position from
 * SetCenterX/SetCenterY and Zoom. Grid columns and rows run from -1 to the count minus one, so one
 * spare column and row sit just left of and above the visible area. After moving the center a
 * caller runs Refresh. A one-tile step recycles the tiles that leave view to the opposite edge,
 * while a larger jump, a zoom change or a grown size rebuilds everything.
 */
namespace TileLayout
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using TileImages;

    sealed class TileCanvas : Canvas
    {
        /// <summary>
        /// Tile at grid (-1,-1), which has the smallest X and Y. The grid is in sync when its X and
        /// Y are one less than the center values.
        /// </summary>
        TileImage originTile;

        int columnCount;
        int rowCount;
        int zoom;

        int centerX;
        int centerY;

        public TileCanvas() : base()
        { RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor); }

        public int GetCenterX() { return centerX; }
        public void SetCenterX(int value) { centerX = value; }
        public int GetCenterY() { return centerY; }
        public void SetCenterY(int value) { centerY = value; }

        public int Zoom
        {
            get { return zoom; }
            // Clearing the origin makes the next Refresh rebuild every tile at the new zoom.
            set { if (zoom != value) { zoom = value; originTile = null; } }
        }

        public bool IsOutOfSync()
        {
            return originTile == null || originTile.GetTileX() + 1 - GetCenterX() != 0 || originTile.GetTileY() + 1 - GetCenterY() != 0;
        }

        public void Refresh()
        {
            if (originTile == null)
            { Rebuild(); return; }

            int iDeltaX = originTile.GetTileX() + 1 - GetCenterX(),
                yDeltaY = originTile.GetTileY() + 1 - GetCenterY();

            if (iDeltaX != 0 || yDeltaY != 0)
            {
                if (Math.Abs(iDeltaX) > 1 || Math.Abs(yDeltaY) > 1 || Children.Count == 0)
                { Rebuild(); return; }

                if (iDeltaX != 0)
                    ShiftColumns(iDeltaX);
                if (yDeltaY != 0)
                    ShiftRows(yDeltaY);
            }
        }

        void ShiftColumns(int columnDelta)
        {
            // Example: with columnCount 4 (columns -1..3), moving the center one tile right gives
            // a delta of -1. The tile at column -1 reaches -2, so it wraps to column 3 and its X
            // grows by 5. It now shows the tile just past the right edge and reloads.
            ForEachTile(x =>
            {
                x.SetGridColumn(x.GetGridColumn() + columnDelta);
                if (x.GetGridColumn() < -1)
                {
                    x.SetGridColumn(columnCount - 1);
                    x.SetTileX(x.GetTileX() + (columnCount + 1));
                }
                else if (x.GetGridColumn() > columnCount - 1)
                {
                    x.SetGridColumn(-1);
                    x.SetTileX(x.GetTileX() - (columnCount + 1));
                }
            });
        }

        void ShiftRows(int rowDelta)
        {
            ForEachTile(x =>
            {
                x.SetGridRow(x.GetGridRow() + rowDelta);
                if (x.GetGridRow() < -1)
                {
                    x.SetGridRow(rowCount - 1);
                    x.SetTileY(x.GetTileY() + (rowCount + 1));
                }
                else if (x.GetGridRow() > rowCount - 1)
                {
                    x.SetGridRow(-1);
                    x.SetTileY(x.GetTileY() - (rowCount + 1));
                }
            });
        }

        void ForEachTile(Action<TileImage> action)
        {
            // Restarts the search from the first child. Any tile whose X and Y are both no larger
            // than the current pick replaces it, so the search ends on the top-left tile.
            originTile = (TileImage)Children[0];
            for (int i = 0; i < Children.Count; i++)
            {
                TileImage tile = (TileImage)Children[i];
                action(tile);
                Canvas.SetLeft(tile, 256 * tile.GetGridColumn());
                Canvas.SetTop(tile, 256 * tile.GetGridRow());
                if (tile.GetTileX() <= originTile.GetTileX() && tile.GetTileY() <= originTile.GetTileY()) { originTile = tile; }
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            int iOldW = columnCount, iOldH = rowCount;
            // Enough tiles to cover the size plus one spare. For example, a height of 600 gives 3
            // + 1 = 4, so rows -1 through 3.
            rowCount = (int)Math.Ceiling(sizeInfo.NewSize.Height / 256) + 1;
            columnCount = (int)Math.Ceiling(sizeInfo.NewSize.Width / 256) + 1;
            // Growth in either direction rebuilds. A pure shrink only drops tiles that no longer
            // fit, walking backwards so RemoveAt keeps the lower indices valid.
            if (iOldW < columnCount || iOldH < rowCount)
            { Rebuild(); }
            else if (iOldW > columnCount || iOldH > rowCount)
            {
                for (int i = Children.Count - 1; i >= 0; i--)
                {
                    TileImage tile = (TileImage)Children[i];
                    if (tile.GetGridColumn() >= columnCount || tile.GetGridRow() >= rowCount)
                        Children.RemoveAt(i);
                }
            }
        }

        void Rebuild()
        {
            Children.Clear();
            for (int i = -1; i < columnCount; i++)
                for (int j = -1; j < rowCount; j++)
                {
                    TileImage tile = new TileImage(Zoom, GetCenterX() + i, GetCenterY() + j);
                    tile.SetGridColumn(i);
                    tile.SetGridRow(j);
                    Canvas.SetLeft(tile, 256 * i);
                    Canvas.SetTop(tile, 256 * j);
                    Children.Add(tile);
                }
            // The first child added has grid (-1,-1), and the loops always add it, even when both
            // counts are zero.
            originTile = (TileImage)Children[0];
        }
    }
}
