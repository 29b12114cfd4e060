/*
 * Moves project layers and tiles for the alignment screens. LayerTransform holds the shared
 * geometry: Solve fits a similarity to point pairs, and Apply or Move carry a matrix onto layers
 * or single tiles. Point alignment collects pairs in micrometres, converts them to metres, solves
 * and applies on Accept, and can undo that when returning from fine alignment. Step alignment
 * moves by fixed micrometre steps and keeps enough state to undo on Cancel. The holder and Z-stack
 * view models are simpler pickers for the same viewer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public static class LayerTransform
    {
        /// <summary>Applies m (a similarity: scale and turn about the stage origin, then shift) to every layer.
        /// m turns anticlockwise on the stage; a positive Rotation is drawn clockwise, so it takes the turn negated.</summary>
        public static void Apply(IEnumerable<ILayer> layers, Matrix m)
        {
            // For a similarity the determinant is the squared scale, so its root is the scale;
            // e.g. scale 2 with a 90° turn gives M11 0, M12 2, determinant 4, scale 2 and degrees
            // 90.
            var scale = Math.Sqrt(Math.Abs(m.Determinant));
            var degrees = Math.Atan2(m.M12, m.M11) * 180 / Math.PI;
            foreach (var layer in layers)
            {
                if (layer is IVisibleLayer visible)
                {
                    var p = m.Transform(new Point(visible.Position.X, visible.Position.Y));
                    var size = visible.Size;
                    visible.Position = new PointD(p.X, p.Y);
                    visible.Size = new SizeLength(size.Width * scale, size.Height * scale, LinearUnit.Meters);
                    visible.Rotation = Angle.FromDegrees(visible.Rotation.Degrees - degrees);
                }

                if (layer is TileLayer tiles)
                {
                    // Tiles are moved before the layer's origin and tile size change, so
                    // TileBounds is called on the layer as it was.
                    tiles.Tiles.ForEach(tile => Move(tiles, tile, m));
                    var o = m.Transform(new Point(tiles.Origin.X, tiles.Origin.Y));
                    tiles.Origin = new PointD(o.X, o.Y);
                    tiles.TileWidth *= scale;
                    tiles.TileHeight *= scale;
                }
            }
        }

        public static void Move(TileLayer layer, Tile tile, Matrix m)
        {
            // The tile is mapped by the centre of its bounds, that centre becomes its Position,
            // and the tile is then marked registered.
            var r = LayerGeometry.TileBounds(layer, tile);
            var p = m.Transform(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            tile.Position = new PointD(p.X, p.Y);
            tile.Registered = true;
        }

        /// <summary>The similarity taking the from points onto the to points in the least-squares sense; one pair gives a shift.</summary>
        public static Matrix Solve(IList<Point> from, IList<Point> to)
        {
            // Works about the centroids: a sums dot products, b cross products and d squared
            // lengths of the from offsets; scale is sqrt(a²+b²)/d and the turn atan2(b,a).
            // Example: from (0,0),(1,0) to (0,0),(0,2) gives a 0, b 1, d 0.5, scale 2, turn 90°
            // and no shift, so (1,0) lands on (0,2). Empty lists make Average throw, and to needs
            // at least as many points as from.
            var cf = new Point(from.Average(p => p.X), from.Average(p => p.Y));
            var ct = new Point(to.Average(p => p.X), to.Average(p => p.Y));
            double a = 0, b = 0, d = 0;
            for (var i = 0; i < from.Count; i++)
            {
                Vector f = from[i] - cf, t = to[i] - ct;
                a += f.X * t.X + f.Y * t.Y;
                b += f.X * t.Y - f.Y * t.X;
                d += f.LengthSquared;
            }

            var m = Matrix.Identity;
            // With one pair, or all from points equal, d is 0 and only a shift is solved.
            if (d > 0 && (a != 0 || b != 0))
            {
                var scale = Math.Sqrt(a * a + b * b) / d;
                m.Scale(scale, scale);
                m.Rotate(Math.Atan2(b, a) * 180 / Math.PI);
            }

            // Scale and turn come first; the shift then moves the mapped from centroid onto the to
            // centroid.
            var shift = ct - m.Transform(cf);
            m.Translate(shift.X, shift.Y);
            return m;
        }
    }

    public class AlignmentPointViewModel : ViewModelBase
    {
        private double fromX, fromY, toX, toY;

        /// <summary>
        /// One-based row number, set by Begin.
        /// </summary>
        public int Number { get; set; }

        /// <summary>Where a feature is now and where it belongs, stage micrometres.</summary>
        public double FromX { get => fromX; set => Set(ref fromX, value); }
        public double FromY { get => fromY; set => Set(ref fromY, value); }
        public double ToX { get => toX; set => Set(ref toX, value); }
        public double ToY { get => toY; set => Set(ref toY, value); }
    }

    /// <summary>Aligns layers by pairs of reference points, entered or picked in the viewer (Ctrl+click: first where, then where to).</summary>
    public abstract class PointAlignmentViewModel : ViewModelBase
    {
        private readonly LayersViewModel layers;
        private AlignmentPointViewModel selectedPoint;
        private bool pickTo;
        /// <summary>
        /// The matrix applied by the last Accept, kept so ReturnFromFine can undo it.
        /// </summary>
        private Matrix applied = Matrix.Identity;

        protected PointAlignmentViewModel(LayersViewModel layers)
        {
            this.layers = layers;
            AcceptCommand = Command(() =>
            {
                // Rows hold micrometres while Solve and the layers work in metres, hence 1e-6.
                applied = LayerTransform.Solve(Points.Select(p => new Point(p.FromX * 1e-6, p.FromY * 1e-6)).ToList(),
                    Points.Select(p => new Point(p.ToX * 1e-6, p.ToY * 1e-6)).ToList());
                LayerTransform.Apply(Layers, applied);
                layers.Changed();
                Finished?.Invoke(this, EventArgs.Empty);
            });
            CancelCommand = Command(() => Cancelled?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler Cancelled;
        public event EventHandler Finished;

        public IList<ILayer> Layers { get; private set; }
        public string Title => "Align " + string.Join(", ", Layers?.Select(l => l.DisplayName) ?? new string[0]);
        public ObservableCollection<AlignmentPointViewModel> Points { get; } = new ObservableCollection<AlignmentPointViewModel>();
        /// <summary>
        /// Any selection, from the list or from PickPoint, disarms the to-pick, so the next
        /// Ctrl+click sets From.
        /// </summary>
        public AlignmentPointViewModel SelectedPoint { get => selectedPoint; set { Set(ref selectedPoint, value); pickTo = false; } }
        public ICommand AcceptCommand { get; }
        public ICommand CancelCommand { get; }

        public void PickPoint(Point stage)
        {
            var point = SelectedPoint;
            // Clicks alternate: the first sets From and arms pickTo, the second sets To and
            // selects the next row. On the last row the selection stays, and because setting it
            // disarms pickTo the next click sets From again. Example with two rows: clicks fill
            // From1, To1, From2, To2, then From2 again.
            if (point != null && pickTo)
            {
                point.ToX = stage.X * 1e6;
                point.ToY = stage.Y * 1e6;
                SelectedPoint = Points.ElementAtOrDefault(Points.IndexOf(point) + 1) ?? point;
            }
            else if (point != null)
            {
                point.FromX = stage.X * 1e6;
                point.FromY = stage.Y * 1e6;
                pickTo = true;
            }
        }

        /// <summary>Going back from fine alignment undoes the last Accept, so the next Accept moves the layers once.</summary>
        public void ReturnFromFine(IList<ILayer> returned)
        {
            Layers = returned;
            // Inverts in place, applies to the returned layers and resets to identity, so a second
            // call without an Accept in between changes nothing.
            applied.Invert();
            LayerTransform.Apply(Layers, applied);
            applied = Matrix.Identity;
            layers.Changed();
        }

        protected void Begin(IList<ILayer> aligned, IList<PointMapping> points, int numPoints)
        {
            Layers = aligned;
            Points.Clear();
            // Begin always creates at least one row, so Points[0] exists. Each mapping's image
            // point fills From and its stage point To, metres to micrometres; rows past the
            // mappings stay at zero.
            for (var i = 0; i < Math.Max(1, numPoints); i++)
            {
                var m = points?.ElementAtOrDefault(i);
                Points.Add(new AlignmentPointViewModel { Number = i + 1, FromX = (m?.ImagePoint.X ?? 0) * 1e6, FromY = (m?.ImagePoint.Y ?? 0) * 1e6,
                    ToX = (m?.StagePoint.X ?? 0) * 1e6, ToY = (m?.StagePoint.Y ?? 0) * 1e6 });
            }

            SelectedPoint = Points[0];
            OnPropertyChanged(nameof(Title));
        }
    }

    public class LayerAlignmentControlViewModel : PointAlignmentViewModel
    {
        public LayerAlignmentControlViewModel(LayersViewModel layers) : base(layers) { }

        public void StartLayerAlignment(IVisibleLayer layer, IList<PointMapping> points, int numAlignmentPoints) => Begin(new List<ILayer> { layer }, points, numAlignmentPoints);
    }

    public class GlobalAlignmentViewModel : PointAlignmentViewModel
    {
        public GlobalAlignmentViewModel(LayersViewModel layers) : base(layers) { }

        /// <summary>
        /// Exposes Layers under another name.
        /// </summary>
        public IList<ILayer> Data => Layers;

        public void BeginGlobalAlignment(IList<ILayer> layers, int numPoints, IList<PointMapping> points, bool setProjectAlignStatus) => Begin(layers, points, numPoints);
    }

    /// <summary>Moves things by steps (micrometres; turns in degrees); Cancel undoes every step since Begin.</summary>
    public abstract class StepAlignmentViewModel : ViewModelBase
    {
        protected StepAlignmentViewModel(LayersViewModel layers)
        {
            Layers = layers;
            // Left and Right change x by StepSize, Up adds it to y and Down subtracts it; these
            // four commands are enabled only while CanStep holds.
            LeftCommand = Command(() => Step(-StepSize, 0, 0), CanStep);
            RightCommand = Command(() => Step(StepSize, 0, 0), CanStep);
            UpCommand = Command(() => Step(0, StepSize, 0), CanStep);
            DownCommand = Command(() => Step(0, -StepSize, 0), CanStep);
            // Accept keeps the steps; only Cancel reverts them, through the subclass's Undo,
            // before the views refresh.
            AcceptCommand = Command(() => Finished?.Invoke(this, EventArgs.Empty));
            CancelCommand = Command(() =>
            {
                Undo();
                layers.Changed();
                Cancelled?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler Cancelled;
        public event EventHandler Finished;

        protected LayersViewModel Layers { get; }
        /// <summary>
        /// Micrometres per step; subclasses convert to metres.
        /// </summary>
        public double StepSize { get; set; } = 1;
        public ICommand LeftCommand { get; }
        public ICommand RightCommand { get; }
        public ICommand UpCommand { get; }
        public ICommand DownCommand { get; }
        public ICommand AcceptCommand { get; }
        public ICommand CancelCommand { get; }

        protected virtual bool CanStep() => true;

        protected abstract void Step(double dx, double dy, double degrees);

        protected abstract void Undo();
    }

    public class FineAlignmentViewModel : StepAlignmentViewModel
    {
        private IList<ILayer> aligned = new List<ILayer>();
        /// <summary>
        /// Product of every step since BeginFineAlignment, so Undo can reverse them in one go.
        /// </summary>
        private Matrix done = Matrix.Identity;

        public FineAlignmentViewModel(LayersViewModel layers) : base(layers)
        {
            // Turn commands have no CanStep gate; Turn left uses the positive angle.
            TurnLeftCommand = Command(() => Step(0, 0, AngleStep));
            TurnRightCommand = Command(() => Step(0, 0, -AngleStep));
        }

        public double AngleStep { get; set; } = 0.1;
        public ICommand TurnLeftCommand { get; }
        public ICommand TurnRightCommand { get; }

        public void BeginFineAlignment(IList<ILayer> layers, bool hasPrev)
        {
            aligned = layers ?? new List<ILayer>();
            done = Matrix.Identity;
        }

        protected override void Step(double dx, double dy, double degrees)
        {
            var bounds = Rect.Empty;
            // Union of all aligned layers' bounds; turning about its centre turns the group as
            // one. With no layers the bounds stay empty and only the shift is applied.
            aligned.ToList().ForEach(l => bounds.Union(LayerGeometry.Bounds(l)));
            var m = Matrix.Identity;
            if (!bounds.IsEmpty)
            {
                m.RotateAt(degrees, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            }

            m.Translate(dx * 1e-6, dy * 1e-6);
            LayerTransform.Apply(aligned, m);
            // Append keeps the steps in order: the total is the earlier steps followed by this
            // one.
            done.Append(m);
            Layers.Changed();
        }

        protected override void Undo()
        {
            // Inverting the accumulated matrix and applying it returns the layers to where
            // BeginFineAlignment found them.
            done.Invert();
            LayerTransform.Apply(aligned, done);
        }
    }

    public class TileAlignmentViewModel : StepAlignmentViewModel
    {
        /// <summary>
        /// Snapshot of each tile's position and Registered flag, taken over every tile of the
        /// layer, not just the shown selection.
        /// </summary>
        private Dictionary<Tile, Tuple<PointD, bool>> original = new Dictionary<Tile, Tuple<PointD, bool>>();
        private TileLayer tileLayer;

        public TileAlignmentViewModel(LayersViewModel layers) : base(layers)
        {
            // The chosen plane is for this alignment only; the Z-stack layout shows its mini viewer at the first plane.
            Finished += (s, e) => ViewerViewModel.Plane = 0;
            Cancelled += (s, e) => ViewerViewModel.Plane = 0;
        }

        public ViewerControlViewModel ViewerViewModel { get; } = new ViewerControlViewModel();
        public ObservableCollection<Tile> Tiles { get; } = new ObservableCollection<Tile>();
        public Tile SelectedTile { get; set; }

        public void BeginAlignment(TileLayer layer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            tileLayer = layer;
            // Lists the selection's tiles when it has any, else all tiles of the layer.
            Tiles.Clear();
            (selection?.Tiles.Count > 0 ? selection.Tiles : layer.Tiles).ForEach(Tiles.Add);
            original = layer.Tiles.ToDictionary(t => t, t => Tuple.Create(t.Position, t.Registered));
            SelectedTile = Tiles.FirstOrDefault();
            // SelectedTile is a plain property, so the change is announced here for the view.
            OnPropertyChanged(nameof(SelectedTile));
            // -1 stands for all planes, else the chosen plane.
            ViewerViewModel.Plane = useAllPlanes ? -1 : planeIndex;
            ViewerViewModel.CurrentFieldOfView = LayerGeometry.Bounds(layer);
        }

        protected override bool CanStep() => SelectedTile != null;

        protected override void Step(double dx, double dy, double degrees)
        {
            // Tile steps are pure shifts of the selected tile, micrometres to metres.
            LayerTransform.Move(tileLayer, SelectedTile, new Matrix(1, 0, 0, 1, dx * 1e-6, dy * 1e-6));
            Layers.Changed();
            ViewerViewModel.Refresh();
        }

        protected override void Undo()
        {
            // Restores every recorded tile, which also clears the registered mark Move set.
            foreach (var entry in original)
            {
                entry.Key.Position = entry.Value.Item1;
                entry.Key.Registered = entry.Value.Item2;
            }
        }
    }

    /// <summary>Locates the holder: the user Ctrl+clicks its fiducials in the viewer; the holder's centre is their mean.</summary>
    public class HolderAlignmentViewModel : ViewModelBase
    {
        public HolderAlignmentViewModel(ProjectPropertiesViewModel properties)
        {
            ShowFiducialListCommand = Command(() => Raise(nameof(RequestFiducialList), this, EventArgs.Empty));
            ClearCommand = Command(Fiducials.Clear);
            DoneCommand = Command(() =>
            {
                // With no fiducial the user gets a retry prompt, and the command returns without
                // setting the centre or raising Finished.
                if (Fiducials.Count == 0)
                {
                    Raise(nameof(FiducialPrompt), this, new FiducialPromptEventArgs { RetryPrompt = true, FiducialViewModel = this,
                        InfoText = "No fiducial has been located. Find one on the stage and Ctrl+click it in the viewer." });
                    return;
                }

                // The mean of the picked points in micrometres; e.g. (0,0) and (10,20) give
                // (5,10).
                properties.HolderCenter = new Point(Fiducials.Average(f => f.X), Fiducials.Average(f => f.Y));
                Finished?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler Finished;

        public ObservableCollection<Point> Fiducials { get; } = new ObservableCollection<Point>();
        public ICommand ShowFiducialListCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand DoneCommand { get; }

        public void BeginAlignMode()
        {
            Fiducials.Clear();
            Raise(nameof(FiducialPrompt), this, new FiducialPromptEventArgs { FiducialViewModel = this });
        }

        /// <summary>
        /// Stage metres to micrometres, the unit the holder centre is computed in.
        /// </summary>
        public void PickPoint(Point stage) => Fiducials.Add(new Point(stage.X * 1e6, stage.Y * 1e6));
    }

    /// <summary>Steps through the planes of the selected layer's image (the pages of a multi-page file).</summary>
    public class ZStackBrowserViewModel : ViewModelBase
    {
        private IList<BitmapFrame> planes = new BitmapFrame[0];
        private int planeIndex;

        public ZStackBrowserViewModel(LayersViewModel layers)
        {
            ShowCommand = Command(() =>
            {
                try
                {
                    // On failure the error is shown and the previous planes, name and index
                    // remain.
                    planes = ImagePlanes.Load(ImagePlanes.PathOf(layers.SelectedItem.Layer));
                }
                catch (Exception ex)
                {
                    ShowError("Z Stack", ex);
                    return;
                }

                Name = layers.SelectedItem.Name;
                planeIndex = 0;
                // An empty property name refreshes every binding, covering Name, PlaneIndex,
                // MaxPlaneIndex and Plane.
                OnPropertyChanged(string.Empty);
                Raise(nameof(RequestShowZStackBrowser), this, EventArgs.Empty);
            }, () => ImagePlanes.PathOf(layers.SelectedItem?.Layer) != null);
            CloseCommand = Command(() => Finished?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler Finished;

        public ICommand ShowCommand { get; }
        public ICommand CloseCommand { get; }
        public string Name { get; private set; }
        /// <summary>
        /// 0 when there are no planes.
        /// </summary>
        public int MaxPlaneIndex => Math.Max(0, planes.Count - 1);
        /// <summary>
        /// Clamps to 0..MaxPlaneIndex, e.g. 7 with five planes becomes 4; Plane is announced only
        /// when Set reports a change.
        /// </summary>
        public int PlaneIndex { get => planeIndex; set { if (Set(ref planeIndex, Math.Max(0, Math.Min(MaxPlaneIndex, value)))) OnPropertyChanged(nameof(Plane)); } }
        /// <summary>
        /// Null when there are no planes.
        /// </summary>
        public BitmapSource Plane => planes.ElementAtOrDefault(PlaneIndex);
    }
}
