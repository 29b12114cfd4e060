/*
 * WPF views shared across the app. ViewerControl extends the Maps viewer: given the main window
 * view model, it swaps in a viewer view model chosen by its Name, then listens to that model to
 * reload planes, redraw layers and report the visible stage area and pixel size back. It also
 * turns Ctrl+left-clicks into stage points and renders selections at a requested size. The other
 * views forward ViewDone from hosted Maps views or register with their view model so it can close
 * them. NotificationWindowBase gives the notice windows their theme style.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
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

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// The shared viewer plus reporting its area, Ctrl+click points and selection rendering; the main window's ViewerControl and
    /// MiniViewerControl show the main and tile-alignment viewers.
    /// </summary>
    public class ViewerControl : MapsViews.ViewerControl
    {
        private ViewModels.ViewerControlViewModel viewModel;
        private bool initialized;

        public ViewerControl()
        {
            // Setting DataContext here raises this event again, and the second pass takes the else
            // branch to hook the chosen view model. Removing the handler before adding it keeps a
            // single subscription when the same view model returns.
            DataContextChanged += (s, e) =>
            {
                if (DataContext is MainWindowViewModel main)
                {
                    // MiniViewerControl gets the tile-alignment viewer and ViewerControl the main
                    // one. Any other name gets a fresh view model of its own.
                    DataContext = Name == "MiniViewerControl" ? main.TileAlignmentViewModel.ViewerViewModel
                        : Name == "ViewerControl" ? main.ViewerControlViewModel : new ViewModels.ViewerControlViewModel();
                }
                else if ((viewModel = DataContext as ViewModels.ViewerControlViewModel) != null)
                {
                    viewModel.PropertyChanged -= OnViewModelChanged;
                    viewModel.PropertyChanged += OnViewModelChanged;
                }
            };
            Loaded += (s, e) =>
            {
                // Loaded can fire again when the control re-enters the visual tree, so the flag
                // runs Initialize only once.
                if (!initialized)
                {
                    initialized = true;
                    Initialize();
                }
            };
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Only Ctrl on its own matches; Ctrl+Shift does not. The click is marked handled but
            // still passed to the base.
            if (Keyboard.Modifiers == ModifierKeys.Control && viewModel != null)
            {
                viewModel.PickPoint(ViewportTransform.ToStage(e.GetPosition(this)));
                e.Handled = true;
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Renders the whole target size as one bitmap starting at the origin, with the scale-bar
        /// flag passed as its negation.
        /// </summary>
        public System.Drawing.Bitmap GetSelection(SelectionArea area, System.Drawing.Size targetSize, bool hideScaleBar) =>
            RenderSelection(CreateTransform(area, targetSize), new System.Drawing.Rectangle(System.Drawing.Point.Empty, targetSize), !hideScaleBar);

        public new DpiSelectionTiles EnumerateSelection(SelectionArea area, string filename, System.Drawing.Size targetSize,
            System.Drawing.Size maxTileSize, bool hideScaleBar)
        {
            // One transform is built for the whole target and shared by the render call of every
            // tile.
            var transform = CreateTransform(area, targetSize);
            return new DpiSelectionTiles(targetSize, maxTileSize, rect => RenderSelection(transform, rect, !hideScaleBar),
                ConvertViewToStageDpi(targetSize, transform));
        }

        protected override BitmapSource Plane(IList<BitmapFrame> frames)
        {
            // With no view model the plane counts as 0. A negative plane uses ImagePlanes.Maximum
            // over all frames; any other plane is clamped, so plane 5 of a 3-frame stack gives
            // frames[2].
            var plane = viewModel?.Plane ?? 0;
            return plane < 0 ? ImagePlanes.Maximum(frames, 0, frames.Count - 1) : frames[Math.Min(plane, frames.Count - 1)];
        }

        private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var t = ViewportTransform;
            if (e.PropertyName == "Layers")
            {
                // Both redraws are queued with BeginInvoke, so they run later on the dispatcher
                // rather than inside the property change.
                Dispatcher.BeginInvoke((Action)((UIElement)Content).InvalidateVisual);
            }
            else if (e.PropertyName == nameof(viewModel.Plane))
            {
                Dispatcher.BeginInvoke((Action)ReloadImages);
            }
            else if (e.PropertyName == nameof(viewModel.ActualFieldOfView) && sender == viewModel && ActualWidth > 0)
            {
                // Only the current view model's changes count, and only once the control has a
                // width. The corner is the stage point under the view's top-left pixel, and each
                // side is pixels divided by the scale: 800 px at 200000 px per metre spans 4 mm.
                var corner = t.ToStage(new Point());
                viewModel.VisibleArea = new SelectionArea(new PointD(corner.X, corner.Y),
                    new RegionSize(PluginLength.FromMeters(ActualWidth / t.Scale), PluginLength.FromMeters(ActualHeight / t.Scale)),
                    PluginAngle.FromDegrees(t.Rotation));
                // The pixel size is truncated to whole pixels. SaveSelection later doubles it for
                // the default target size.
                viewModel.ViewSize = new System.Drawing.Size((int)ActualWidth, (int)ActualHeight);
            }
        }
    }

    public partial class SplashScreen
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }

    /// <remarks>The views below host Maps' views: a XAML class of another assembly cannot be a base class.</remarks>
    public partial class MessageBoxView
    {
        public MessageBoxView()
        {
            InitializeComponent();
        }

        public event EventHandler ViewDone;

        /// <summary>
        /// Re-raised with this view as the sender, so the host sees the view it placed.
        /// </summary>
        private void View_ViewDone(object sender, EventArgs e) => ViewDone?.Invoke(this, e);
    }

    public partial class BugReportView
    {
        public BugReportView()
        {
            InitializeComponent();
        }

        public event EventHandler ViewDone;

        private void View_ViewDone(object sender, EventArgs e) => ViewDone?.Invoke(this, e);
    }

    public partial class TileSetTemplatesEditControl : ICloseableView
    {
        public TileSetTemplatesEditControl()
        {
            InitializeComponent();
        }

        public event EventHandler ViewDone;

        /// <summary>
        /// The view model calls this through ICloseableView, and it raises ViewDone so the host
        /// closes the view.
        /// </summary>
        public void CloseView() => ViewDone?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Registers with each new DataContext that implements IViewAware; any other context is
        /// ignored.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
            (DataContext as IViewAware)?.RegisterCloseableView(this);
    }

    public partial class CreateTileSetTemplateControl : ICloseableView
    {
        public CreateTileSetTemplateControl()
        {
            InitializeComponent();
        }

        public event EventHandler ViewDone;

        public void CloseView() => ViewDone?.Invoke(this, EventArgs.Empty);

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
            (DataContext as IViewAware)?.RegisterCloseableView(this);
    }

    /// <remarks>
    /// Its look is in Themes/Generic.xaml: the Perseus progress and working windows derive from it, and a XAML class of another
    /// assembly cannot be a base class.
    /// </remarks>
    public class NotificationWindowBase : Window
    {
        static NotificationWindowBase()
        {
            // Points the default style key at this type, so the style in Themes/Generic.xaml,
            // found through the assembly's ThemeInfo, applies to this window and to windows
            // derived from it.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NotificationWindowBase), new FrameworkPropertyMetadata(typeof(NotificationWindowBase)));
        }

        public NotificationWindowBase()
        {
            // Notice windows open centred over their owner window.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
