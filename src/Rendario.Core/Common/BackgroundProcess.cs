/*
 * Runs a subclass's DoWork on its own background thread and reports through events. Run resets the
 * state under a lock, captures the caller's synchronization context and starts the thread. The
 * worker raises Started, runs DoWork, clears the running state under the same lock and then raises
 * Finished. Progress that DoWork reports goes through a private IProgress, is clamped, gets a
 * time-left estimate and is raised through the same context. An OperationCanceledException thrown
 * after Cancel counts as a plain cancelled finish, not as an error.
 */
using System;
using System.Threading;
using Rendario.Logging;

namespace Rendario.Applications.Common
{
    public interface IBackgroundProcess : IDisposable
    {
        event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        bool Cancelled { get; }

        void Run();

        void Cancel();
    }

    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The percentage arrives already clamped to 0-100 by the raising process.
        /// </summary>
        public BackgroundProcessProgressChangedEventArgs(int progressPercentage, TimeSpan estimatedTimeLeft)
        {
            ProgressPercentage = progressPercentage;
            EstimatedTimeLeft = estimatedTimeLeft;
        }

        public int ProgressPercentage { get; }
        public TimeSpan EstimatedTimeLeft { get; }
    }

    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// Error is null when DoWork returned or was cancelled; cancelled can be true together with
        /// a null error.
        /// </summary>
        public BackgroundProcessFinishedEventArgs(bool cancelled, Exception error)
        {
            Cancelled = cancelled;
            Error = error;
        }

        public bool Cancelled { get; }
        public Exception Error { get; }
    }

    /// <summary>
    /// Work done on a worker thread. Run returns at once; Started, ProgressChanged and Finished are
    /// posted in that order to the synchronization context current when Run was called (the UI
    /// dispatcher), or raised on the worker when there is none.
    /// </summary>
    public abstract class BackgroundProcess : IBackgroundProcess
    {
        /// <summary>
        /// Guards IsRunning, Cancelled and the swapping of the cancellation source between Run,
        /// Cancel and the worker's finish.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Null between runs, so a Cancel outside a run does nothing.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Null when Run was called from a thread without a context; events are then raised on the
        /// worker thread.
        /// </summary>
        private SynchronizationContext context;
        private DateTime startTime;

        public event EventHandler Started;
        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        public bool IsRunning { get; private set; }
        public bool Cancelled { get; private set; }
        public int ProgressPercentage { get; private set; }

        /// <summary>Does the work; reports 0-100 through progress and stops early when the token is cancelled.</summary>
        protected abstract void DoWork(IProgress<int> progress, CancellationToken cancellationToken);

        public void Run()
        {
            lock (sync)
            {
                // A second Run during a run throws; once Work has cleared IsRunning, the same
                // object can run again.
                if (IsRunning)
                {
                    throw new InvalidOperationException("The process is already running.");
                }

                IsRunning = true;
                Cancelled = false;
                ProgressPercentage = 0;
                // A new source for each run, because the worker disposes the previous one when it
                // finishes.
                cancellation = new CancellationTokenSource();
                context = SynchronizationContext.Current;
            }

            // A background thread does not keep the process alive at exit; the thread is named
            // after the concrete subclass.
            new Thread(Work) { IsBackground = true, Name = GetType().Name }.Start(cancellation.Token);
        }

        public void Cancel()
        {
            lock (sync)
            {
                cancellation?.Cancel();
            }
        }

        public void Dispose() => Cancel();

        private void Work(object state)
        {
            var token = (CancellationToken)state;
            Exception error = null;
            // Set on the worker just before Started; OnProgress measures elapsed time from here.
            startTime = DateTime.UtcNow;
            Raise(() => Started?.Invoke(this, EventArgs.Empty));
            try
            {
                DoWork(new Reporter(this), token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, or an OperationCanceledException without a cancel request,
                // becomes Error and is logged; it never leaves the thread.
                error = ex;
                Log.WriteException("Background process " + GetType().Name + " failed.", "Error", "BackgroundProcess", ex);
            }

            // Cancelled follows the token, so it is true whenever Cancel was requested, even if
            // DoWork finished all its work.
            var args = new BackgroundProcessFinishedEventArgs(token.IsCancellationRequested, error);
            lock (sync)
            {
                Cancelled = args.Cancelled;
                IsRunning = false;
                // Disposed and cleared under the lock, so a concurrent Cancel sees null and not a
                // disposed source.
                cancellation.Dispose();
                cancellation = null;
            }

            // Raised after IsRunning is false, so a Finished handler may call Run again.
            Raise(() => Finished?.Invoke(this, args));
        }

        private void OnProgress(int percent)
        {
            // Out-of-range reports are pinned: 120 becomes 100 and -5 becomes 0.
            percent = Math.Max(0, Math.Min(100, percent));
            ProgressPercentage = percent;
            var elapsed = DateTime.UtcNow - startTime;
            // Linear estimate: 20 s elapsed at 25% gives 20 s / 25 × 75 = 60 s left; at 0% nothing
            // is known, so zero is reported.
            var left = percent > 0 ? TimeSpan.FromTicks(elapsed.Ticks / percent * (100 - percent)) : TimeSpan.Zero;
            var args = new BackgroundProcessProgressChangedEventArgs(percent, left);
            Raise(() => ProgressChanged?.Invoke(this, args));
        }

        private void Raise(Action action)
        {
            if (context != null)
            {
                // Post does not wait, so the worker keeps going and the handlers run later on the
                // context's thread.
                context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        private class Reporter : IProgress<int>
        {
            private readonly BackgroundProcess owner;

            public Reporter(BackgroundProcess owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Runs on whatever thread calls Report, normally the worker inside DoWork.
            /// </summary>
            public void Report(int value) => owner.OnProgress(value);
        }
    }
}
