using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Interfaces.Registration
{
    public interface IRegistrationService
    {
        /// <summary>Registration needs tiles that overlap both ways.</summary>
        bool IsPositiveOverlaps(TileLayer tileLayer);

        /// <summary>Queues a registration job for the layer; channelIndex -1 means the layer's reference channel.</summary>
        void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile profile, int channelIndex);
    }

    /// <summary>Places every tile of a layer on the stage from its grid cell and the overlaps.</summary>
    public class RegistrationJob : BackgroundProcess
    {
        public RegistrationJob(TileLayer tileLayer, StitchingProfile profile, int channelIndex)
        {
            TileLayer = tileLayer;
            Profile = profile;
            ChannelIndex = channelIndex < 0 ? tileLayer.ReferenceChannelIndex : channelIndex;
        }

        public TileLayer TileLayer { get; }
        public StitchingProfile Profile { get; }
        public int ChannelIndex { get; }

        /// <summary>True once the work has ended, before Finished is raised.</summary>
        public bool Completed { get; private set; }

        protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
        {
            try
            {
                var layer = TileLayer;
                var stepX = layer.TileWidth * (1 - layer.HorizontalOverlap);
                var stepY = layer.TileHeight * (1 - layer.VerticalOverlap);
                var tiles = layer.Tiles.ToList();
                for (var i = 0; i < tiles.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var tile = tiles[i];
                    tile.Position = new PointD(layer.Origin.X + tile.Column * stepX, layer.Origin.Y + tile.Row * stepY);
                    tile.Registered = true;
                    progress.Report((i + 1) * 100 / tiles.Count);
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

        public void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile profile, int channelIndex)
        {
            if (!IsPositiveOverlaps(tileLayer))
            {
                throw new InvalidOperationException("Tile registration needs positive overlaps: " + tileLayer.DisplayName);
            }

            var job = new RegistrationJob(tileLayer, profile, channelIndex);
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
