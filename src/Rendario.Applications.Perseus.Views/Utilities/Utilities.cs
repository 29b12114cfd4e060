/*
 * Adapts area-selection export to this namespace. The mouse hook and TIFF saver forward to shared
 * implementations, with the resolution carried by DpiSelectionTiles. AreaSelectionHDViewSaver
 * writes the selection as a folder of JPEG tiles plus an XML descriptor, reporting progress and
 * honouring cancellation.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Maps.UI.Views.Utilities;
using Maps.UI.Views.ViewerControlComponents;
using Rendario.Applications.Common;

namespace Rendario.Applications.Perseus.Views.Utilities
{
    public static class MouseHookSingleton
    {
        /// <summary>
        /// Forwards to the shared hook instance, so both names refer to the same hook.
        /// </summary>
        public static GlobalMouseHook MouseHook => Maps.UI.Views.Utilities.MouseHookSingleton.MouseHook;
    }

    public class DpiSelectionTiles : SelectionTiles
    {
        public DpiSelectionTiles(Size targetSize, Size tileSize, Func<Rectangle, Bitmap> renderTile, double dpi) : base(targetSize, tileSize, renderTile)
        {
            Dpi = dpi;
        }

        public double Dpi { get; }
    }

    public class AreaSelectionTiffSaver : AreaSelectionTiledTiffSaver
    {
        /// <summary>
        /// Uses the tiles' own resolution when they are DpiSelectionTiles, else 96 dpi.
        /// </summary>
        public AreaSelectionTiffSaver(SelectionTiles tiles, Size maxTileSize, Size targetSize, string filename)
            : base(tiles, maxTileSize, targetSize, (tiles as DpiSelectionTiles)?.Dpi ?? 96, filename)
        {
        }
    }

    /// <summary>Writes an HD View tile set: the descriptor (the chosen file) and beside it name_files of JPEG tiles column_row.jpg.</summary>
    public class AreaSelectionHDViewSaver : BackgroundProcess
    {
        private readonly SelectionTiles tiles;
        private readonly Size tileSize;
        private readonly Size targetSize;
        private readonly string filename;

        public AreaSelectionHDViewSaver(SelectionTiles tiles, Size maxTileSize, Size targetSize, string filename)
        {
            this.tiles = tiles;
            tileSize = maxTileSize;
            this.targetSize = targetSize;
            this.filename = filename;
        }

        protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
        {
            var name = Path.GetFileNameWithoutExtension(filename) + "_files";
            // GetFullPath comes first, so a bare file name still yields a tile folder beside it in
            // the working directory.
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filename)), name);
            Directory.CreateDirectory(folder);
            var done = 0;
            foreach (var tile in tiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each tile's bitmap is disposed right after it is saved.
                using (tile.Bitmap)
                {
                    // Column and row come from the tile's pixel offset divided by the tile size
                    // with integer division; e.g. X 512, Y 0 with 256-pixel tiles gives 2_0.jpg.
                    tile.Bitmap.Save(Path.Combine(folder, tile.X / tileSize.Width + "_" + tile.Y / tileSize.Height + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                // Integer percent: with three tiles it reports 33, 66 and 100. An empty tile set
                // skips the loop, so there is no division by zero.
                progress.Report(++done * 100 / tiles.Count);
            }

            // Written last, so a cancelled run leaves tiles but no descriptor. InvariantCulture
            // keeps the numbers free of local separators.
            File.WriteAllText(filename, string.Format(CultureInfo.InvariantCulture,
                "<HDView Width=\"{0}\" Height=\"{1}\" TileWidth=\"{2}\" TileHeight=\"{3}\" Columns=\"{4}\" Rows=\"{5}\" Format=\"jpg\" Tiles=\"{6}\" />",
                targetSize.Width, targetSize.Height, tileSize.Width, tileSize.Height, tiles.Columns, tiles.Rows, name));
        }
    }
}
