using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Interfaces.Registration
{
    public interface IRegistrationService
    {
        /// <summary>Registration needs tiles that overlap both ways.</summary>
        bool IsPositiveOverlaps(TileLayer tileLayer);

        /// <summary>
        /// Queues a registration job for the layer; channelIndex -1 means the layer's reference channel, planeIndex -1 all planes,
        /// tiles null all tiles.
        /// </summary>
        void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile profile, int channelIndex, int planeIndex = 0,
            IList<Tile> tiles = null);
    }

    /// <summary>
    /// Registers the tiles of a layer from their images: each pair of neighbouring tiles with images is matched by the
    /// normalised cross-correlation of their overlap, searched around the tiles' current offset, and the moving tiles are
    /// placed from the first one through those shifts. A tile without an image or a usable match keeps its position.
    /// </summary>
    public class RegistrationJob : BackgroundProcess
    {
        private const double MinCorrelation = 0.5;

        public RegistrationJob(TileLayer tileLayer, StitchingProfile profile, int channelIndex, int planeIndex, IList<Tile> tiles,
            Func<string, int, double[,]> readPixels)
        {
            TileLayer = tileLayer;
            Profile = profile;
            ChannelIndex = channelIndex < 0 ? tileLayer.ReferenceChannelIndex : channelIndex;
            PlaneIndex = planeIndex;
            Tiles = tiles ?? tileLayer.Tiles;
            ReadPixels = readPixels;
        }

        public TileLayer TileLayer { get; }
        public StitchingProfile Profile { get; }
        public int ChannelIndex { get; }

        /// <summary>The image plane compared; -1 compares the brightest value over all planes.</summary>
        public int PlaneIndex { get; }

        /// <summary>The tiles the job moves; the others keep their positions.</summary>
        public IList<Tile> Tiles { get; }

        public Func<string, int, double[,]> ReadPixels { get; }

        /// <summary>True once the work has ended, before Finished is raised.</summary>
        public bool Completed { get; private set; }

        protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
        {
            try
            {
                var layer = TileLayer;
                var start = layer.Tiles.ToDictionary(t => t, layer.TileCenter);
                var links = new List<Tuple<Tile, Tile, PointD>>();
                for (var i = 0; i < layer.Tiles.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var a = layer.Tiles[i];
                    var image = Read(a);
                    var neighbours = layer.Tiles.Where(t => t.Row == a.Row && t.Column == a.Column + 1
                        || t.Column == a.Column && t.Row == a.Row + 1);
                    foreach (var b in image == null ? new Tile[0] : neighbours)
                    {
                        var shift = Shift(image, Read(b), start[b].X - start[a].X, start[b].Y - start[a].Y);
                        if (shift != null)
                        {
                            links.Add(Tuple.Create(a, b, shift.Value));
                        }
                    }

                    progress.Report((i + 1) * 100 / layer.Tiles.Count);
                }

                var placed = new Dictionary<Tile, PointD>();
                foreach (var first in layer.Tiles.OrderBy(Tiles.Contains).Where(t => !placed.ContainsKey(t)))
                {
                    placed[first] = start[first];
                    var queue = new Queue<Tile>(new[] { first });
                    while (queue.Count > 0)
                    {
                        var a = queue.Dequeue();
                        foreach (var link in links.Where(l => l.Item1 == a && !placed.ContainsKey(l.Item2)
                            || l.Item2 == a && !placed.ContainsKey(l.Item1)))
                        {
                            var b = link.Item1 == a ? link.Item2 : link.Item1;
                            var sign = link.Item1 == a ? 1 : -1;
                            placed[b] = Tiles.Contains(b)
                                ? new PointD(placed[a].X + sign * link.Item3.X, placed[a].Y + sign * link.Item3.Y) : start[b];
                            queue.Enqueue(b);
                        }
                    }
                }

                foreach (var tile in Tiles)
                {
                    tile.Position = placed[tile];
                    tile.Registered = true;
                }

                layer.RegistrationProfile = Profile?.Name;
                layer.RegistrationChannelIndex = ChannelIndex;
                progress.Report(100);
            }
            finally
            {
                Completed = true;
            }
        }

        private double[,] Read(Tile tile)
        {
            try
            {
                return tile.ImagePath == null || ReadPixels == null ? null : ReadPixels(tile.ImagePath, PlaneIndex);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// The stage offset (metres) of b from a that best matches their images, searched within a tenth of a tile around the
        /// current offset. Standard searches images of up to 256 pixels at full size, Fast images reduced at least four times
        /// to 128 pixels; a reduced search is refined at full size. Image rows run down, stage Y up (as the viewer draws
        /// images). Null without a usable match.
        /// </summary>
        private PointD? Shift(double[,] a, double[,] b, double x, double y)
        {
            if (b == null)
            {
                return null;
            }

            var sizeX = TileLayer.TileWidth / a.GetLength(1);
            var sizeY = TileLayer.TileHeight / a.GetLength(0);
            int dx = (int)Math.Round(x / sizeX), dy = (int)Math.Round(-y / sizeY), radius = Math.Max(a.GetLength(0), a.GetLength(1)) / 10;
            var fast = Profile?.Name == "Fast";
            var f = fast ? 4 : 1;
            while (Math.Max(a.GetLength(0), a.GetLength(1)) / f > (fast ? 128 : 256))
            {
                f *= 2;
            }

            if (f > 1)
            {
                int cx = dx / f, cy = dy / f;
                Match(Reduce(a, f), Reduce(b, f), ref cx, ref cy, radius / f);
                dx = cx * f;
                dy = cy * f;
                radius = f;
            }

            return Match(a, b, ref dx, ref dy, radius) < MinCorrelation ? null : new PointD(dx * sizeX, -dy * sizeY);
        }

        /// <summary>
        /// Moves (dx, dy), the place of b's corner in a, to the shift within radius whose overlap correlates best;
        /// returns that correlation.
        /// </summary>
        private static double Match(double[,] a, double[,] b, ref int dx, ref int dy, int radius)
        {
            var minArea = Overlap(a, b, dx, dy) / 2;
            double best = -1;
            int bestX = dx, bestY = dy;
            for (var y = dy - radius; y <= dy + radius; y++)
            {
                for (var x = dx - radius; x <= dx + radius; x++)
                {
                    var c = Overlap(a, b, x, y) >= Math.Max(minArea, 16) ? Correlation(a, b, x, y) : -1;
                    if (c > best)
                    {
                        best = c;
                        bestX = x;
                        bestY = y;
                    }
                }
            }

            dx = bestX;
            dy = bestY;
            return best;
        }

        private static int Overlap(double[,] a, double[,] b, int dx, int dy) =>
            Math.Max(0, Math.Min(a.GetLength(1), dx + b.GetLength(1)) - Math.Max(0, dx))
            * Math.Max(0, Math.Min(a.GetLength(0), dy + b.GetLength(0)) - Math.Max(0, dy));

        private static double Correlation(double[,] a, double[,] b, int dx, int dy)
        {
            double n = 0, sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            for (var y = Math.Max(0, dy); y < Math.Min(a.GetLength(0), dy + b.GetLength(0)); y++)
            {
                for (var x = Math.Max(0, dx); x < Math.Min(a.GetLength(1), dx + b.GetLength(1)); x++)
                {
                    double p = a[y, x], q = b[y - dy, x - dx];
                    n++;
                    sa += p;
                    sb += q;
                    saa += p * p;
                    sbb += q * q;
                    sab += p * q;
                }
            }

            var va = saa - sa * sa / n;
            var vb = sbb - sb * sb / n;
            return va > 0 && vb > 0 ? (sab - sa * sb / n) / Math.Sqrt(va * vb) : -1;
        }

        private static double[,] Reduce(double[,] pixels, int f)
        {
            var reduced = new double[pixels.GetLength(0) / f, pixels.GetLength(1) / f];
            for (var y = 0; y < reduced.GetLength(0) * f; y++)
            {
                for (var x = 0; x < reduced.GetLength(1) * f; x++)
                {
                    reduced[y / f, x / f] += pixels[y, x] / (f * f);
                }
            }

            return reduced;
        }
    }

    /// <summary>Runs queued registration jobs one after another, in the order they were queued.</summary>
    public class RegistrationService : IRegistrationService
    {
        private readonly object sync = new object();
        private readonly List<RegistrationJob> pending = new List<RegistrationJob>();
        private RegistrationJob running;

        public bool IsPositiveOverlaps(TileLayer tileLayer)
        {
            return tileLayer.HorizontalOverlap > 0 && tileLayer.VerticalOverlap > 0;
        }

        /// <summary>Reads a tile image's grey pixels [row, column] in a plane (-1: the brightest over all); set by the program.</summary>
        public Func<string, int, double[,]> ReadPixels { get; set; }

        public void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile profile, int channelIndex, int planeIndex = 0,
            IList<Tile> tiles = null)
        {
            if (!IsPositiveOverlaps(tileLayer))
            {
                throw new InvalidOperationException("Tile registration needs positive overlaps: " + tileLayer.DisplayName);
            }

            var job = new RegistrationJob(tileLayer, profile, channelIndex, planeIndex, tiles, ReadPixels);
            job.Finished += (s, e) =>
            {
                lock (sync)
                {
                    pending.Remove(job);
                    running = null;
                }

                job.Dispose();
                RunNext();
            };
            lock (sync)
            {
                pending.Add(job);
            }

            RunNext();
        }

        /// <summary>The queued or running job for the layer that has not completed yet, or null.</summary>
        public RegistrationJob FindJob(TileLayer tileLayer)
        {
            lock (sync)
            {
                return pending.FirstOrDefault(j => j.TileLayer == tileLayer && !j.Completed);
            }
        }

        private void RunNext()
        {
            RegistrationJob next;
            lock (sync)
            {
                if (running != null || pending.Count == 0)
                {
                    return;
                }

                next = running = pending[0];
            }

            next.Run();
        }
    }
}

namespace Rendario.Applications.Perseus.App
{
    using Rendario.Applications.Perseus.Interfaces.Registration;

    public class StitchManager
    {
        private readonly RegistrationService registrationService;

        public StitchManager(RegistrationService registrationService)
        {
            this.registrationService = registrationService;
        }

        /// <summary>A process that finishes when the layer's queued registration job has run (at once when none is queued).</summary>
        public IBackgroundProcess CreateRegistrationWatcher(TileLayer tileLayer)
        {
            return new RegistrationWatcher(registrationService, tileLayer);
        }

        private class RegistrationWatcher : BackgroundProcess
        {
            private readonly RegistrationService service;
            private readonly TileLayer tileLayer;

            public RegistrationWatcher(RegistrationService service, TileLayer tileLayer)
            {
                this.service = service;
                this.tileLayer = tileLayer;
            }

            protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
            {
                RegistrationJob job;
                while ((job = service.FindJob(tileLayer)) != null)
                {
                    progress.Report(job.ProgressPercentage);
                    if (cancellationToken.WaitHandle.WaitOne(100))
                    {
                        return;
                    }
                }

                progress.Report(100);
            }
        }
    }
}
