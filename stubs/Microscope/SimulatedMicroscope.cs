// Stands in for the microscope hardware plug-in: a simulated stage and camera instead of the device.
using System;
using System.Threading;
using Maps.Plugins.Interfaces.Services;

namespace Microscope.Simulator
{
    /// <summary>
    /// Connected once created; the stage travels at a fixed speed; each frame shows the sample pattern at
    /// the stage position, a bright fiducial at the stage origin, and fresh noise.
    /// </summary>
    public class SimulatedMicroscope : IMicroscopeService
    {
        private const int FrameSize = 512;
        private const double Speed = 1e-3, PixelSize = 1e-6, FiducialRadius = 20e-6;
        private const int StagePeriod = 50, FramePeriod = 100;
        private readonly object sync = new object();
        private readonly object frameSync = new object();
        private readonly Random random = new Random();
        private readonly Timer stageTimer, liveTimer;
        private double stageX, stageY, targetX, targetY;
        private DateTime lastStep;
        private bool isStageMoving, isLive;

        public SimulatedMicroscope()
        {
            stageTimer = new Timer(s => StepStage());
            liveTimer = new Timer(s => ProduceFrame());
        }

        public event EventHandler IsConnectedChanged;
        public event EventHandler IsStageMovingChanged;
        public event EventHandler IsLiveChanged;
        public event EventHandler<LiveFrameEventArgs> LiveFrameReceived;

        public bool IsConnected => true;
        public double StageX { get { lock (sync) return stageX; } }
        public double StageY { get { lock (sync) return stageY; } }
        public bool IsStageMoving { get { lock (sync) return isStageMoving; } }
        public bool IsLive { get { lock (sync) return isLive; } }

        /// <summary>Sends the stage towards (x, y) in metres; a move under way takes the new target.</summary>
        public void MoveStageTo(double x, double y)
        {
            lock (sync)
            {
                targetX = x;
                targetY = y;
                if (isStageMoving)
                {
                    return;
                }

                isStageMoving = true;
                lastStep = DateTime.UtcNow;
                stageTimer.Change(StagePeriod, StagePeriod);
            }

            IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
        }

        public void StartLive()
        {
            lock (sync)
            {
                if (!isLive)
                {
                    isLive = true;
                    liveTimer.Change(0, FramePeriod);
                }
            }

            IsLiveChanged?.Invoke(this, EventArgs.Empty);
        }

        public void StopLive()
        {
            lock (sync)
            {
                isLive = false;
                liveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            IsLiveChanged?.Invoke(this, EventArgs.Empty);
        }

        private void StepStage()
        {
            lock (sync)
            {
                if (!isStageMoving)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                var step = Speed * (now - lastStep).TotalSeconds;
                lastStep = now;
                double dx = targetX - stageX, dy = targetY - stageY, distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > step)
                {
                    stageX += dx * step / distance;
                    stageY += dy * step / distance;
                    return;
                }

                stageX = targetX;
                stageY = targetY;
                isStageMoving = false;
                stageTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ProduceFrame()
        {
            // Ticks that come while a frame is being made wait for it.
            lock (frameSync)
            {
                double x0, y0;
                lock (sync)
                {
                    if (!isLive)
                    {
                        return;
                    }

                    x0 = stageX - FrameSize / 2 * PixelSize;
                    y0 = stageY - FrameSize / 2 * PixelSize;
                }

                // Stripes of 40 µm by 30 µm under slowly flickering light; grey values stay within 47..250.
                var light = 1 + 0.05 * Math.Sin(Environment.TickCount / 1000.0);
                var columns = new double[FrameSize];
                for (var c = 0; c < FrameSize; c++)
                {
                    columns[c] = Math.Sin(2 * Math.PI * (x0 + c * PixelSize) / 40e-6);
                }

                var pixels = new byte[FrameSize * FrameSize];
                for (var r = 0; r < FrameSize; r++)
                {
                    var y = y0 + r * PixelSize;
                    var row = Math.Cos(2 * Math.PI * y / 30e-6);
                    for (var c = 0; c < FrameSize; c++)
                    {
                        var x = x0 + c * PixelSize;
                        var value = x * x + y * y <= FiducialRadius * FiducialRadius ? 240 : (100 + 40 * columns[c] * row) * light;
                        pixels[r * FrameSize + c] = (byte)(value + random.Next(-10, 11));
                    }
                }

                LiveFrameReceived?.Invoke(this, new LiveFrameEventArgs(pixels, FrameSize, FrameSize));
            }
        }
    }
}
