/*
 * Logs an error through the Log class once the logging service and its adapter are registered in
 * MapsServices.Current, and checks that the message and the exception text both reach the Rendario
 * log file. Then it points the log path below a file and logs again, so the test fails if a write
 * that cannot happen throws. The static log path is restored and the temporary folder deleted in
 * every case.
 */
using System;
using System.IO;
using Maps.Common.Services;
using Maps.LoggingService;
using Maps.Plugins.Services;
using Xunit;
using RendarioLog = Rendario.Logging.Log;

namespace Maps.Tests.Maps
{
    public class LoggingTests
    {
        [Fact]
        public void ErrorsReachTheLogFileAndAnUnwritableLogNeverThrows()
        {
            // A fresh folder name for each run; it does not exist yet, so the first write has to
            // create it for ReadAllText to succeed.
            var folder = Path.Combine(Path.GetTempPath(), "mlog-" + Guid.NewGuid().ToString("N"));
            // LogFilePath is static and shared by every test in the process, so its value is kept
            // and put back in the finally block.
            var previous = RendarioLog.LogFilePath;
            try
            {
                // As App's static constructor joins them: the service, then its adapter for the facade.
                MapsServices.Current.AddService(global::Maps.LoggingService.LoggingService.Instance);
                MapsServices.Current.AddService(new LoggingServiceAdapter());
                RendarioLog.LogFilePath = Path.Combine(folder, "maps.log");

                Log.Error("Initialization Exception.", new InvalidOperationException("boom"));

                var text = File.ReadAllText(RendarioLog.LogFilePath);
                Assert.Contains("Initialization Exception.", text);
                Assert.Contains("boom", text);

                // maps.log is now a file, so no folder can be made beneath it; the next call
                // passes only if the failed write is absorbed inside logging.
                RendarioLog.LogFilePath = Path.Combine(folder, "maps.log", "not-a-folder", "x.log");
                Log.Error("still fine");
            }
            finally
            {
                RendarioLog.LogFilePath = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
