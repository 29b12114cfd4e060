using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    /// <summary>The key gestures of one input profile, written like "Ctrl+Shift+C".</summary>
    public class InputsProfile
    {
        public string Name { get; set; }
        public string CenterLayerView { get; set; }
        public string ToggleGridLines { get; set; }
        public string OpenProjectFolder { get; set; }
        public string OpenUserGuide { get; set; }
        public string SaveScreenshot { get; set; }
        public string HideAllAnnotations { get; set; }
        public string ViewAll { get; set; }
        public string SelectNone { get; set; }
        public string OpenLogs { get; set; }
    }

    /// <summary>The input profiles shipped beside the exe in InputsProfiles.xml, by name.</summary>
    public class InputsSettings
    {
        public IDictionary<string, InputsProfile> StandardInputs { get; } = new Dictionary<string, InputsProfile>();

        public static InputsSettings Load()
        {
            // The file sits beside the executable, not in the user's application data.
            return Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InputsProfiles.xml"));
        }

        /// <summary>Reads a profile file; null when it is missing or unreadable.</summary>
        public static InputsSettings Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var result = new InputsSettings();
                // Only direct children of the root named "Profile" are read, and only those
                // without a namespace.
                foreach (var element in XDocument.Load(path).Root.Elements("Profile"))
                {
                    var profile = new InputsProfile();
                    foreach (var attribute in element.Attributes())
                    {
                        // Attribute names must match property names exactly; unknown attributes
                        // are ignored.
                        typeof(InputsProfile).GetProperty(attribute.Name.LocalName)?.SetValue(profile, attribute.Value);
                    }

                    // A later profile with the same name replaces an earlier one. A Profile
                    // without a Name gives a null key, which throws, so the whole file yields
                    // null.
                    result.StandardInputs[profile.Name] = profile;
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.WriteException("Input profiles " + path + " could not be read.", "Error", "InputsSettings", ex);
                return null;
            }
        }
    }
}
