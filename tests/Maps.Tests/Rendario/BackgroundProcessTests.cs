using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class BackgroundProcessTests
    {
        private class Steps : BackgroundProcess
        {
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public bool Fail;

            protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
            {
                if (Fail)
                {
                    throw new InvalidOperationException("broken");
                }

                for (var i = 1; i <= 4; i++)
                {
                    Gate.Wait();
                    cancellationToken.ThrowIfCancellationRequested();
                    Thread.Sleep(5);
                    progress.Report(i * 25);
                }
            }
        }

        private static List<string> Record(BackgroundProcess process, ManualResetEventSlim done)
        {
            var events = new List<string>();
            process.Started += (s, e) => events.Add("started");
            process.ProgressChanged += (s, e) => events.Add(e.ProgressPercentage + (e.EstimatedTimeLeft >= TimeSpan.Zero ? "" : "?"));
            process.Finished += (s, e) =>
            {
                events.Add(e.Error != null ? "failed" : e.Cancelled ? "cancelled" : "finished");
                done.Set();
            };
            return events;
        }

        [Fact]
        public void RunReturnsAtOnceAndReportsProgressThenFinishes()
        {
            var process = new Steps();
            var done = new ManualResetEventSlim();
            var events = Record(process, done);
            process.Gate.Reset();

            process.Run();
            Assert.True(process.IsRunning);
            process.Gate.Set();

            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "started", "25", "50", "75", "100", "finished" }, events);
            Assert.False(process.Cancelled);
        }

        private class QueueContext : SynchronizationContext
        {
            public readonly System.Collections.Concurrent.BlockingCollection<Action> Posted = new System.Collections.Concurrent.BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state) => Posted.Add(() => d(state));
        }

        [Fact]
        public void EventsArePostedToTheContextOfTheCaller()
        {
            var context = new QueueContext();
            var process = new Steps();
            var done = new ManualResetEventSlim();
            var events = Record(process, done);
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                process.Run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.Empty(events);
            var pumped = 0;
            while (!done.IsSet && context.Posted.TryTake(out var action, 5000))
            {
                action();
                pumped++;
            }

            Assert.Equal(6, pumped);
            Assert.Equal(new[] { "started", "25", "50", "75", "100", "finished" }, events);
        }

        [Fact]
        public void CancelledOrFailedProcessFinishesAsCancelledOrWithItsError()
        {
            var process = new Steps();
            var done = new ManualResetEventSlim();
            var events = Record(process, done);
            process.Gate.Reset();

            process.Run();
            process.Cancel();
            process.Gate.Set();

            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "started", "cancelled" }, events);
            Assert.True(process.Cancelled);

            events.Clear();
            done.Reset();
            process.Fail = true;
            process.Run();
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "started", "failed" }, events);
        }

        [Fact]
        public void RegistrationPlacesTilesAndItsWatcherFinishesAfterIt()
        {
            var layer = new TileLayer { HorizontalOverlap = 0.1, VerticalOverlap = 0.2, TileWidth = 1e-3, TileHeight = 2e-3 };
            for (var i = 0; i < 6; i++)
            {
                layer.Tiles.Add(new Tile { Row = i / 3, Column = i % 3 });
            }

            var service = new RegistrationService();
            var watcher = new StitchManager(service).CreateRegistrationWatcher(layer);
            var done = new ManualResetEventSlim();
            watcher.Finished += (s, e) => done.Set();

            service.QueueRegistrationTiles(layer, new StitchingProfile("Fast"), -1);
            watcher.Run();

            Assert.True(done.Wait(5000));
            Assert.False(watcher.Cancelled);
            var last = layer.Tiles[5];
            Assert.True(last.Registered);
            Assert.Equal(2 * 0.9e-3, last.Position.X, 9);
            Assert.Equal(1.6e-3, last.Position.Y, 9);
            Assert.Equal("Fast", layer.RegistrationProfile);
            Assert.False(service.IsPositiveOverlaps(new TileLayer { HorizontalOverlap = 0.1 }));
        }
    }
}
