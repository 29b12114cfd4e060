using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Plugins.Interfaces.Types;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.UI.Views.ViewerControlComponents;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Applications.Perseus.Views.Utilities;
using Rendario.Types;
using MapsViews = Maps.UI.Views;
using SelectionArea = Maps.UI.ViewModels.SelectionArea;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>The shared viewer plus reporting its area, Ctrl+click points and selection rendering; the main window's ViewerControl and MiniViewerControl show the main and tile-alignment viewers.</summary>
    public class ViewerControl : MapsViews.ViewerControl
    {
        private ViewModels.ViewerControlViewModel viewModel;
        private bool initialized;

        public ViewerControl()
        {
            DataContextChanged += (s, e) =>
            {
                if (DataContext is MainWindowViewModel main)
                {
                    DataContext = Name == "MiniViewerControl" ? main.TileAlignmentViewModel.ViewerViewModel : Name == "ViewerControl" ? main.ViewerControlViewModel : new ViewModels.ViewerControlViewModel();
                }
                else if ((viewModel = DataContext as ViewModels.ViewerControlViewModel) != null)
                {
                    viewModel.PropertyChanged -= OnViewModelChanged;
                    viewModel.PropertyChanged += OnViewModelChanged;
                }
            };
            Loaded += (s, e) =>
            {
                if (!initialized)
                {
                    initialized = true;
                    Initialize();
                }
            };
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && viewModel != null)
            {
                viewModel.PickPoint(ViewportTransform.ToStage(e.GetPosition(this)));
                e.Handled = true;
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }

        public System.Drawing.Bitmap GetSelection(SelectionArea area, System.Drawing.Size targetSize, bool hideScaleBar) =>
            RenderSelection(CreateTransform(area, targetSize), new System.Drawing.Rectangle(System.Drawing.Point.Empty, targetSize), !hideScaleBar);

        public new DpiSelectionTiles EnumerateSelection(SelectionArea area, string filename, System.Drawing.Size targetSize, System.Drawing.Size maxTileSize, bool hideScaleBar)
        {
            var transform = CreateTransform(area, targetSize);
            return new DpiSelectionTiles(targetSize, maxTileSize, rect => RenderSelection(transform, rect, !hideScaleBar), ConvertViewToStageDpi(targetSize, transform));
        }

        protected override BitmapSource Plane(IList<BitmapFrame> frames)
        {
            var plane = viewModel?.Plane ?? 0;
            return plane < 0 ? ImagePlanes.Maximum(frames, 0, frames.Count - 1) : frames[Math.Min(plane, frames.Count - 1)];
        }

        private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var t = ViewportTransform;
            if (e.PropertyName == "Layers")
            {
                Dispatcher.BeginInvoke((Action)((UIElement)Content).InvalidateVisual);
            }
            else if (e.PropertyName == nameof(viewModel.Plane))
            {
                Dispatcher.BeginInvoke((Action)ReloadImages);
            }
            else if (e.PropertyName == nameof(viewModel.ActualFieldOfView) && sender == viewModel && ActualWidth > 0)
            {
                var corner = t.ToStage(new Point());
                viewModel.VisibleArea = new SelectionArea(new PointD(corner.X, corner.Y), new RegionSize(PluginLength.FromMeters(ActualWidth / t.Scale),
                    PluginLength.FromMeters(ActualHeight / t.Scale)), PluginAngle.FromDegrees(t.Rotation));
                viewModel.ViewSize = new System.Drawing.Size((int)ActualWidth, (int)ActualHeight);
            }
        }
    }

    /// <remarks>Built here, and the views below host Maps' views: a XAML class of another assembly cannot be a base class.</remarks>
    public class SplashScreen : Window
    {
        public SplashScreen()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x35, 0x40));
            Foreground = Brushes.White;
            var title = Ui.Text("Title");
            title.FontSize = 32;
            var content = Ui.Stack(title, Ui.Text("Version"), Ui.Text("Message"), new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 6, 0, 0) });
            content.Margin = new Thickness(30);
            content.MinWidth = 360;
            Content = content;
        }
    }

    public class MessageBoxView : UserControl
    {
        public MessageBoxView()
        {
            var view = new MapsViews.MessageBoxView();
            view.ViewDone += (s, e) => ViewDone?.Invoke(this, e);
            Content = view;
        }

        public event EventHandler ViewDone;
    }

    public class BugReportView : UserControl
    {
        public BugReportView()
        {
            var view = new MapsViews.BugReportView();
            view.ViewDone += (s, e) => ViewDone?.Invoke(this, e);
            Content = view;
        }

        public event EventHandler ViewDone;
    }

    public class TileSetTemplatesEditControl : UserControl, ICloseableView
    {
        public TileSetTemplatesEditControl()
        {
            Content = new MapsViews.TileSetTemplatesEditControl();
            DataContextChanged += (s, e) => (DataContext as IViewAware)?.RegisterCloseableView(this);
        }

        public event EventHandler ViewDone;

        public void CloseView() => ViewDone?.Invoke(this, EventArgs.Empty);
    }

    public class CreateTileSetTemplateControl : UserControl, ICloseableView
    {
        public CreateTileSetTemplateControl()
        {
            Content = new MapsViews.CreateTileSetTemplateControl();
            DataContextChanged += (s, e) => (DataContext as IViewAware)?.RegisterCloseableView(this);
        }

        public event EventHandler ViewDone;

        public void CloseView() => ViewDone?.Invoke(this, EventArgs.Empty);
    }

    public class NotificationWindowBase : Window
    {
        public NotificationWindowBase()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var bar = new ProgressBar { Height = 16, Width = 320, Margin = new Thickness(0, 8, 0, 0) }.Bind(ProgressBar.ValueProperty, "Progress");
            Content = Ui.Stack(Ui.Text("Text"), bar);
            this.Bind(TitleProperty, "Caption");
            DataContextChanged += (s, e) => bar.IsIndeterminate = (DataContext as WorkingAndProgressViewModel)?.ShowsProgress != true;
        }
    }
}
