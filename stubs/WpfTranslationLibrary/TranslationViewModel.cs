// Stand-in for the in-house translation and window library: the process-wide language settings and style loader.
using System;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace WpfTranslationLibrary
{
    public class TranslationViewModel
    {
        public bool HotKeysEnabled { get; set; }

        public bool EditTranslationsEnabled { get; set; }

        public void SetLanguage(string culture)
        {
            var uiCulture = CultureInfo.GetCultureInfo(culture);
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
            Thread.CurrentThread.CurrentUICulture = uiCulture;
            // Windows already open (the main window sets its language when loaded) take the new one too.
            foreach (Window window in Application.Current.Windows)
            {
                window.Language = System.Windows.Markup.XmlLanguage.GetLanguage(uiCulture.IetfLanguageTag);
            }
        }
    }

    public static class TranslationStyles
    {
        public static void LoadStyle(Application application) => Merge(application, "TranslationStyles");

        // Merges a dictionary of this library's Themes folder into the application's resources.
        internal static void Merge(Application application, string theme)
        {
            application.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/WpfTranslationLibrary;component/Themes/" + theme + ".xaml")
            });
        }
    }
}
