/*
 * Drives the BackgroundProcess base class through a subclass whose DoWork reports 25, 50, 75 and
 * 100 percent and waits on a gate before each step, so a test can hold a run while it checks or
 * cancels it. The tests check that Run returns while the work goes on, that Started,
 * ProgressChanged and Finished arrive in that order, that they are posted to the
 * SynchronizationContext current when Run was called, and that cancelling or throwing ends a run
 * as cancelled or failed. The last test registers tiles cut from a synthetic image and waits on a
 * StitchManager's watcher for their positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class BackgroundProcessTests
    {
        private class Steps : BackgroundProcess
        {
            /// <summary>
            /// Open by default; a test resets it so the worker blocks before its first step.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public bool Fail;

            protected override void DoWork(IProgress<int> progress, CancellationToken cancellationToken)
            {
                // Throws before any step, so a failing run reports no progress.
                if (Fail)
                {
                    throw new InvalidOperationException("broken");
                }

                for (var i = 1; i <= 4; i++)
                {
                    Gate.Wait();
                    // Checked after each gate wait, so a Cancel issued while the gate is shut is
                    // seen before the first report.
                    cancellationToken.ThrowIfCancellationRequested();
                    Thread.Sleep(5);
                    progress.Report(i * 25);
                }
            }
        }

        /// <summary>
        /// Turns each event into text: Started as "started", each progress report as its percentage
        /// with "?" added when the estimated time left is negative, and Finished as failed,
        /// cancelled or finished in that order of precedence. Finished also sets done, which the
        /// tests wait on.
        /// </summary>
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
            // Keeps the worker from finishing before the IsRunning check just below.
            process.Gate.Reset();

            process.Run();
            Assert.True(process.IsRunning);
            process.Gate.Set();

            // A five-second limit, so a run that never finishes fails the test instead of hanging
            // it.
            Assert.True(done.Wait(5000));
            // No "?" appears, so every report came with an estimate that is not negative.
            Assert.Equal(new[] { "started", "25", "50", "75", "100", "finished" }, events);
            Assert.False(process.Cancelled);
        }

        /// <summary>
        /// Queues posted callbacks without running them, so the test decides when and on which
        /// thread they run.
        /// </summary>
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
            // The context is current only while Run is called, so the process has to capture it
            // there to post its later events to it.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                process.Run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // Nothing has run yet, which shows the events go through Post and are not raised
            // directly.
            Assert.Empty(events);
            var pumped = 0;
            // Runs the queued callbacks on the test thread until Finished has set done, waiting up
            // to five seconds for each.
            while (!done.IsSet && context.Posted.TryTake(out var action, 5000))
            {
                action();
                pumped++;
            }

            // Six posts: started, the four progress reports and finished, so each event is posted
            // on its own.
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
            // Cancelled while the worker waits at the gate; opening the gate lets it reach the
            // cancellation check before any report.
            process.Cancel();
            process.Gate.Set();

            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "started", "cancelled" }, events);
            Assert.True(process.Cancelled);

            // The same instance is run again, so a finished process must be able to start a new
            // run.
            events.Clear();
            done.Reset();
            process.Fail = true;
            process.Run();
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "started", "failed" }, events);
        }

        [Fact]
        public void RegistrationPlacesTilesFromTheirImagesAndItsWatcherFinishesAfterIt()
        {
            // One synthetic image of soft spots; 64 x 64 pixel tiles (1 um pixels) cut from it at known corners; its rows run
            // down, the stage's Y up.
            var random = new Random(7);
            // 80 spots at random pixels of a 160 by 160 image, each with a random weight; the
            // fixed seed makes the image the same on every run.
            var spots = Enumerable.Range(0, 80).Select(i => new[] { random.Next(160), random.Next(160), random.NextDouble() }).ToList();
            // Top-left corners of each tile in image pixels; c starts 24 pixels above the image's
            // top edge, where spots still contribute.
            var corners = new Dictionary<string, int[]> { ["a"] = new[] { 20, 20 }, ["b"] = new[] { 71, 17 }, ["c"] = new[] { 8, -24 } };
            var service = new RegistrationService { ReadPixels = (path, plane) =>
            {
                var pixels = new double[64, 64];
                for (var i = 0; i < pixels.Length; i++)
                {
                    // Flat index i gives row i / 64 and column i % 64, offset by the tile's corner
                    // in the image.
                    int x = corners[path][0] + i % 64, y = corners[path][1] + i / 64;
                    // Each spot adds its weight times exp(-d² / 18), a Gaussian with a 3 pixel
                    // standard deviation.
                    pixels[i / 64, i % 64] = spots.Sum(s => s[2] * Math.Exp(-((x - s[0]) * (x - s[0]) + (y - s[1]) * (y - s[1])) / 18.0));
                }

                return pixels;
            } };

            // Nominal step 48 pixels; b sits 3 pixels off it each way, c 12 pixels off and was aligned by hand to 2 pixels.
            var layer = new TileLayer { HorizontalOverlap = 0.25, VerticalOverlap = 0.25, TileWidth = 64e-6, TileHeight = 64e-6 };
            // The nominal step is 64 * (1 - 0.25) = 48 pixels. b lies 71 - 20 = 51 pixels right of
            // a and 3 pixels higher in the image, so it should land at (51, 3) µm once the
            // downward image rows are turned into stage Y, which runs up.
            layer.Tiles.Add(new Tile { ImagePath = "a" });
            layer.Tiles.Add(new Tile { Column = 1, ImagePath = "b" });
            // c lies 12 pixels left of a and 44 higher, so it should move from its hand-set (-10,
            // 45) to (-12, 44).
            layer.Tiles.Add(new Tile { Row = 1, ImagePath = "c", Registered = true, Position = new PointD(-10e-6, 45e-6) });
            // This tile has no image, so the expected values leave it registered where it was
            // placed.
            layer.Tiles.Add(new Tile { Row = 1, Column = 1, Registered = true, Position = new PointD(50e-6, 50e-6) });
            var watcher = new StitchManager(service).CreateRegistrationWatcher(layer);
            var done = new ManualResetEventSlim();
            watcher.Finished += (s, e) => done.Set();

            // Tiles are queued before the watcher runs; its Finished event is what signals that
            // registration is done.
            service.QueueRegistrationTiles(layer, new StitchingProfile("Fast"), -1);
            watcher.Run();

            Assert.True(done.Wait(10000));
            Assert.False(watcher.Cancelled);
            var expected = new[] { 0, 0, 51, 3, -12, 44, 50, 50 };
            for (var i = 0; i < 4; i++)
            {
                Assert.True(layer.Tiles[i].Registered);
                // One pixel is 1e-6 metres, so the expected pixel offsets are scaled into stage
                // metres and compared to nine decimal places.
                Assert.Equal(expected[2 * i] * 1e-6, layer.Tiles[i].Position.X, 9);
                Assert.Equal(expected[2 * i + 1] * 1e-6, layer.Tiles[i].Position.Y, 9);
            }

            // The layer keeps the name of the profile used to register it.
            Assert.Equal("Fast", layer.RegistrationProfile);
        }
    }
}
