/*
 * Holds every setting of one program version in a single object, exposed through several settings
 * interfaces. ConfigurationService loads it from XML, or creates defaults, and afterwards saves
 * the whole file whenever any property raises PropertyChanged. Set raises that event only when a
 * value actually changes, so reassigning an equal value writes nothing. Callers reach the object
 * through GetSettings with the interface they need.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Common;
using Rendario.Logging;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Configuration
{
    /// <summary>All settings of one program version, kept in one XML file.</summary>
    public class PerseusSettings : IViewerSettings, ILanguageSettings, IStitchingSettings, IApplicationSettings
    {
        private string inputsProfile = "Standard";
        private string language = "en-US";
        private bool hotKeysEnabled;
        private bool editTranslationsEnabled;
        private StitchingProfile stitchingPreset;
        private string acceptedEula;
        private double lastWindowLeft;
        private double lastWindowTop;

        public event PropertyChangedEventHandler PropertyChanged;

        public string InputsProfile { get => inputsProfile; set => Set(ref inputsProfile, value); }
        public string Language { get => language; set => Set(ref language, value); }
        public bool HotKeysEnabled { get => hotKeysEnabled; set => Set(ref hotKeysEnabled, value); }
        public bool EditTranslationsEnabled { get => editTranslationsEnabled; set => Set(ref editTranslationsEnabled, value); }
        public StitchingProfile StitchingPreset { get => stitchingPreset; set => Set(ref stitchingPreset, value); }
        /// <summary>
        /// Adding to or removing from this list raises no PropertyChanged, so nothing is written
        /// until another setting changes or Save is called.
        /// </summary>
        public List<StitchingProfile> StitchingProfiles { get; set; } = new List<StitchingProfile>();
        public string AcceptedEula { get => acceptedEula; set => Set(ref acceptedEula, value); }
        public double LastWindowLeft { get => lastWindowLeft; set => Set(ref lastWindowLeft, value); }
        public double LastWindowTop { get => lastWindowTop; set => Set(ref lastWindowTop, value); }

        public static PerseusSettings CreateDefaults()
        {
            var settings = new PerseusSettings();
            settings.StitchingProfiles.Add(new StitchingProfile("Standard"));
            settings.StitchingProfiles.Add(new StitchingProfile("Fast"));
            // Assigned to the field directly, which raises no change event.
            settings.stitchingPreset = settings.StitchingProfiles[0];
            return settings;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name; object.Equals also compares
        /// reference values such as profiles by their own Equals.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Serves the settings of this program version from Settings.xml in the versioned
    /// application-data folder and writes the file whenever a setting changes. A missing file gives
    /// defaults; a damaged one gives defaults and is logged.
    /// </summary>
    public class ConfigurationService : IConfigurationService, IConfigurationProvider
    {
        /// <summary>
        /// Shared by every instance; it is built once for the settings type.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(PerseusSettings));
        /// <summary>
        /// Serializes saves from different threads so that two writes never hit the file at once.
        /// </summary>
        private readonly object sync = new object();
        private readonly PerseusSettings settings;

        public ConfigurationService(Version version)
            : this(version, AppDataFolder.Product)
        {
        }

        public ConfigurationService(Version version, string appDataRoot)
        {
            CurrentVersionAppDataFullPath = Path.Combine(appDataRoot, version.ToString());
            settings = Load();
            // Subscribed only after Load, so the property sets done during deserialization do not
            // write the file back.
            settings.PropertyChanged += (s, e) => Save();
        }

        public string CurrentVersionAppDataFullPath { get; }

        public string SettingsFilePath => Path.Combine(CurrentVersionAppDataFullPath, "Settings.xml");

        public T GetSettings<T>()
        {
            // One object serves every interface: GetSettings<ILanguageSettings>() and
            // GetSettings<IViewerSettings>() return the same instance, while an unrelated T gives
            // default(T).
            return settings is T typed ? typed : default(T);
        }

        public void Save()
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(CurrentVersionAppDataFullPath);
                    // File.Create truncates the file, so each save rewrites the complete settings.
                    using (var stream = File.Create(SettingsFilePath))
                    {
                        serializer.Serialize(stream, settings);
                    }
                }
                catch (Exception ex)
                {
                    // A failed save is logged only; the in-memory settings stay as they are.
                    Log.WriteException("Settings could not be saved to " + SettingsFilePath, "Error", "ConfigurationService", ex);
                }
            }
        }

        private PerseusSettings Load()
        {
            if (!File.Exists(SettingsFilePath))
            {
                return PerseusSettings.CreateDefaults();
            }

            try
            {
                using (var stream = File.OpenRead(SettingsFilePath))
                {
                    var loaded = (PerseusSettings)serializer.Deserialize(stream);
                    // A file without profiles gets the two default profiles, so the list is never
                    // empty after loading.
                    if (loaded.StitchingProfiles.Count == 0)
                    {
                        loaded.StitchingProfiles.AddRange(PerseusSettings.CreateDefaults().StitchingProfiles);
                    }

                    // A preset read back is its own object, but name equality still matches it to
                    // its list entry.
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                // Unreadable or malformed XML is not rethrown; the file stays on disk until the
                // next change overwrites it.
                Log.WriteException("Settings file " + SettingsFilePath + " is damaged; defaults are used.", "Error", "ConfigurationService", ex);
                return PerseusSettings.CreateDefaults();
            }
        }
    }
}
