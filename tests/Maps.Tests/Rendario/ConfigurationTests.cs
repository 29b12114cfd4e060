/*
 * Exercises ConfigurationService persistence against a throwaway folder. Settings changed through
 * one instance should be readable from a fresh instance on the same folder and version, while a
 * different version starts empty. A missing or truncated settings file should fall back to
 * defaults. The input profiles shipped with the application should load, and a profile path that
 * does not exist should yield null.
 */
using System;
using System.IO;
using Rendario.Applications.Perseus.Configuration;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Interfaces;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class ConfigurationTests
    {
        private static readonly Version version = new Version(1, 2, 3, 4);

        [Fact]
        public void ChangedSettingsAreWrittenAndReadBackPerVersion()
        {
            using (var temp = new TempFolder())
            {
                var first = new ConfigurationService(version, temp.Path);
                var stitching = first.GetSettings<IStitchingSettings>();
                stitching.StitchingPreset = stitching.StitchingProfiles[1];
                first.GetSettings<IApplicationSettings>().AcceptedEula = "Prerelease.txt";

                // No save call is made between changing the settings and building this second
                // instance, so the test expects each assignment to be written straight away.
                var second = new ConfigurationService(version, temp.Path);
                Assert.Equal(stitching.StitchingProfiles[1], second.GetSettings<IStitchingSettings>().StitchingPreset);
                Assert.Equal("Prerelease.txt", second.GetSettings<IApplicationSettings>().AcceptedEula);
                // This version differs only in its last part (5 instead of 4), so settings are
                // expected to be kept separately for each full version.
                Assert.Null(new ConfigurationService(new Version(1, 2, 3, 5), temp.Path).GetSettings<IApplicationSettings>().AcceptedEula);
            }
        }

        [Fact]
        public void MissingOrDamagedFileGivesDefaults()
        {
            using (var temp = new TempFolder())
            {
                var missing = new ConfigurationService(version, temp.Path);
                Assert.Null(missing.GetSettings<IApplicationSettings>().AcceptedEula);

                Directory.CreateDirectory(missing.CurrentVersionAppDataFullPath);
                // The element is never closed, so this content cannot parse as XML.
                File.WriteAllText(missing.SettingsFilePath, "<PerseusSettings><Language>xx");
                var damaged = new ConfigurationService(version, temp.Path);
                Assert.Equal("en-US", damaged.GetSettings<ILanguageSettings>().Language);
                Assert.NotEmpty(damaged.GetSettings<IStitchingSettings>().StitchingProfiles);
            }
        }

        [Fact]
        public void ShippedInputProfilesLoadAndMissingFileGivesNull()
        {
            var settings = InputsSettings.Load();
            Assert.Equal("Ctrl+Shift+C", settings.StandardInputs["Standard"].CenterLayerView);
            // A fresh GUID file name in the temp folder guarantees the path does not exist.
            Assert.Null(InputsSettings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
        }
    }
}
