// Stands in for the microscope hardware plug-in: its microscope panel and its status-bar connection light.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using MapsMicroscopeControl = Maps.Plugins.Interfaces.Controls.IMicroscopeControl;
using PerseusMicroscopeControl = Rendario.Applications.Perseus.Plugin.Interfaces.IMicroscopeControl;

namespace Microscope.Simulator
{
    /// <summary>The microscope panel: stage position, move to X/Y in mm, a live start/stop button, the latest frame.</summary>
    public partial class MicroscopePanel : UserControl, MapsMicroscopeControl, PerseusMicroscopeControl
    {
        private readonly SimulatedMicroscope microscope;
        private readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        public MicroscopePanel(SimulatedMicroscope microscope)
        {
            InitializeComponent();
            this.microscope = microscope;
            refresh.Tick += (s, e) => Update();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            microscope.LiveFrameReceived += Microscope_LiveFrameReceived;
            refresh.Start();
            Update();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            microscope.LiveFrameReceived -= Microscope_LiveFrameReceived;
            refresh.Stop();
        }

        private void Live_Click(object sender, RoutedEventArgs e)
        {
            (microscope.IsLive ? (Action)microscope.StopLive : microscope.StartLive)();
            Update();
        }

        private void Move_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(xBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var x)
                && double.TryParse(yBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var y))
            {
                message.Text = string.Empty;
                microscope.MoveStageTo(x * 1e-3, y * 1e-3);
            }
            else
            {
                message.Text = "Enter X and Y in millimetres.";
            }
        }

        private void Update()
        {
            position.Text = string.Format(CultureInfo.CurrentCulture, "Stage X = {0:F3} mm, Y = {1:F3} mm{2}",
                microscope.StageX * 1e3, microscope.StageY * 1e3, microscope.IsStageMoving ? " (moving)" : string.Empty);
            live.Content = microscope.IsLive ? "Stop live" : "Start live";
        }

        private void Microscope_LiveFrameReceived(object sender, LiveFrameEventArgs e)
        {
            var image = BitmapSource.Create(e.Width, e.Height, 96, 96, PixelFormats.Gray8, null, e.Pixels, e.Width);
            image.Freeze();
            Dispatcher.BeginInvoke((Action)(() => preview.Source = image));
        }
    }

    public partial class MicroscopeConnectionControl : UserControl, IStatusBarMicroscopeConnectionControl, Rendario.Applications.Perseus.Plugin.Interfaces.IStatusBarControl
    {
        // The simulator is connected from its creation on and never loses the connection.
        public MicroscopeConnectionControl()
        {
            InitializeComponent();
        }
    }
}
