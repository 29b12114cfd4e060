/*
 * Splits an image of TargetSize into a grid of TileSize tiles and calls renderTile for each tile's
 * rectangle only when enumeration reaches it, top row first, left to right. Each yielded
 * SelectionTile pairs that tile's top-left pixel offset with the bitmap renderTile returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>One tile of a rendered selection: its pixel position in the whole image and its bitmap.</summary>
    public class SelectionTile
    {
        public SelectionTile(int x, int y, System.Drawing.Bitmap bitmap)
        {
            X = x;
            Y = y;
            Bitmap = bitmap;
        }

        public int X { get; }
        public int Y { get; }
        public System.Drawing.Bitmap Bitmap { get; }
    }

    /// <summary>
    /// The tiles of a selection image, row by row, each rendered when enumerated (on the viewer's
    /// thread, whatever thread enumerates).
    /// </summary>
    public class SelectionTiles : IEnumerable<SelectionTile>
    {
        private readonly Func<System.Drawing.Rectangle, System.Drawing.Bitmap> renderTile;

        public SelectionTiles(System.Drawing.Size targetSize, System.Drawing.Size tileSize,
            Func<System.Drawing.Rectangle, System.Drawing.Bitmap> renderTile)
        {
            TargetSize = targetSize;
            TileSize = tileSize;
            this.renderTile = renderTile;
        }

        public System.Drawing.Size TargetSize { get; }
        public System.Drawing.Size TileSize { get; }
        /// <summary>
        /// Rounds up so a partial last column still counts: width 1000 with tiles 256 wide gives
        /// (1000 + 255) / 256 = 4 columns.
        /// </summary>
        public int Columns => (TargetSize.Width + TileSize.Width - 1) / TileSize.Width;
        public int Rows => (TargetSize.Height + TileSize.Height - 1) / TileSize.Height;
        public int Count => Columns * Rows;

        public IEnumerator<SelectionTile> GetEnumerator()
        {
            for (var y = 0; y < TargetSize.Height; y += TileSize.Height)
            {
                for (var x = 0; x < TargetSize.Width; x += TileSize.Width)
                {
                    // Edge tiles are clipped to the image: in that example the fourth column
                    // starts at x 768 and is 232 pixels wide.
                    var rect = new System.Drawing.Rectangle(x, y, Math.Min(TileSize.Width, TargetSize.Width - x),
                        Math.Min(TileSize.Height, TargetSize.Height - y));
                    // Every enumeration renders each tile again, since no bitmap is kept.
                    yield return new SelectionTile(x, y, renderTile(rect));
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
