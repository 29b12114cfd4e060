// Stand-in for the in-house UnifiedUI theme library: merges the palette's dictionary of shared styles.
using System.Windows;
using UnifiedUI.Theme.Palettes;

namespace UnifiedUI.Theme.Palettes
{
    public enum UnifiedUIPalettes
    {
        Metallic
    }
}

namespace UnifiedUI.Theme
{
    public static class UnifiedUIStyle
    {
        public static void LoadStyle(Application application, UnifiedUIPalettes palette)
        {
            WpfTranslationLibrary.TranslationStyles.Merge(application, "UnifiedUI." + palette);
        }
    }
}
