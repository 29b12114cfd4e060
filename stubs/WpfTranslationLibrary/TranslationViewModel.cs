// Stand-in for the in-house translation and window library: the process-wide language settings and style loader.
using System;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace WpfTranslationLibrary
{
    public class TranslationViewModel
    {
        private static bool hotKeysEnabled;
        private static bool editTranslationsEnabled;

        public bool HotKeysEnabled
        {
            get { return hotKeysEnabled; }
            set { hotKeysEnabled = value; }
        }

        public bool EditTranslationsEnabled
        {
            get { return editTranslationsEnabled; }
            set { editTranslationsEnabled = value; }
        }

        public void SetLanguage(string culture)
        {
            var uiCulture = CultureInfo.GetCultureInfo(culture);
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
            Thread.CurrentThread.CurrentUICulture = uiCulture;
        }
    }

    public static class TranslationStyles
    {
        public static void LoadStyle(Application application)
        {
            application.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/WpfTranslationLibrary;component/Themes/TranslationStyles.xaml")
            });
        }
    }
}
