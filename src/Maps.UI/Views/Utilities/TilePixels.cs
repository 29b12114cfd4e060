/*
 * Reads an image file's frames as greyscale intensities for registration. Each selected frame is
 * converted to 16-bit grey, and its values, 0 to 65535, are kept per pixel as the maximum over the
 * frames read.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.UI.Views.Utilities
{
    /// <summary>Decodes a tile image for the registration job: its grey pixels [row, column] in a plane, or for -1 the brightest over all.</summary>
    public static class TilePixels
    {
        public static double[,] Read(string path, int planeIndex)
        {
            var frames = BitmapDecoder.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
            double[,] result = null;
            // A plane index past the end picks the last frame: with 3 frames, an index of 5 reads
            // frame 2. A negative index reads every frame.
            var first = planeIndex < 0 ? 0 : Math.Min(planeIndex, frames.Count - 1);
            for (var i = first; i < (planeIndex < 0 ? frames.Count : first + 1); i++)
            {
                var plane = new FormatConvertedBitmap(frames[i], PixelFormats.Gray16, null, 0);
                int width = plane.PixelWidth, height = plane.PixelHeight;
                var pixels = new ushort[width * height];
                plane.CopyPixels(pixels, width * 2, 0);
                result = result ?? new double[height, width];
                for (var p = 0; p < pixels.Length; p++)
                {
                    // Pixel p sits at row p / width and column p % width; because the array starts
                    // at zero, a single frame simply yields its own values.
                    result[p / width, p % width] = Math.Max(result[p / width, p % width], pixels[p]);
                }
            }

            return result;
        }
    }
}
