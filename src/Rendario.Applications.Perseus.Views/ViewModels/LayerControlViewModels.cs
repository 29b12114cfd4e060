/*
 * View models behind the layer panel's edit controls. They include a position and rotation editor
 * for a layer, rows for stitching jobs, and the tile set panel. The tile set panel's commands ask
 * the view for choices by raising events and read the answers back. With those answers they queue
 * registration through the registration service, create tile layers and add them through
 * LayersViewModel, or produce projected images. Every change ends in layers.Add or layers.Changed
 * so the rest of the panel refreshes. ImagePlanes loads multi-frame image files and builds
 * maximum-intensity projections over a range of planes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>The template selector's layer kinds that Perseus has no editor for.</summary>
    public class AnnotationViewModel : ViewModelBase { }

    public class GroupEditControlViewModel : ViewModelBase { }

    public class HolderLayerViewModel : ViewModelBase { }

    public class HolderFiducialLayerViewModel : ViewModelBase { }

    /// <summary>
    /// Shows the layer position scaled by 1e6 and rotation in degrees; for example, a stored X of
    /// 0.0025 appears as 2500.
    /// </summary>
    public class ImageEditControlViewModel : ViewModelBase
    {
        private readonly LayersViewModel layers;

        public ImageEditControlViewModel(LayerItemViewModel item, LayersViewModel layers)
        {
            Item = item;
            this.layers = layers;
        }

        public LayerItemViewModel Item { get; }
        /// <summary>
        /// The cast throws InvalidCastException if the item's layer is not an IVisibleLayer.
        /// </summary>
        private IVisibleLayer Layer => (IVisibleLayer)Item.Layer;
        /// <summary>
        /// Setting X to 1500 stores 0.0015 and keeps Y; the whole PointD is replaced because
        /// Position is assigned as one value.
        /// </summary>
        public double X { get => Layer.Position.X * 1e6; set => Change(() => Layer.Position = new PointD(value * 1e-6, Layer.Position.Y)); }
        public double Y { get => Layer.Position.Y * 1e6; set => Change(() => Layer.Position = new PointD(Layer.Position.X, value * 1e-6)); }
        public double Rotation { get => Layer.Rotation.Degrees; set => Change(() => Layer.Rotation = Angle.FromDegrees(value)); }

        /// <summary>
        /// Applies the edit, then raises PropertyChanged with an empty name so bindings re-read X,
        /// Y and Rotation. Finally it calls layers.Changed so the rest of the panel sees the edit.
        /// </summary>
        private void Change(Action change)
        {
            change();
            OnPropertyChanged(string.Empty);
            layers.Changed();
        }
    }

    /// <summary>
    /// One row per queued stitching run; it starts as "Queued", and the watcher callbacks in Queue
    /// move it on.
    /// </summary>
    public class JobViewModel : ViewModelBase
    {
        private int progress;
        private string state = "Queued";

        public string Name { get; set; }
        public int Progress { get => progress; set => Set(ref progress, value); }
        public string State { get => state; set => Set(ref state, value); }
    }

    public class TileSetControlViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly LayersViewModel layers;

        public TileSetControlViewModel(IPerseusApplication application, LayersViewModel layers)
        {
            this.application = application;
            this.layers = layers;
            // Shared predicate: these commands are enabled only while a tile layer is selected.
            Func<bool> selected = () => TileLayer != null;
            NewTileSetCommand = Command(NewTileSet, () => layers.Project != null);
            AssignImagesCommand = Command(AssignImages, selected);
            StitchCommand = Command(Stitch, selected);
            ManualStitchCommand = Command(ManualStitch, selected);
            // Enabled only when PathOf finds an existing image file for the selected layer.
            MipCommand = Command(Mip, () => ImagePlanes.PathOf(TileLayer) != null);
            NewTemplateCommand = Command(NewTemplate);
        }

        public TileLayer TileLayer => layers.SelectedTileLayer;
        public ObservableCollection<JobViewModel> Jobs { get; } = new ObservableCollection<JobViewModel>();
        public ICommand NewTileSetCommand { get; }
        public ICommand AssignImagesCommand { get; }
        public ICommand StitchCommand { get; }
        public ICommand ManualStitchCommand { get; }
        public ICommand MipCommand { get; }
        public ICommand NewTemplateCommand { get; }

        /// <summary>
        /// Null when no configuration service is registered; callers use ?. and fall back.
        /// </summary>
        private IStitchingSettings Settings => application.ServiceContainer.GetService<IConfigurationService>()?.GetSettings<IStitchingSettings>();

        public void EnqueueForStitching(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            // Channel is always -1 here; the plane becomes -1 when useAllPlanes is set, and the
            // tile list is null when no selection is passed.
            Queue(tileLayer, Settings?.StitchingPreset, -1, useAllPlanes ? -1 : planeIndex, selection?.Tiles);
        }

        private void Queue(TileLayer tileLayer, StitchingProfile profile, int channelIndex, int planeIndex = 0, IList<Tile> tiles = null)
        {
            // If queueing throws InvalidOperationException, the error is shown and the method
            // returns before any job row or watcher exists.
            try
            {
                application.ServiceContainer.GetService<IRegistrationService>().QueueRegistrationTiles(tileLayer, profile, channelIndex, planeIndex, tiles);
            }
            catch (InvalidOperationException ex)
            {
                ShowError("Stitching", ex);
                return;
            }

            var job = new JobViewModel { Name = "Stitching " + tileLayer.DisplayName };
            var watcher = application.StitchManager.CreateRegistrationWatcher(tileLayer);
            watcher.ProgressChanged += (s, e) =>
            {
                job.State = "Running";
                job.Progress = e.ProgressPercentage;
            };
            // Error takes precedence over Cancelled when the state is chosen; the watcher is
            // disposed here and the layer refresh goes through OnUIThread.
            watcher.Finished += (s, e) =>
            {
                job.State = e.Error != null ? "Failed" : e.Cancelled ? "Cancelled" : "Done";
                watcher.Dispose();
                OnUIThread(layers.Changed);
            };
            // The row is added before Run, so it is present when the first progress report updates
            // it.
            Jobs.Add(job);
            watcher.Run();
        }

        /// <summary>A template shaped like the selected tile set, or 3 x 3 tiles overlapping 10 % in one channel.</summary>
        private void NewTemplate()
        {
            // The layer is only used when it has tiles, because Max over an empty sequence throws.
            // For example, a highest Row of 4 and a highest Column of 2 give a template of 5 rows
            // and 3 columns.
            var layer = TileLayer?.Tiles.Count > 0 ? TileLayer : null;
            Raise(nameof(CreateTemplate), this, new Rendario.Common.EventArgs<TileSetTemplate>(new TileSetTemplate
            {
                Name = layer?.DisplayName ?? "Tile set", Rows = layer?.Tiles.Max(t => t.Row) + 1 ?? 3, Columns = layer?.Tiles.Max(t => t.Column) + 1 ?? 3,
                HorizontalOverlap = layer?.HorizontalOverlap ?? 0.1, VerticalOverlap = layer?.VerticalOverlap ?? 0.1,
                Channels = layer?.ChannelDefinitions.ToList() ?? new List<ChannelDef> { new ChannelDef { Name = "Channel 1" } }
            }));
        }

        private void NewTileSet()
        {
            // The default name counts existing tile layers, so with two of them it is "Tile set
            // 3"; a layer is only created when both Ok and a template come back.
            var answer = Raise(nameof(NewTileLayerPrompt), this, new NewTileLayerPromptEventArgs("Tile set " + (layers.Project.TileLayers.Count + 1), null));
            if (answer.Ok && answer.TileSetTemplate != null)
            {
                var layer = answer.TileSetTemplate.CreateTileLayer(answer.TileLayerName);
                var view = layers.Viewer.ActualFieldOfView;
                // Tiles are sized to a tenth of the visible field width, so a width of 0.002 gives
                // 0.0002 square tiles. When the field has no width, the code falls back to 1e-4
                // and an origin of 0,0.
                layer.TileWidth = layer.TileHeight = view.Width > 0 ? view.Width / 10 : 1e-4;
                layer.Origin = view.Width > 0 ? new PointD(view.X + view.Width / 2, view.Y + view.Height / 2) : new PointD(0, 0);
                layers.Add(layer);
            }
        }

        /// <summary>The chosen images fill the tiles row by row, in file-name order.</summary>
        private void AssignImages()
        {
            var files = PromptOpenFiles("Tile Images", "Images|*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp", true);
            var tiles = TileLayer.Tiles.OrderBy(t => t.Row).ThenBy(t => t.Column).ToList();
            // A null result is treated as no files, so no tile changes.
            var sorted = (files ?? new string[0]).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // Pairs only up to the shorter list: with 12 tiles and 9 files, the first nine tiles
            // get images and the rest keep their paths.
            for (var i = 0; i < Math.Min(tiles.Count, sorted.Count); i++)
            {
                tiles[i].ImagePath = sorted[i];
            }

            layers.Changed();
        }

        private void Stitch()
        {
            // The profile list falls back to an empty list, and the preset to null, when no
            // settings are available.
            var options = new StitchingOptionsViewModel { Profiles = Settings?.StitchingProfiles ?? new List<StitchingProfile>(), Profile = Settings?.StitchingPreset,
                Channels = TileLayer.ChannelDefinitions.Select(c => c.Name).ToList() };
            if (PromptOptions(nameof(StitchingOptionsPrompted), new ShowStitchingOptionsEventArgs { ViewModel = options }))
            {
                // Queued with the chosen profile and channel, plane 0 and no tile list.
                Queue(TileLayer, options.Profile, options.ChannelIndex);
            }
        }

        private void ManualStitch()
        {
            // The plane count comes from the layer's first existing image, or is 1 when there is
            // none.
            var options = new ZPlaneSelectViewModel { PlaneCount = ImagePlanes.Count(ImagePlanes.PathOf(TileLayer)) };
            if (PromptOptions(nameof(ZPlaneSelectDialogPrompted), new ZPlaneSelectEventArgs { ViewModel = options }))
            {
                // The alignment request always covers every tile of the selected layer.
                Raise(nameof(RequestAlignTiles), this, new AlignTilesEventArgs { TileLayer = TileLayer, Selection = new TileLayerSelection { Tiles = TileLayer.Tiles.ToList() },
                    PlaneIndex = options.PlaneIndex, UseAllPlanes = options.UseAllPlanes });
            }
        }

        /// <summary>Maximum-intensity projection of the chosen planes of every tile, into a new tile set (images in the project's MIP folder).</summary>
        private void Mip()
        {
            var source = TileLayer;
            var count = ImagePlanes.Count(ImagePlanes.PathOf(source));
            // The plane range offered runs up to the last plane. Options use 1-based plane
            // numbers, which are turned into 0-based indices where MaximumProjection is called.
            var options = new MipOptionsViewModel { PlaneCount = count, LastPlane = count, Name = source.DisplayName + " MIP" };
            if (!PromptOptions(nameof(MipOptionsPrompted), new MipOptionsEventArgs { ViewModel = options }))
            {
                return;
            }

            // Invalid file name characters are split out and the pieces joined with underscores;
            // for example, "A:B MIP" becomes "A_B MIP" on Windows.
            var folder = Path.Combine(layers.Project.FolderPath, "MIP", string.Join("_", options.Name.Split(Path.GetInvalidFileNameChars())));
            var working = new WorkingAndProgressViewModel("MIP", "Projecting " + source.DisplayName, true);
            // The function builds the new layer while the working notice is shown; the returned
            // layer is handed to layers.Add.
            RunWithNotice(working, () =>
            {
                Directory.CreateDirectory(folder);
                var result = new TileLayer { DisplayName = options.Name, ChannelDefinitions = source.ChannelDefinitions, HorizontalOverlap = source.HorizontalOverlap,
                    VerticalOverlap = source.VerticalOverlap, TileWidth = source.TileWidth, TileHeight = source.TileHeight, Origin = source.Origin };
                // Tiles without an image are skipped, so the result can have fewer tiles than the
                // source, and progress counts only these.
                var tiles = source.Tiles.Where(t => t.ImagePath != null).ToList();
                foreach (var tile in tiles)
                {
                    var target = Path.Combine(folder, "Tile_" + tile.Row + "_" + tile.Column + ".png");
                    ImagePlanes.MaximumProjection(tile.ImagePath, options.FirstPlane - 1, options.LastPlane - 1, target);
                    result.Tiles.Add(new Tile { Row = tile.Row, Column = tile.Column, Position = tile.Position, Registered = tile.Registered, ImagePath = target });
                    // Integer percentage; after 3 of 8 tiles it is 37.
                    working.Progress = result.Tiles.Count * 100 / tiles.Count;
                }

                return result;
            }, layers.Add);
        }
    }

    public static class ImagePlanes
    {
        public static string PathOf(ILayer layer)
        {
            // Uses the layer's own image path, or else the first tile path that is not null; the
            // result is null if that file does not exist.
            var path = (layer as IVisibleLayer)?.ImagePath ?? (layer as TileLayer)?.Tiles.Select(t => t.ImagePath).FirstOrDefault(p => p != null);
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>
        /// OnLoad decodes the whole file during creation, so the file is not kept open afterwards.
        /// </summary>
        public static IList<BitmapFrame> Load(string path) => BitmapDecoder.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;

        /// <summary>
        /// A null path counts as one plane; otherwise the result is the number of frames in the
        /// file.
        /// </summary>
        public static int Count(string path) => path == null ? 1 : Load(path).Count;

        public static void MaximumProjection(string path, int first, int last, string target)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Maximum(Load(path), first, last)));
            using (var stream = File.Create(target))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>Per pixel and colour channel the brightest value over the planes first..last.</summary>
        public static BitmapSource Maximum(IList<BitmapFrame> frames, int first, int last)
        {
            byte[] max = null;
            int width = 0, height = 0;
            // The range is clamped to the frames present: a first of -1 starts at 0, and a last
            // past the end stops at the final frame.
            for (var i = Math.Max(0, first); i <= Math.Min(frames.Count - 1, last); i++)
            {
                // Every plane is converted to Bgra32, so byte p means the same channel of the same
                // pixel in each plane.
                var plane = new FormatConvertedBitmap(frames[i], PixelFormats.Bgra32, null, 0);
                width = plane.PixelWidth;
                height = plane.PixelHeight;
                var pixels = new byte[width * height * 4];
                plane.CopyPixels(pixels, width * 4, 0);
                // The first plane is taken as is; each later plane keeps the larger byte at each
                // position, so 40 and 200 give 200. When sizes differ, only the overlapping bytes
                // are combined and the latest plane's size is used.
                for (var p = 0; max != null && p < Math.Min(max.Length, pixels.Length); p++)
                {
                    pixels[p] = Math.Max(pixels[p], max[p]);
                }

                max = pixels;
            }

            // Stride is four bytes per pixel, at 96 dpi.
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, max, width * 4);
        }
    }
}
