using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LicenseServer;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Services;

namespace Maps.Licensing.Interfaces
{
    public interface ILicenseService
    {
        bool IsInternal { get; }
    }
}

namespace Maps.Licensing
{
    /// <summary>
    /// A build is a prerelease when the Maps assembly (handed in by its App, however Maps is started)
    /// carries AssemblyMetadata("PrereleaseExpiration", "yyyy-MM-dd"), fixed when it was built; it
    /// expires after that day. An unreadable date counts as expired.
    /// </summary>
    public static class PrereleaseTrial
    {
        internal const string ExpirationKey = "PrereleaseExpiration";
        private static string expirationText;
        private static volatile bool forcedExpiration;

        public static bool IsPrereleaseVersion => expirationText != null;

        // A modal notice would block an unattended (UI automation) run; it is only logged then.
        public static bool NotifyUserOfExpiration => Environment.UserInteractive &&
            !Environment.GetCommandLineArgs().Any(a => string.Equals(a, "-launchedbyuiautomation", StringComparison.OrdinalIgnoreCase));

        public static void ForceExpiration()
        {
            forcedExpiration = true;
        }

        public static bool AreWeAnExpiredPrereleaseVersion()
        {
            return forcedExpiration || (IsPrereleaseVersion && IsExpired(expirationText, DateTime.Today));
        }

        internal static bool IsExpired(string expiration, DateTime today)
        {
            if (!DateTime.TryParseExact(expiration, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastDay))
            {
                return true;
            }

            return today.Date > lastDay.Date;
        }

        internal static void ReadExpirationText(Assembly program)
        {
            expirationText = program.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == ExpirationKey)?.Value;
        }
    }

    /// <summary>
    /// Internal only with a licence the licence server verified; register one instance in the
    /// service container (the Maps MainWindowViewModel does).
    /// </summary>
    public class LicenseService : ILicenseService
    {
        internal static volatile bool InternalLicenseVerified;

        public bool IsInternal => InternalLicenseVerified;
    }
}

namespace Maps.Licensing.Providers
{
    public static class CommandLineInternalLicenseOptionProvider
    {
        private const string Option = "-internallicense:";

        /// <summary>
        /// Consumes "-internallicense:&lt;licence file or key&gt;" and has the licence server verify it;
        /// any other argument is left to the caller.
        /// </summary>
        public static bool CheckAndVerifyCommandLineArg(string arg)
        {
            if (arg == null || !arg.StartsWith(Option, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var licence = arg.Substring(Option.Length).Trim().Trim('"');
            try
            {
                if (licence.Length > 0 && File.Exists(licence))
                {
                    licence = File.ReadAllText(licence).Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Internal licence file could not be read.", ex);
                return true;
            }

            string reason = "No licence given.";
            if (licence.Length > 0 && LicenseServerClient.Verify(licence, out reason))
            {
                LicenseService.InternalLicenseVerified = true;
                Log.Info("Internal licence verified.");
            }
            else
            {
                Log.Warning("Internal licence refused: " + reason);
            }

            return true;
        }
    }
}
