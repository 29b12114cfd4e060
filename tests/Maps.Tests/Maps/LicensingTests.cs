using System;
using System.IO;
using Maps.Licensing;
using Maps.Licensing.Providers;
using Xunit;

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

            // The test host carries no expiry date: not a prerelease, so not expired until forced.
            Assert.False(PrereleaseTrial.IsPrereleaseVersion);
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
