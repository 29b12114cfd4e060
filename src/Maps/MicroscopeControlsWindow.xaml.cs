/*
 * Modal window that closes itself when Attach is clicked, without setting a dialog result.
 */
using System.Windows;
using WpfTranslationLibrary;

namespace Maps
{
    /// <summary>
    /// Interaction logic for MicroscopeControlsWindow.xaml
    /// </summary>
    public partial class MicroscopeControlsWindow : TranslationModal
    {
        public MicroscopeControlsWindow()
        {
            InitializeComponent();
        }

        private void Attach_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
