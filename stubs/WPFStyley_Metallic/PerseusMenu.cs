// Stand-in for the WPFStyley Metallic theme library: its menu bar with the metallic background.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFStyley_Metallic.CustomControls
{
    public class PerseusMenu : Menu
    {
        private static readonly Brush MetallicBrush = CreateBrush();

        public PerseusMenu()
        {
            Background = MetallicBrush;
        }

        private static Brush CreateBrush()
        {
            var brush = new LinearGradientBrush(Color.FromRgb(0xF2, 0xF4, 0xF6), Color.FromRgb(0xC8, 0xCD, 0xD2), new Point(0, 0), new Point(0, 1));
            brush.Freeze();
            return brush;
        }
    }
}
