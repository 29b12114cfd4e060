/*
 * Shows a dialog that closes on its button and, once loaded, sets Scale to the ratio of
 * device-independent units to device pixels on the current display.
 */
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog
    {
        #region Dependency Properties
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale",
            typeof(double),
            typeof(AboutDialog));
        #endregion

        #region Properties

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }
        #endregion

        #region Constructors
        public AboutDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;

            // Default used until Window_Loaded runs, since no PresentationSource exists for the
            // window before it is shown.
            Scale = 1;
            
            InitializeComponent();
        }
        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var source = PresentationSource.FromVisual(this);
            var transformFromDevice = source.CompositionTarget.TransformToDevice;

            // TransformToDevice maps units to pixels; inverting it maps pixels back, so at 144 DPI
            // a 1.5 scale becomes about 0.667.
            transformFromDevice.Invert();

            var vector = new Vector(1, 1);
            var unitCoords = (Size)transformFromDevice.Transform(vector);

            Scale = unitCoords.Width;
        }
    }
}
