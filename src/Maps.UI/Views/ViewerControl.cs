/*
 * Shows the current project's visible layers, grid lines, annotations and measurements, and
 * renders the same picture off screen for screenshots and selections. Each output goes through
 * Draw with a ViewportTransform: ViewerSurface calls it on every render, while RenderSelection
 * marshals onto the UI thread and draws into a bitmap. Layer images are decoded on worker threads
 * and cached by path; on screen, a missing image is left out until its decode finishes and asks
 * for a redraw. Redraws are posted to the dispatcher and skipped while suspended. Mouse drags pan
 * the view, or, with an active tool, draw a region for measurement or selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Maps.UI.Views.ViewerControlComponents;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Types;

namespace Maps.UI.Views
{
    /// <summary>
    /// Draws the current project's visible layers at their stage positions and the layer control's
    /// annotations and measurements. The screen, the screenshot, the selection and its tiles all come from Draw under
    /// a ViewportTransform. DataContext: a ViewerControlViewModel, or the main window view model.
    /// </summary>
    public class ViewerControl : UserControl, IViewer, IDisposable
    {
        /// <summary>
        /// Decoded layer images, keyed by full path. A null value means a background decode is
        /// pending or has failed; on screen, such a path is not decoded again until the cache is
        /// cleared.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();
        private readonly ViewerSurface surface;
        private ViewerControlViewModel viewModel;
        private IProjectService projectService;
        private IViewerSuspendService suspendService;
        /// <summary>
        /// The mouse position at the last pan step, or the press point while a region is dragged;
        /// null when no drag is under way.
        /// </summary>
        private Point? dragStart;
        /// <summary>
        /// The dragged rectangle in view pixels. It is set only when the tool box acts on this
        /// viewer with a tool other than MoveAndResize; otherwise a drag pans.
        /// </summary>
        private Rect? region;
        /// <summary>
        /// True until the view has been fitted to layers at a laid-out size, or until the user pans
        /// or zooms; while it is true, every size change fits the layers again.
        /// </summary>
        private bool fitPending = true;
        /// <summary>
        /// The number of background decodes still running; the busy state follows this count, so
        /// overlapping decodes do not clear it early.
        /// </summary>
        private int decoding;

        public ViewerControl()
        {
            ViewportTransform = new ViewportTransform(new Point(), 1e5, 0, ViewportTransform.StageAxesYUp, Size.Empty);
            Content = surface = new ViewerSurface(this);
            ClipToBounds = true;
            Focusable = true;
            Loaded += (s, e) => Initialize();
            DataContextChanged += (s, e) => Attach(DataContext as ViewerControlViewModel ?? (DataContext as MainWindowViewModel)?.ViewerControlViewModel);
            SizeChanged += (s, e) =>
            {
                // The new size goes into the transform first, so both the fit and the published
                // field of view use it.
                ViewportTransform = ViewportTransform.WithViewSize(e.NewSize);
                if (fitPending)
                {
                    ResetView();
                }
                else
                {
                    ViewChanged();
                }
            };
        }

        public ViewportTransform ViewportTransform { get; private set; }

        private bool HideAnnotations => viewModel != null && viewModel.HideAllAnnotations;
        private MainWindowViewModel Main => Window.GetWindow(this)?.DataContext as MainWindowViewModel;

        /// <summary>Connects to the project, suspend and layer notifications (a viewer its window does not initialize does it when loaded).</summary>
        public void Initialize()
        {
            // Once the project service is found it is kept, so later calls return at once; if no
            // service is available yet, a later call tries again.
            if (projectService != null || (projectService = MapsServices.GetService<IProjectService>()) == null)
            {
                return;
            }

            projectService.ProjectLoadEnd += OnProjectLoadEnd;
            suspendService = MapsServices.GetService<IViewerSuspendService>();
            if (suspendService != null)
            {
                suspendService.SuspendedChanged += OnRedraw;
            }

            // LayersChanged is a static event, so this subscription keeps the viewer referenced
            // until Dispose removes it.
            LayerControlViewModel.LayersChanged += OnRedraw;
            Redraw();
        }

        public void Dispose()
        {
            if (projectService != null)
            {
                projectService.ProjectLoadEnd -= OnProjectLoadEnd;
                projectService = null;
            }

            if (suspendService != null)
            {
                suspendService.SuspendedChanged -= OnRedraw;
            }

            LayerControlViewModel.LayersChanged -= OnRedraw;
            Attach(null);
            images.Clear();
        }

        /// <summary>The current view as a bitmap; null when the viewer has no area to render.</summary>
        public System.Drawing.Bitmap TakeScreenshot()
        {
            // The casts truncate, so a width of 0.6 becomes 0 and the method returns null. The
            // scale bar follows the annotation setting, as it does on screen.
            var size = new System.Drawing.Size((int)ActualWidth, (int)ActualHeight);
            return size.Width <= 0 || size.Height <= 0
                ? null
                : RenderSelection(ViewportTransform.WithViewSize(RenderSize), new System.Drawing.Rectangle(System.Drawing.Point.Empty, size), !HideAnnotations);
        }

        /// <summary>Renders the stage region whose top-left corner is at stagePosMeters into targetImageSize.</summary>
        public System.Drawing.Bitmap GetSelection(PointD stagePosMeters, SizeLength regionSize, Angle rotation,
            System.Drawing.Size targetImageSize, bool hideScaleBar)
        {
            if (targetImageSize.Width <= 0 || targetImageSize.Height <= 0)
            {
                return null;
            }

            var transform = ViewportTransform.CreateFromStageArea(new Point(stagePosMeters.X, stagePosMeters.Y), regionSize.Width, regionSize.Height,
                rotation.Degrees, ViewportTransform.StageR, targetImageSize);
            return RenderSelection(transform, new System.Drawing.Rectangle(System.Drawing.Point.Empty, targetImageSize), !hideScaleBar);
        }

        public SelectionTiles EnumerateSelection(SelectionArea area, string filename, System.Drawing.Size targetSize,
            System.Drawing.Size tileSize, bool withoutScaleBar)
        {
            Log.Info("Rendering the selection for " + filename + " in tiles of " + tileSize.Width + " x " + tileSize.Height);
            var transform = CreateTransform(area, targetSize);
            // The transform is fixed here; each rectangle the tile enumeration asks for is
            // rendered from it through RenderSelection.
            return new SelectionTiles(targetSize, tileSize, rect => RenderSelection(transform, rect, !withoutScaleBar));
        }

        public ViewportTransform CreateTransform(SelectionArea area, System.Drawing.Size targetSize) =>
            ViewportTransform.CreateFromStageArea(area.Location, area.Size, area.ViewerRotation, ViewportTransform.StageR, targetSize);

        /// <summary>Dots per inch of an image of targetSize showing what the transform's view shows.</summary>
        public double ConvertViewToStageDpi(System.Drawing.Size targetSize, ViewportTransform transform) =>
            targetSize.Width / (transform.ViewSize.Width / transform.Scale) * 0.0254;

        /// <summary>Renders the part rect (pixels) of the image the transform's view makes; callable from any thread.</summary>
        public System.Drawing.Bitmap RenderSelection(ViewportTransform transform, System.Drawing.Rectangle rect, bool scaleBar)
        {
            // Draw reads the image cache and WPF objects owned by this control, so a call from a
            // worker thread runs synchronously on the UI thread through Invoke and waits for the
            // bitmap.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => RenderSelection(transform, rect, scaleBar));
            }

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // This shifts the whole view so that rect's top-left corner lands on the bitmap's
                // origin, and only rect's pixels fit in the target: rect (0, 256, W, 256) yields
                // rows 256 to 511.
                dc.PushTransform(new TranslateTransform(-rect.X, -rect.Y));
                // complete is true, so every image is decoded before drawing instead of being left
                // out.
                Draw(dc, transform, scaleBar, true);
            }

            // At 96 dpi one WPF unit is one pixel. Pbgra32 has the same byte layout as
            // Format32bppPArgb, so CopyPixels fills the locked bitmap directly, stride for stride.
            var source = new RenderTargetBitmap(rect.Width, rect.Height, 96, 96, PixelFormats.Pbgra32);
            source.Render(visual);
            var bitmap = new System.Drawing.Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, rect.Width, rect.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat);
            source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// The one drawing routine: layers, grid lines, annotations, measurements, scale bar. Off screen (complete)
        /// images are decoded at once; on screen they are decoded in the background, then drawn.
        /// </summary>
        private void Draw(DrawingContext dc, ViewportTransform transform, bool scaleBar, bool complete)
        {
            var size = transform.ViewSize;
            dc.DrawRectangle(Brushes.Black, null, new Rect(size));
            var stageToView = transform.StageToView;
            // StageR is a Matrix struct, so inverting this copy leaves the transform unchanged.
            var axes = transform.StageR;
            axes.Invert();
            foreach (var layer in VisibleLayers)
            {
                var image = string.IsNullOrEmpty(layer.ImagePath) ? null : LoadImage(layer.ImagePath, complete);
                var s = layer.Size;
                if (s.Width > 0 && s.Height > 0)
                {
                    // The layer's unit square to view in doubles; the image stays upright whatever the stage axes.
                    var m = new Matrix(s.Width, 0, 0, s.Height, -s.Width / 2, -s.Height / 2);
                    // Matrix.Rotate and Translate append, which sets the order: scale the unit
                    // square to the layer size centred on the origin, rotate about that centre,
                    // undo the stage axes, move the centre to the layer position, then map to the
                    // view. For a 2 × 1 mm layer, unit corner (1, 1) starts at (0.001, 0.0005).
                    m.Rotate(layer.Rotation.Degrees);
                    m.Append(axes);
                    m.Translate(layer.Position.X, layer.Position.Y);
                    m.Append(stageToView);
                    if (image != null)
                    {
                        dc.PushTransform(new MatrixTransform(m));
                        dc.DrawImage(image, new Rect(0, 0, 1, 1));
                        dc.Pop();
                    }

                    if (layer.Color != null)
                    {
                        var pen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(layer.Color)), 2);
                        // The outline uses the geometry's own transform instead of PushTransform,
                        // so the layer matrix moves the rectangle while the pen stays 2 pixels
                        // wide.
                        dc.DrawGeometry(null, pen, new RectangleGeometry(new Rect(0, 0, 1, 1), 0, 0, new MatrixTransform(m)));
                    }
                }
            }

            if (viewModel != null && viewModel.ShowGridLines)
            {
                var area = transform.VisibleStageArea;
                // The spacing is the largest nice length not above 100 pixels: at scale 3e5, 100 /
                // 3e5 ≈ 3.3e-4 gives 2e-4, which is a line every 60 pixels.
                var spacing = NiceLength(100 / transform.Scale);
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)), 1);
                // Starting from a multiple of the spacing keeps the lines at fixed stage positions
                // while the view pans.
                for (var x = Math.Floor(area.Left / spacing) * spacing; x <= area.Right; x += spacing)
                {
                    dc.DrawLine(pen, stageToView.Transform(new Point(x, area.Top)), stageToView.Transform(new Point(x, area.Bottom)));
                }

                for (var y = Math.Floor(area.Top / spacing) * spacing; y <= area.Bottom; y += spacing)
                {
                    dc.DrawLine(pen, stageToView.Transform(new Point(area.Left, y)), stageToView.Transform(new Point(area.Right, y)));
                }
            }

            var annotations = Main?.LayerControlViewModel.Annotations;
            if (!HideAnnotations && annotations != null)
            {
                foreach (var a in annotations)
                {
                    dc.DrawText(Text(a.Text ?? string.Empty, Math.Max(1, a.FontSize)), stageToView.Transform(new Point(a.Position.X, a.Position.Y)));
                }
            }

            // A measurement's lines run from its first point (a line's start, an angle's vertex, circled) to the others.
            var measurements = Main?.LayerControlViewModel.Measurements.Select(m => m.CurrentMeasurementLayer).ToList() ?? new List<MeasurementLayer>();
            // The measurement being dragged with the tool box is drawn along with the stored ones
            // but without a label; null entries are filtered out.
            var measuring = ToolBox?.Measuring;
            foreach (var m in measurements.Concat(new[] { measuring }).Where(m => m != null))
            {
                var points = m.Points.Select(p => stageToView.Transform(new Point(p.X, p.Y))).ToList();
                var pen = new Pen(Brushes.Yellow, 1);
                dc.DrawEllipse(null, pen, points[0], 3, 3);
                points.Skip(1).ToList().ForEach(p => dc.DrawLine(pen, points[0], p));
                if (m != measuring)
                {
                    dc.DrawText(Text(m.ToString(), 12), points[0]);
                }
            }

            if (scaleBar)
            {
                // The bar is about a fifth of the view width, rounded down to a nice length: 1000
                // pixels at scale 1e5 gives 2e-3, so the bar is 2 mm and 200 pixels long, labelled
                // 2 mm.
                var length = NiceLength(size.Width / 5 / transform.Scale);
                // For a view 800 pixels high, the bar is 8 pixels tall with a 20-pixel margin, so
                // its top is at 772; the label's font size is 24 and the label sits 2 pixels above
                // the bar.
                var height = Math.Max(4, size.Height / 100);
                var margin = Math.Max(10, size.Height / 40);
                var bar = new Rect(margin, size.Height - margin - height, length * transform.Scale, height);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), bar);
                var label = length >= 1e-3 ? Math.Round(length * 1e3, 3) + " mm" : length >= 1e-6 ? Math.Round(length * 1e6, 3) + " µm" : Math.Round(length * 1e9, 3) + " nm";
                var text = Text(label, Math.Max(12, height * 3));
                dc.DrawText(text, new Point(bar.Left, bar.Top - text.Height - 2));
            }
        }

        private static FormattedText Text(string text, double emSize) =>
            new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), emSize, Brushes.Yellow, 1.0);

        /// <summary>The largest 1, 2 or 5 times a power of ten not above the length.</summary>
        private static double NiceLength(double metres)
        {
            // power is the decade at or below the length: 3.7e-4 gives a power of 1e-4 and a step
            // of 3.7, so the result is 2e-4.
            var power = Math.Pow(10, Math.Floor(Math.Log10(metres)));
            var step = metres / power;
            return power * (step >= 5 ? 5 : step >= 2 ? 2 : 1);
        }

        /// <summary>The image of a layer (relative paths are in the project folder); null while it decodes or when it cannot be read.</summary>
        private BitmapSource LoadImage(string path, bool complete)
        {
            var folder = projectService?.CurrentProject?.FolderPath;
            // Path.Combine returns path unchanged when it is rooted, so absolute layer paths still
            // work.
            path = folder != null ? Path.Combine(folder, path) : path;
            // A cached image is returned as is. A cached null is also returned on screen (pending
            // or failed), but an off-screen render decodes it again below.
            if (images.TryGetValue(path, out var image) && (image != null || !complete))
            {
                return image;
            }

            if (complete)
            {
                // Off screen, the decode runs on the calling thread, which is the UI thread inside
                // RenderSelection, and its result is cached.
                return images[path] = Decode(path);
            }

            // The null entry stops later renders from starting a second decode of the same path
            // while this one runs.
            images[path] = null;
            SetDecoding(1);
            // The continuation runs on the UI thread's synchronization context, so the cache and
            // the counter are only touched there. Decode catches its own errors, so t.Result does
            // not throw.
            Task.Run(() => Decode(path)).ContinueWith(t =>
            {
                images[path] = t.Result;
                SetDecoding(-1);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return null;
        }

        protected void ReloadImages()
        {
            images.Clear();
            Redraw();
        }

        /// <summary>While images decode the view model's IsRendering is set (the window shows the busy cursor).</summary>
        private void SetDecoding(int change)
        {
            // Each start adds 1 and each finish subtracts 1; a finish also redraws, so the new
            // image appears.
            decoding += change;
            if (viewModel != null)
            {
                viewModel.IsRendering = decoding > 0;
            }

            if (change < 0)
            {
                Redraw();
            }
        }

        /// <summary>The image drawn of a file's frames (planes); called on a worker thread.</summary>
        protected virtual BitmapSource Plane(IList<BitmapFrame> frames) => frames[0];

        private BitmapSource Decode(string path)
        {
            try
            {
                // OnLoad reads the pixels now, so the file is not held open. Freeze lets the UI
                // thread use an image created on a worker thread. Any failure is logged and gives
                // null.
                var image = Plane(BitmapDecoder.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames);
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Log.Error("The viewer cannot read the image " + path, ex);
                return null;
            }
        }

        private static IEnumerable<IVisibleLayer> VisibleLayers =>
            MapsServices.GetService<ILayersManagerService>()?.VisibleLayers ?? Enumerable.Empty<IVisibleLayer>();

        private Rect LayersBounds()
        {
            var bounds = Rect.Empty;
            foreach (var layer in VisibleLayers)
            {
                var s = layer.Size;
                // Half the diagonal bounds the layer at any rotation: a 4 × 3 mm layer gives r =
                // 2.5 mm, which is a 5 × 5 mm square around its centre.
                var r = Math.Sqrt(s.Width * s.Width + s.Height * s.Height) / 2;
                bounds.Union(new Rect(layer.Position.X - r, layer.Position.Y - r, 2 * r, 2 * r));
            }

            return bounds;
        }

        private void ResetView()
        {
            var bounds = LayersBounds();
            // The fit stays pending when there are no layers or the control has no width yet, so a
            // later size change tries again.
            fitPending = bounds.IsEmpty || ActualWidth <= 0;
            if (!bounds.IsEmpty)
            {
                ViewportTransform = ViewportTransform.Fit(bounds, ViewportTransform.Rotation, ViewportTransform.StageR, RenderSize, 0.9);
            }

            ViewChanged();
        }

        private void CenterView()
        {
            var b = LayersBounds();
            var t = ViewportTransform;
            if (!b.IsEmpty)
            {
                ViewportTransform = new ViewportTransform(new Point(b.X + b.Width / 2, b.Y + b.Height / 2), t.Scale, t.Rotation, t.StageR, t.ViewSize);
            }

            ViewChanged();
        }

        private void Attach(ViewerControlViewModel newViewModel)
        {
            // The old view model's handlers are removed first, so switching view models never
            // leaves two subscriptions.
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel.ResetViewRequested -= OnResetViewRequested;
                viewModel.CenterViewRequested -= OnCenterViewRequested;
            }

            if ((viewModel = newViewModel) != null)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                viewModel.ResetViewRequested += OnResetViewRequested;
                viewModel.CenterViewRequested += OnCenterViewRequested;
            }

            Redraw();
        }

        private void OnResetViewRequested(object sender, EventArgs e) => Dispatcher.BeginInvoke((Action)ResetView);

        private void OnCenterViewRequested(object sender, EventArgs e) => Dispatcher.BeginInvoke((Action)CenterView);

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewerControlViewModel.CurrentFieldOfView))
            {
                // Read now: the view model may be detached (null) by the time the dispatcher runs this.
                var area = ((ViewerControlViewModel)sender).CurrentFieldOfView;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Empty and zero-width areas are ignored. This fit passes 1 where ResetView
                    // passes 0.9, and the ActualFieldOfView written by ViewChanged does not
                    // trigger this handler again.
                    if (!area.IsEmpty && area.Width > 0)
                    {
                        ViewportTransform = ViewportTransform.Fit(area, ViewportTransform.Rotation, ViewportTransform.StageR, RenderSize, 1);
                        ViewChanged();
                    }
                }));
            }
            else if (e.PropertyName == nameof(ViewerControlViewModel.ShowGridLines) || e.PropertyName == nameof(ViewerControlViewModel.HideAllAnnotations))
            {
                Redraw();
            }
        }

        private void OnProjectLoadEnd(object sender, ProjectLoadEndEventArgs e) => Dispatcher.BeginInvoke((Action)(() =>
        {
            // Relative image paths were resolved against the previous project's folder, so the
            // cache is cleared before the new layers are fitted.
            images.Clear();
            ResetView();
        }));

        private void OnRedraw(object sender, EventArgs e) => Redraw();

        private void ViewChanged()
        {
            if (viewModel != null && ActualWidth > 0)
            {
                viewModel.ActualFieldOfView = ViewportTransform.VisibleStageArea;
            }

            Redraw();
        }

        private void Redraw()
        {
            // Nothing is invalidated while suspended; SuspendedChanged calls Redraw again, which
            // repaints once the suspension ends.
            if (suspendService == null || !suspendService.IsSuspended)
            {
                Dispatcher.BeginInvoke((Action)surface.InvalidateVisual);
            }
        }

        /// <summary>The main window's tool box while its tools act on this viewer.</summary>
        private ViewerToolBoxViewModel ToolBox
        {
            get
            {
                var toolBox = Main?.ViewerToolBoxViewModel;
                // This is null unless the main window's tool box is bound to this viewer's view
                // model, so tools act only on that viewer.
                return toolBox != null && viewModel != null && toolBox.ViewerControlViewModel == viewModel ? toolBox : null;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            dragStart = e.GetPosition(this);
            // A zero-size region at the press point starts a region drag; without an active tool,
            // or with MoveAndResize, the drag pans instead. CaptureMouse keeps the moves and the
            // release coming when the pointer leaves the control.
            region = ToolBox != null && ToolBox.SelectedTool != ViewerTool.MoveAndResize ? new Rect(dragStart.Value, dragStart.Value) : null;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragStart.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                var position = e.GetPosition(this);
                if (region.HasValue)
                {
                    // A Rect made from two points is normalized, so dragging up or left still
                    // gives a positive size. Measure with false only previews the measurement, and
                    // the surface is invalidated directly to show the rectangle.
                    region = new Rect(dragStart.Value, position);
                    ToolBox?.Measure(ViewportTransform.ToStage(dragStart.Value), ViewportTransform.ToStage(position), false);
                    surface.InvalidateVisual();
                    return;
                }

                // dragStart moves with each step, so the view pans by the distance since the last
                // move; panning also cancels a pending fit.
                ViewportTransform = ViewportTransform.Pan(position - dragStart.Value);
                dragStart = position;
                fitPending = false;
                ViewChanged();
            }
        }

        /// <summary>A dragged region goes to the tool box (save to file, image for the plug-ins): corner, size, rotation, pixels.</summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
            var r = region ?? Rect.Empty;
            // Measure with true finishes the measurement. Main is not null here, because ToolBox
            // is only set when Main is.
            var measured = region.HasValue ? ToolBox?.Measure(ViewportTransform.ToStage(dragStart.Value), ViewportTransform.ToStage(e.GetPosition(this)), true) : null;
            if (measured != null)
            {
                Main.LayerControlViewModel.AddMeasurement(measured);
            }

            dragStart = null;
            region = null;
            surface.InvalidateVisual();
            // Regions under 2 pixels in either direction are ignored. Sizes become stage units by
            // dividing by the scale: 300 × 200 pixels at scale 1e5 is 3e-3 × 2e-3, and the image
            // size is the truncated pixel size.
            if (r.Width >= 2 && r.Height >= 2)
            {
                var t = ViewportTransform;
                var corner = t.ToStage(r.TopLeft);
                ToolBox?.RegionSelected(new PointD(corner.X, corner.Y), r.Width / t.Scale, r.Height / t.Scale, t.Rotation,
                    new System.Drawing.Size((int)r.Width, (int)r.Height));
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch of 120 zooms by a factor of 1.2 about the cursor, in or out: a
            // delta of -240 gives 1.2^-2 ≈ 0.69. Handled stops the event from reaching parent
            // controls.
            ViewportTransform = ViewportTransform.ZoomAt(e.GetPosition(this), Math.Pow(1.2, e.Delta / 120.0));
            fitPending = false;
            ViewChanged();
            e.Handled = true;
        }

        private class ViewerSurface : FrameworkElement
        {
            private readonly ViewerControl owner;

            public ViewerSurface(ViewerControl owner)
            {
                this.owner = owner;
            }

            protected override void OnRender(DrawingContext dc)
            {
                if (ActualWidth > 0 && ActualHeight > 0)
                {
                    // On screen, complete is false, so images still decoding are left out; the
                    // scale bar shows unless annotations are hidden.
                    owner.Draw(dc, owner.ViewportTransform.WithViewSize(RenderSize), !owner.HideAnnotations, false);
                    // The rubber band is hidden while the tool box is measuring; with no tool box
                    // it still shows.
                    if (owner.region.HasValue && owner.ToolBox?.IsMeasuring != true)
                    {
                        dc.DrawRectangle(null, new Pen(Brushes.Cyan, 1), owner.region.Value);
                    }
                }
            }
        }
    }
}
