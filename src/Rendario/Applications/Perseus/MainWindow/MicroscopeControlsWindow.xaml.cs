using System.Windows;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// MicroscopeControlsWindow
    /// </summary>
    public partial class MicroscopeControlsWindow : Rendario.Applications.Perseus.Common.Views.WindowBase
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
