/*
 * Wraps project layers for the layers panel and the layer-group picker. LayersViewModel mirrors
 * the current project's layers as LayerItemViewModel items. It rebuilds them when a project
 * finishes loading and appends one as each layer is added. Each item writes edits straight through
 * to its layer, and Track turns visibility, color and group edits into a project save plus a
 * viewer refresh. Commands either edit the selected item or raise events for prompts and alignment
 * flows. LayerGroupsViewModel keeps no group store of its own: each Refresh derives the group list
 * from the Group strings of LayersViewModel's items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public static class LayerGeometry
    {
        /// <summary>
        /// Positions are centres, so the visible layer's rectangle is built around them: position
        /// (10, 20) and size 4 by 6 give (8, 17, 4, 6). A tile layer then unions in each tile's
        /// rectangle. A layer that is neither visible nor tiled yields Rect.Empty.
        /// </summary>
        public static Rect Bounds(ILayer layer)
        {
            var bounds = Rect.Empty;
            if (layer is IVisibleLayer visible)
            {
                var size = visible.Size;
                bounds = new Rect(visible.Position.X - size.Width / 2, visible.Position.Y - size.Height / 2, size.Width, size.Height);
            }

            // Non-tile layers iterate an empty list, so the cast inside the loop only runs for
            // tile layers.
            foreach (var tile in (layer as TileLayer)?.Tiles ?? new List<Tile>())
            {
                bounds.Union(TileBounds((TileLayer)layer, tile));
            }

            return bounds;
        }

        /// <summary>
        /// Every tile has the layer's tile size around its centre: centre (5, 5) with 2 by 2 tiles
        /// gives (4, 4, 2, 2).
        /// </summary>
        public static Rect TileBounds(TileLayer layer, Tile tile)
        {
            var center = layer.TileCenter(tile);
            return new Rect(center.X - layer.TileWidth / 2, center.Y - layer.TileHeight / 2, layer.TileWidth, layer.TileHeight);
        }
    }

    /// <summary>
    /// Each setter writes to the wrapped layer at once and raises the change. LayersViewModel
    /// listens to these notifications to save the project.
    /// </summary>
    public class LayerItemViewModel : ViewModelBase
    {
        public LayerItemViewModel(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
        public string Name { get => Layer.DisplayName; set { Layer.DisplayName = value; OnPropertyChanged(); } }
        public bool IsVisibleLayer => Layer is IVisibleLayer;
        /// <summary>
        /// Layers without visibility always read as visible, and setting them only raises the
        /// notification.
        /// </summary>
        public bool Visible { get => (Layer as IVisibleLayer)?.Visible ?? true; set { if (Layer is IVisibleLayer v) v.Visible = value; OnPropertyChanged(); } }
        public string Group { get => Layer.Group; set { Layer.Group = value; OnPropertyChanged(); } }

        public System.Windows.Media.Color Color
        {
            // The layer keeps its color as a string. No color reads as white, and the setter
            // stores the Color's string form, which this getter parses back.
            get => Layer.Color == null ? System.Windows.Media.Colors.White : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Layer.Color);
            // Brush is derived from Color, so it is notified too.
            set { Layer.Color = value.ToString(); OnPropertyChanged(); OnPropertyChanged(nameof(Brush)); }
        }

        public System.Windows.Media.Brush Brush => new System.Windows.Media.SolidColorBrush(Color);
    }

    public class LayerGroup
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// ToString returns the group name so a list can show the item without a template.
    /// </summary>
    public class LayerGroupItem
    {
        public LayerGroup LayerGroup { get; set; }
        public override string ToString() => LayerGroup.Name;
    }

    /// <summary>
    /// Layer list for the current project. Items and the project's layer collections are kept in
    /// step by Reload and Add.
    /// </summary>
    public class LayersViewModel : ViewModelBase
    {
        private LayerItemViewModel selectedItem;
        private object selectedEditControl;

        public LayersViewModel(IProjectManager projectManager, ViewerControlViewModel viewer)
        {
            ProjectManager = projectManager;
            Viewer = viewer;
            // Every finished project load rebuilds the list, passed through Synchronize instead of
            // being called directly.
            projectManager.ProjectLoadEnd += (s, e) => Synchronize(false, new Action(Reload));
            Func<bool> visibleSelected = () => SelectedItem?.IsVisibleLayer == true;
            AddImagesCommand = Command(AddImages, () => Project != null);
            RenameCommand = Command(Rename, () => SelectedItem != null);
            MoveToGroupCommand = Command(MoveToGroup, () => SelectedItem != null);
            ColorCommand = Command(() =>
            {
                // Raise returns the args after the handlers have run. The color is applied only
                // when the prompt reports Ok, and the Color setter then triggers the save through
                // Track.
                var args = Raise(nameof(ColorPrompted), this, new ColorPromptEventArgs { Color = SelectedItem.Color });
                if (args.Result == PromptResult.Ok)
                {
                    SelectedItem.Color = args.Color;
                }
            }, () => SelectedItem != null);
            AlignCommand = Command(Align, visibleSelected);
            // Only layers that are visible and currently shown are sent, fixed at two reference
            // points and flagged to set the project's alignment status. The command is enabled as
            // soon as any layer is of a visible kind, even a hidden one.
            GlobalAlignCommand = Command(() => Raise(nameof(RequestGlobalAlignment), this, new GlobalAlignmentEventArgs { Layers = Items.Where(i => i.IsVisibleLayer && i.Visible).Select(i => i.Layer).ToList(),
                NumAlignmentPoints = 2, SetProjectAlignStatus = true }), () => Items.Any(i => i.IsVisibleLayer));
            FineAlignCommand = Command(() => Raise(nameof(RequestFineAlignment), this, new GlobalAlignmentEventArgs { Layers = new List<ILayer> { SelectedItem.Layer } }), () => SelectedItem != null);
            HolderAlignmentCommand = Command(() => Raise(nameof(ShowHolderAlignment), this, EventArgs.Empty), () => Project != null);
        }

        public IProjectManager ProjectManager { get; }
        public ViewerControlViewModel Viewer { get; }
        public PerseusProject Project => ProjectManager.CurrentProject;
        public ObservableCollection<LayerItemViewModel> Items { get; } = new ObservableCollection<LayerItemViewModel>();
        public ICommand AddImagesCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand MoveToGroupCommand { get; }
        public ICommand ColorCommand { get; }
        public ICommand AlignCommand { get; }
        public ICommand GlobalAlignCommand { get; }
        public ICommand FineAlignCommand { get; }
        public ICommand HolderAlignmentCommand { get; }

        public LayerItemViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                if (Set(ref selectedItem, value))
                {
                    // Only visible layers get an edit panel; tile-only and empty selections clear
                    // it. SelectedTileLayer is derived from the selection, so its change is raised
                    // here.
                    SelectedEditControl = value?.Layer is IVisibleLayer ? new ImageEditControlViewModel(value, this) : null;
                    OnPropertyChanged(nameof(SelectedTileLayer));
                }
            }
        }

        public TileLayer SelectedTileLayer => SelectedItem?.Layer as TileLayer;
        public object SelectedEditControl { get => selectedEditControl; private set => Set(ref selectedEditControl, value); }

        /// <summary>
        /// With no project the list stays empty. Afterwards the first item is selected, or null
        /// when there is none, and the viewer is redrawn.
        /// </summary>
        public void Reload()
        {
            Items.Clear();
            foreach (var layer in Project?.Layers ?? Enumerable.Empty<ILayer>())
            {
                Items.Add(Track(new LayerItemViewModel(layer)));
            }

            SelectedItem = Items.FirstOrDefault();
            Viewer.Refresh();
        }

        /// <summary>
        /// Called after any layer edit: saves the project when one is open, then redraws the
        /// viewer.
        /// </summary>
        public void Changed()
        {
            Project?.Save();
            Viewer.Refresh();
        }

        /// <summary>
        /// Requires an open project. Tile layers and image layers go to separate project
        /// collections. The new item is then selected and the project saved.
        /// </summary>
        public void Add(ILayer layer)
        {
            if (layer is TileLayer tiles)
            {
                Project.TileLayers.Add(tiles);
            }
            else
            {
                Project.ImageLayers.Add((ImageLayer)layer);
            }

            Items.Add(Track(new LayerItemViewModel(layer)));
            SelectedItem = Items.Last();
            Changed();
        }

        private void AddImages()
        {
            var view = Viewer.ActualFieldOfView;
            // New images are a tenth of the viewed width, centred in the view. With no field of
            // view they are 1 mm wide at the origin.
            var width = view.Width > 0 ? view.Width / 10 : 1e-3;
            foreach (var file in PromptOpenFiles("Add Images", "Images|*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp", true) ?? new string[0])
            {
                // The frame is opened only to read its pixel dimensions for the aspect ratio.
                var frame = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                // Height keeps the image's aspect: a 0.05 m wide image of 2000 by 1000 pixels is
                // 0.025 m high. A zero pixel width counts as 1.
                Add(new ImageLayer
                {
                    DisplayName = Path.GetFileNameWithoutExtension(file), ImagePath = file,
                    Position = view.Width > 0 ? new PointD(view.X + view.Width / 2, view.Y + view.Height / 2) : new PointD(0, 0),
                    Size = new SizeLength(width, width * frame.PixelHeight / Math.Max(1, frame.PixelWidth), LinearUnit.Meters)
                });
            }
        }

        /// <summary>
        /// Visibility, color and group edits save and refresh on their own. Name changes are not in
        /// this filter, so Rename calls Changed itself.
        /// </summary>
        private LayerItemViewModel Track(LayerItemViewModel item)
        {
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(item.Visible) || e.PropertyName == nameof(item.Color) || e.PropertyName == nameof(item.Group))
                {
                    Changed();
                }
            };
            return item;
        }

        private void Rename()
        {
            var name = PromptUserInput("Rename Layer", "New name:", SelectedItem.Name);
            // A blank or null answer leaves the name unchanged; otherwise it is trimmed.
            if (!string.IsNullOrWhiteSpace(name))
            {
                SelectedItem.Name = name.Trim();
                Changed();
            }
        }

        private void MoveToGroup()
        {
            // A null group leaves the layer where it is. Setting Group saves through Track.
            var group = Raise(nameof(RequestSelectLayerGroup), this, new SelectLayerGroupEventArgs { Title = "Move '" + SelectedItem.Name + "' to Layer Group" }).SelectedLayerGroup;
            if (group != null)
            {
                SelectedItem.Group = group.Name;
            }
        }

        private void Align()
        {
            var question = new AlignmentQuestionViewModel { Question = "How many reference points align '" + SelectedItem.Name + "'? One point moves it; two or three also turn and scale it." };
            var answer = Raise(nameof(AlignmentQuestionPrompted), this, new ShowAlignmentQuestionEventArgs { ViewModel = question }).QuestionResult;
            if (answer != AlignmentQuestionResult.Cancel)
            {
                // The answer's numeric value is passed as the reference point count.
                Raise(nameof(RequestAlignLayer), this, new AlignLayerEventArgs { VisibleLayer = (IVisibleLayer)SelectedItem.Layer, NumAlignmentPoints = (int)answer });
            }
        }
    }

    /// <summary>
    /// Picker for a layer's group. Call Refresh before showing it; when Done fires, Accepted tells
    /// how it was closed.
    /// </summary>
    public class LayerGroupsViewModel : ViewModelBase
    {
        private readonly LayersViewModel layers;
        private LayerGroupItem selectedItem;

        public LayerGroupsViewModel(LayersViewModel layers)
        {
            this.layers = layers;
            NewGroupCommand = Command(() =>
            {
                // Suggests the next number, for example "Group 3" with two groups listed. A new
                // group exists only in Items until a layer is moved into it, so the next Refresh
                // drops an unused one.
                var name = PromptUserInput("New Layer Group", "Group name:", "Group " + (Items.Count + 1));
                if (!string.IsNullOrWhiteSpace(name))
                {
                    Items.Add(SelectedItem = new LayerGroupItem { LayerGroup = new LayerGroup { Name = name.Trim() } });
                }
            });
            AcceptCommand = Command(() => Finish(true), () => SelectedItem != null);
            CancelCommand = Command(() => Finish(false));
        }

        public event EventHandler Done;

        public ObservableCollection<LayerGroupItem> Items { get; } = new ObservableCollection<LayerGroupItem>();
        public LayerGroupItem SelectedItem { get => selectedItem; set => Set(ref selectedItem, value); }
        public bool Accepted { get; private set; }
        public ICommand NewGroupCommand { get; }
        public ICommand AcceptCommand { get; }
        public ICommand CancelCommand { get; }

        public void Refresh()
        {
            Accepted = false;
            Items.Clear();
            // Groups are the distinct non-empty Group values of the layer items, sorted; layers
            // without a group add nothing.
            foreach (var name in layers.Items.Select(i => i.Group).Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g))
            {
                Items.Add(new LayerGroupItem { LayerGroup = new LayerGroup { Name = name } });
            }

            SelectedItem = Items.FirstOrDefault();
        }

        private void Finish(bool accepted)
        {
            // Accepted is set before Done fires so handlers can read the outcome.
            Accepted = accepted;
            Done?.Invoke(this, EventArgs.Empty);
        }
    }
}
