using System;
using System.IO;
using Maps.Licensing;
using Maps.Licensing.Providers;
using Xunit;

// Stamped as a prerelease Maps build is; the test host, not this assembly, is the entry assembly.
[assembly: System.Reflection.AssemblyMetadata("PrereleaseExpiration", "9999-12-31")]

namespace Maps.Tests.Maps
{
    public class LicensingTests
    {
        [Fact]
        public void PrereleaseExpiresAfterItsBuildDateOrWhenForced()
        {
            var today = new DateTime(2030, 6, 15);
            Assert.False(PrereleaseTrial.IsExpired("2030-06-15", today));
            Assert.True(PrereleaseTrial.IsExpired("2030-06-14", today));
            Assert.True(PrereleaseTrial.IsExpired("not a date", today));

            // Nothing handed in: not a prerelease. Handed in like Maps' App, the stamp counts
            // whatever the entry assembly is; not expired until forced.
            Assert.False(PrereleaseTrial.IsPrereleaseVersion);
            PrereleaseTrial.ReadExpirationText(typeof(LicensingTests).Assembly);
            Assert.True(PrereleaseTrial.IsPrereleaseVersion);
            Assert.False(PrereleaseTrial.AreWeAnExpiredPrereleaseVersion());
            PrereleaseTrial.ForceExpiration();
            Assert.True(PrereleaseTrial.AreWeAnExpiredPrereleaseVersion());
        }

        [Fact]
        public void LicenseArgumentsAreConsumedAndRefusedOthersAreLeft()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "some licence text");
                Assert.True(CommandLineInternalLicenseOptionProvider.CheckAndVerifyCommandLineArg("-internallicense:not-a-licence"));
                Assert.True(CommandLineInternalLicenseOptionProvider.CheckAndVerifyCommandLineArg("-InternalLicense:" + file));
                Assert.False(new LicenseService().IsInternal);
            }
            finally
            {
                File.Delete(file);
            }

            Assert.False(CommandLineInternalLicenseOptionProvider.CheckAndVerifyCommandLineArg("-nosplash"));
        }
    }
}
