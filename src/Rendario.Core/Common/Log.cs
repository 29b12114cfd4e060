/*
 * Appends timestamped lines to a single log file. Every write funnels into Append, which takes the
 * lock, makes the folder if needed and swallows any I/O error.
 */
using System;
using System.IO;

namespace Rendario.Logging
{
    /// <summary>Appends lines to the program's log file; thread-safe and never throws.</summary>
    public static class Log
    {
        private static readonly object sync = new object();
        private static string logFilePath;

        public static string LogFilePath
        {
            get
            {
                // Computed on first use: for an entry assembly named App this is <AppData
                // folder>/App/Logs/App.log.
                if (logFilePath == null)
                {
                    var product = Rendario.Common.AppDataFolder.Product;
                    logFilePath = Path.Combine(product, "Logs", Path.GetFileName(product) + ".log");
                }

                return logFilePath;
            }
            // Setting a path redirects all later writes; setting null brings back the default on
            // the next read.
            set { logFilePath = value; }
        }

        public static void Write(string message)
        {
            Write(message, "General", string.Empty);
        }

        public static void Write(Exception ex)
        {
            // A null exception logs an empty message and source rather than throwing.
            WriteException(ex?.Message, "Error", ex?.Source, ex);
        }

        public static void Write(string message, string category, string source)
        {
            // Each line holds the local time to the millisecond, the category, the source and the
            // message, separated by " | ".
            Append(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} | {1} | {2} | {3}", DateTime.Now, category, source, message));
        }

        public static void WriteException(string message, string category, string source, Exception ex)
        {
            // The exception's ToString, with its type, message and stack trace, follows the
            // message on new lines.
            Write(message + Environment.NewLine + ex, category, source);
        }

        private static void Append(string line)
        {
            try
            {
                lock (sync)
                {
                    // The path is read and the folder created inside the lock, so concurrent
                    // writers never interleave within a line.
                    var path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Logging must never take the program down.
            }
        }
    }
}
