/*
 * Log text goes from the static Log facade to whatever ILogService is registered in MapsServices,
 * and from there through the adapter to the LoggingService singleton. LoggingService writes each
 * entry to Rendario's log with the level as category and "Maps" as source. While no ILogService is
 * registered, Log's methods do nothing. Timing scopes do not go through the facade: each scope's
 * Dispose writes one "Performance" entry straight to LoggingService.Instance, so those entries are
 * written even when no ILogService is registered.
 */
using System;
using System.Diagnostics;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Common.Services.PerformanceLoggingService;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// The log target the static Log facade resolves from MapsServices.
    /// </summary>
    public interface ILogService
    {
        void Write(string level, string message, Exception exception);
    }
}

namespace Maps.LoggingService
{
    /// <summary>
    /// Maps' log: each entry goes, with its level as category, to Rendario's thread-safe log file
    /// under the application-data folder. Never throws.
    /// </summary>
    public class LoggingService
    {
        public const string Source = "Maps";

        /// <summary>
        /// The private constructor makes Instance the only LoggingService there is.
        /// </summary>
        private LoggingService()
        {
        }

        public static LoggingService Instance { get; } = new LoggingService();

        public void Write(string level, string message, Exception exception = null)
        {
            // Rendario's plain Write is used only when there is no exception; otherwise
            // WriteException is given the exception along with the message.
            if (exception == null)
            {
                Rendario.Logging.Log.Write(message, level, Source);
            }
            else
            {
                Rendario.Logging.Log.WriteException(message, level, Source, exception);
            }
        }
    }

    /// <summary>
    /// LoggingService does not implement ILogService itself, so this adapter is what gets
    /// registered as the facade's target.
    /// </summary>
    public class LoggingServiceAdapter : ILogService
    {
        public void Write(string level, string message, Exception exception)
        {
            LoggingService.Instance.Write(level, message, exception);
        }
    }
}

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Static log facade; does nothing while no ILogService is registered.
    /// </summary>
    public static class Log
    {
        public static void Trace(string message) => Write("Trace", message, null);

        public static void Info(string message) => Write("Info", message, null);

        public static void Warning(string message) => Write("Warning", message, null);

        public static void Error(string message) => Write("Error", message, null);

        public static void Error(string message, Exception exception) => Write("Error", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            // The service is looked up on every call, so registering it later affects the entries
            // written after that; the null-conditional turns earlier calls into no-ops.
            MapsServices.GetService<ILogService>()?.Write(level, message, exception);
        }
    }
}

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    /// <summary>
    /// A timing scope: disposing it logs the time since it was opened.
    /// </summary>
    public interface IPerformanceLog : IDisposable
    {
    }

    public interface IPerformanceLoggingService
    {
        /// <summary>
        /// Each extra string in param is added to the entry in brackets.
        /// </summary>
        IPerformanceLog Log(string tag, Originator originator, params string[] param);
    }
}

namespace Maps.Plugins.Services.PerformanceLoggingService
{
    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        public IPerformanceLog Log(string tag, Originator originator, params string[] param)
        {
            return new PerformanceLog(tag, originator, param);
        }

        private sealed class PerformanceLog : IPerformanceLog
        {
            /// <summary>
            /// The field initialiser runs when the scope is created, so the time measured runs from
            /// Log(...) until Dispose.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private readonly string entry;

            public PerformanceLog(string tag, Originator originator, string[] param)
            {
                // For example, tag "Load", originator View and param {"a", "b"} give "Load (View)
                // [a, b]". A null or empty param leaves out the brackets.
                entry = tag + " (" + originator + ")" +
                    (param != null && param.Length > 0 ? " [" + string.Join(", ", param) + "]" : string.Empty);
            }

            public void Dispose()
            {
                // This writes, for example, "Load (View) [a, b] took 120 ms", using the whole
                // milliseconds elapsed.
                Maps.LoggingService.LoggingService.Instance.Write(
                    "Performance", entry + " took " + stopwatch.ElapsedMilliseconds + " ms");
            }
        }
    }
}
