/*
 * Saves a selected stage area as an RGB TIFF in one of two ways. AreaSelectionTiffSaver asks the
 * viewer to render strips of 256 rows and writes them as scanlines. AreaSelectionTiledTiffSaver
 * writes tiles that a SelectionTiles enumeration has already rendered into a tiled layout. Both
 * run as BackgroundProcess work with progress and cancellation, and both go through
 * TiffOutput.Write, which sets the shared tags, hands the open Tiff to a callback and deletes a
 * partly written file. TiffOutput.ForEachRow turns each rendered 32-bit bitmap into RGB rows in a
 * reused buffer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Various;
using Maps.UI.ViewModels;
using Maps.UI.Views.ViewerControlComponents;

namespace Maps.UI.Views.Utilities
{
    /// <summary>
    /// Writes the PflScaleTiff format: an RGB TIFF of the selection rendered strip by strip from the
    /// viewer, with the scale bar unless AddScaleBar is false, resolution tags from the output DPI and
    /// the pixel size in metres in the image description.
    /// </summary>
    public class AreaSelectionTiffSaver : BackgroundProcess
    {
        private readonly ViewerControl viewer;
        private readonly SaveSelectionRequestEventArgs args;
        private readonly ViewportTransform transform;

        public AreaSelectionTiffSaver(ViewerControl viewer, SaveSelectionRequestEventArgs args)
        {
            this.viewer = viewer;
            this.args = args;
            // The transform is made once, when the saver is constructed, so every strip that
            // DoWork renders is cut from the same view of the area.
            transform = viewer.CreateTransform(args.Area, args.TargetSize);
        }

        protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
        {
            var size = args.TargetSize;
            var dpi = viewer.ConvertViewToStageDpi(size, transform);
            // The pixel size is the inverse of the DPI, in metres: at 2540 dpi it is 0.0254 / 2540
            // = 1e-5 m. R formatting with the invariant culture keeps the full double and a dot as
            // the separator.
            var description = "PflScaleTiff PixelSize=" + (0.0254 / dpi).ToString("R", CultureInfo.InvariantCulture) + " m";
            TiffOutput.Write(args.Filename, size, dpi, description, null, cancellationToken, tiff =>
            {
                var row = new byte[size.Width * 3];
                for (var y = 0; y < size.Height; y += 256)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The last strip holds only the rows that are left: for a height of 600 the
                    // strips start at 0, 256 and 512, and the last one has 88 rows.
                    var rect = new System.Drawing.Rectangle(0, y, size.Width, Math.Min(256, size.Height - y));
                    using (var strip = viewer.RenderSelection(transform, rect, args.AddScaleBar))
                    {
                        // r counts rows within the strip, so y + r is the row's index in the whole
                        // image; strips come in order, so scanlines are written top to bottom.
                        TiffOutput.ForEachRow(strip, row, r => tiff.WriteScanline(row, y + r));
                    }

                    // Percent of rows done: with a height of 600 the reports are 42, 85 and 100.
                    progress.Report((y + rect.Height) * 100 / size.Height);
                }
            });
        }
    }

    /// <summary>Writes a tiled RGB TIFF from the enumerator's tiles, one tile at a time.</summary>
    public class AreaSelectionTiledTiffSaver : BackgroundProcess
    {
        private readonly SelectionTiles tiles;
        private readonly System.Drawing.Size tileSize;
        private readonly System.Drawing.Size targetSize;
        private readonly double dpi;
        private readonly string filename;

        public AreaSelectionTiledTiffSaver(SelectionTiles tiles, System.Drawing.Size tileSize, System.Drawing.Size targetSize, double dpi, string filename)
        {
            this.tiles = tiles;
            this.tileSize = tileSize;
            this.targetSize = targetSize;
            this.dpi = dpi;
            this.filename = filename;
        }

        protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
        {
            TiffOutput.Write(filename, targetSize, dpi, null, tileSize, cancellationToken, tiff =>
            {
                var buffer = new byte[tileSize.Width * tileSize.Height * 3];
                var row = new byte[tileSize.Width * 3];
                var done = 0;
                foreach (var tile in tiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The buffer is cleared for each tile, so the unfilled part of a smaller edge
                    // tile is written as zero bytes instead of the previous tile's pixels.
                    Array.Clear(buffer, 0, buffer.Length);
                    using (tile.Bitmap)
                    {
                        // Rows are placed at the full tile stride (row.Length), but only the
                        // bitmap's own width in bytes is copied; the using disposes the tile's
                        // bitmap once it has been copied.
                        TiffOutput.ForEachRow(tile.Bitmap, row, r => Buffer.BlockCopy(row, 0, buffer, r * row.Length, tile.Bitmap.Width * 3));
                    }

                    // tile.X and tile.Y are the tile's pixel origin in the image; depth 0 and
                    // sample plane 0 fit the contiguous RGB layout.
                    tiff.WriteTile(buffer, tile.X, tile.Y, 0, 0);
                    progress.Report(++done * 100 / tiles.Count);
                }
            });
        }
    }

    internal static class TiffOutput
    {
        /// <summary>Opens the file, lets write fill it and closes it; a cancelled or failed write deletes the file.</summary>
        public static void Write(string filename, System.Drawing.Size size, double dpi, string description, System.Drawing.Size? tileSize,
            CancellationToken cancellationToken, Action<Tiff> write)
        {
            var completed = false;
            try
            {
                // Tiff.Open reports failure with null, which is turned into an IOException here,
                // so the finally block still runs its cleanup.
                using (var tiff = Tiff.Open(filename, "w") ?? throw new IOException("Cannot create " + filename))
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, size.Width);
                    tiff.SetField(TiffTag.IMAGELENGTH, size.Height);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    tiff.SetField(TiffTag.XRESOLUTION, dpi);
                    tiff.SetField(TiffTag.YRESOLUTION, dpi);
                    tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    if (description != null)
                    {
                        tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
                    }

                    if (tileSize.HasValue)
                    {
                        tiff.SetField(TiffTag.TILEWIDTH, tileSize.Value.Width);
                        tiff.SetField(TiffTag.TILELENGTH, tileSize.Value.Height);
                    }
                    else
                    {
                        tiff.SetField(TiffTag.ROWSPERSTRIP, 64);
                    }

                    write(tiff);
                    // Cancellation is checked again after the callback, still inside the using, so
                    // a cancel that arrives after the last row also counts as a failed write and
                    // the file is deleted.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                completed = true;
            }
            finally
            {
                // This runs after the using has closed the file, so the file can be deleted; the
                // exception itself still propagates to the caller.
                if (!completed && File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
        }

        /// <summary>Copies each row of a 32-bit bitmap into row as RGB, then calls action with the row's index.</summary>
        public static void ForEachRow(System.Drawing.Bitmap bitmap, byte[] row, Action<int> action)
        {
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var bgra = new byte[data.Stride];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bgra, 0, data.Stride);
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        // Locked as 32bppArgb, each pixel lies in memory as B, G, R, A; the bytes
                        // are reversed to R, G, B and alpha is dropped. For pixel 1, bgra[6],
                        // bgra[5] and bgra[4] become row[3], row[4] and row[5].
                        row[x * 3] = bgra[x * 4 + 2];
                        row[x * 3 + 1] = bgra[x * 4 + 1];
                        row[x * 3 + 2] = bgra[x * 4];
                    }

                    action(y);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
