// Stands in for the microscope hardware plug-in: its microscope panel and its status-bar connection light.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using MapsMicroscopeControl = Maps.Plugins.Interfaces.Controls.IMicroscopeControl;
using PerseusMicroscopeControl = Rendario.Applications.Perseus.Plugin.Interfaces.IMicroscopeControl;

namespace Microscope.Simulator
{
    /// <summary>The microscope panel: stage position, move to X/Y in mm, a live start/stop button, the latest frame.</summary>
    public class MicroscopePanel : UserControl, MapsMicroscopeControl, PerseusMicroscopeControl
    {
        private readonly SimulatedMicroscope microscope;
        private readonly TextBlock position = new TextBlock(), message = new TextBlock { Foreground = Brushes.Firebrick };
        private readonly TextBox xBox = new TextBox { Width = 60 }, yBox = new TextBox { Width = 60 };
        private readonly Button live = new Button { Width = 80 };
        private readonly Image preview = new Image { Width = 128, Height = 128 };
        private readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        public MicroscopePanel(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            var move = new Button { Content = "Move", Margin = new Thickness(4, 0, 0, 0) };
            move.Click += (s, e) => Move();
            live.Click += (s, e) =>
            {
                (microscope.IsLive ? (Action)microscope.StopLive : microscope.StartLive)();
                Update();
            };
            Content = MicroscopeConnectionControl.Stack(Orientation.Vertical, position,
                MicroscopeConnectionControl.Stack(Orientation.Horizontal, new TextBlock { Text = "X (mm) " }, xBox, new TextBlock { Text = "  Y (mm) " }, yBox, move),
                message, live, preview);
            refresh.Tick += (s, e) => Update();
            Loaded += (s, e) =>
            {
                microscope.LiveFrameReceived += Microscope_LiveFrameReceived;
                refresh.Start();
                Update();
            };
            Unloaded += (s, e) =>
            {
                microscope.LiveFrameReceived -= Microscope_LiveFrameReceived;
                refresh.Stop();
            };
        }

        private void Move()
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

    public class MicroscopeConnectionControl : UserControl, IStatusBarMicroscopeConnectionControl, Rendario.Applications.Perseus.Plugin.Interfaces.IStatusBarControl
    {
        // The simulator is connected from its creation on and never loses the connection.
        public MicroscopeConnectionControl()
        {
            Content = Stack(Orientation.Horizontal, new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 4, 0), Fill = Brushes.LimeGreen },
                new TextBlock { Text = "Connected", VerticalAlignment = VerticalAlignment.Center });
        }

        internal static StackPanel Stack(Orientation orientation, params UIElement[] children)
        {
            var stack = new StackPanel { Orientation = orientation, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var child in children)
            {
                stack.Children.Add(child);
            }

            return stack;
        }
    }
}
