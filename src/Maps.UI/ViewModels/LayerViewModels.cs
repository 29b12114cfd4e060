/*
 * Keeps the layer tree for the current project. LayerControlViewModel wraps each project layer in
 * a LayerItemViewModel and sorts the items into LayerGroup objects rebuilt from a saved extras
 * file. It also holds annotations, measurements and the tabs shown for the current selection.
 * Selecting an item flows from its IsSelected to the owner's SelectedItem, which finds the item's
 * group, decides whether that group is a Z stack and rebuilds the tabs. Most edits end in
 * SaveProject, which saves the project, rewrites the extras file and raises the static
 * LayersChanged event. Smaller dialog view models choose a group and keep tile set templates in an
 * XML file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Result = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;

namespace Maps.UI.ViewModels
{
    /// <summary>A named group of layers in the layer tree; a group of two or more images is a Z stack.</summary>
    public class LayerGroup : ViewModelBase
    {
        private string name;

        public LayerGroup(string name)
        {
            this.name = name;
        }

        public string Name { get => name; set => Set(ref name, value); }
        public ObservableCollection<LayerItemViewModel> Layers { get; } = new ObservableCollection<LayerItemViewModel>();
        /// <summary>
        /// Builds a new list on each read, keeping only image layers. For example, a group of two
        /// images and one tile set yields two.
        /// </summary>
        public IList<ImageLayer> ImageLayers => Layers.Select(l => l.Layer).OfType<ImageLayer>().ToList();
    }

    /// <summary>
    /// Wraps one project layer for the tree. Its owner is told about selection and saves the
    /// project when visibility changes.
    /// </summary>
    public class LayerItemViewModel : ViewModelBase
    {
        private readonly LayerControlViewModel owner;
        private bool isSelected;

        public LayerItemViewModel(LayerControlViewModel owner, ILayer layer)
        {
            this.owner = owner;
            Layer = layer;
        }

        public ILayer Layer { get; }
        public string DisplayName => Layer.DisplayName;

        public bool Visible
        {
            // Layers without visibility always read as visible, and the setter ignores them.
            get => (Layer as IVisibleLayer)?.Visible ?? true;
            set
            {
                // Only a real change raises the notification and saves the whole project, so
                // setting the current value writes nothing.
                if (Layer is IVisibleLayer visible && visible.Visible != value)
                {
                    visible.Visible = value;
                    OnPropertyChanged();
                    owner.SaveProject();
                }
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Only selecting pushes to the owner. When the owner unmarks the previous item,
                // this setter runs with false and does not call back, so there is no loop.
                if (Set(ref isSelected, value) && value)
                {
                    owner.SelectedItem = this;
                }
            }
        }
    }

    public class MainTabControlTabItemViewModel
    {
        public MainTabControlTabItemViewModel(string header, object contentViewModel)
        {
            Header = header;
            ContentViewModel = contentViewModel;
        }

        public string Header { get; }
        public object ContentViewModel { get; }
    }

    /// <summary>The current project's layer tree and commands; groups, annotations and measurements are kept in MapsLayers.xml beside the project.</summary>
    public class LayerControlViewModel : ViewModelBase
    {
        /// <summary>
        /// selectedGroup is derived from selectedItem and is only recomputed in the SelectedItem
        /// setter.
        /// </summary>
        private LayerItemViewModel selectedItem;
        private LayerGroup selectedGroup;
        private bool isZStackBrowserOpen;

        public LayerControlViewModel()
        {
            // Clearing the selection also rebuilds the tabs to the overview tab.
            DeselectItemsCommand = new UiRelayCommand(() => SelectedItem = null);
            RegisterTilesCommand = new UiRelayCommand(() =>
            {
                // The registration dialog is raised first. Then the layer's registration, if a job
                // exists for it, is followed, and the project is saved when it finishes. The
                // returned task is not awaited.
                RaiseShowRegistrationDialog(this, SelectedTileLayer);
                WatchRegistration(SelectedTileLayer);
            }, () => SelectedTileLayer != null);
            ShowTemplatesCommand = new UiRelayCommand(() => RaiseShowTemplates(this));
            CreateTemplateCommand = new UiRelayCommand(() => RaiseCreateTemplate(this, TemplateFrom(SelectedTileLayer)), () => SelectedTileLayer != null);
            StitchCommand = new UiRelayCommand(() =>
            {
                var options = new StitchingOptionsViewModel(SelectedTileLayer);
                // Only an accepted prompt queues the stitching job and starts watching that
                // layer's registration.
                if (PromptStitchingOptions(this, options) == PromptResult.Accepted)
                {
                    options.Queue();
                    WatchRegistration(options.Layer);
                }
            }, () => SelectedTileLayer != null);
            MoveToGroupCommand = new UiRelayCommand(MoveToGroup, () => SelectedItem != null);
            AddAnnotationCommand = new UiRelayCommand(AddAnnotation, () => Project != null);
            CreateMipCommand = new UiRelayCommand(() =>
            {
                var vm = new MipViewModel(SelectedStack);
                if (PromptMipOptions(this, vm) == PromptResult.Accepted)
                {
                    vm.Run(this);
                }
            }, () => SelectedStack != null);
            SelectZPlaneCommand = new UiRelayCommand(SelectZPlane, () => SelectedStack != null);
            ShowZStackBrowserCommand = new UiRelayCommand(() => IsZStackBrowserOpen = true, () => SelectedStack != null);
            // Reload runs synchronously on the UI dispatcher, because it changes collections bound
            // to the view. With no current WPF Application, nothing runs.
            MapsServices.GetService<IProjectService>().ProjectLoadEnd += (s, e) => Application.Current?.Dispatcher.Invoke(Reload);
        }

        public ICommand DeselectItemsCommand { get; }
        public ICommand RegisterTilesCommand { get; }
        public ICommand ShowTemplatesCommand { get; }
        public ICommand CreateTemplateCommand { get; }
        public ICommand StitchCommand { get; }
        public ICommand MoveToGroupCommand { get; }
        public ICommand AddAnnotationCommand { get; }
        public ICommand CreateMipCommand { get; }
        public ICommand SelectZPlaneCommand { get; }
        public ICommand ShowZStackBrowserCommand { get; }

        /// <summary>The Z-stack browser (and its layout) shows while this is set; deselecting the stack closes it.</summary>
        public bool IsZStackBrowserOpen { get => isZStackBrowserOpen; set => Set(ref isZStackBrowserOpen, value); }

        /// <summary>
        /// One instance serves the template commands. Reload refreshes it from its file.
        /// </summary>
        public TileSetTemplatesViewModel TileSetTemplatesViewModel { get; } = new TileSetTemplatesViewModel();
        public ObservableCollection<LayerGroup> Groups { get; } = new ObservableCollection<LayerGroup>();
        public ObservableCollection<AnnotationViewModel> Annotations { get; } = new ObservableCollection<AnnotationViewModel>();
        public ObservableCollection<MeasurementViewModel> Measurements { get; } = new ObservableCollection<MeasurementViewModel>();
        public ObservableCollection<MainTabControlTabItemViewModel> TabItems { get; } = new ObservableCollection<MainTabControlTabItemViewModel>();

        /// <summary>
        /// By default it returns a PointD from its parameterless constructor. AddAnnotation places
        /// new annotations wherever this delegate says.
        /// </summary>
        public Func<PointD> AnnotationPosition { get; set; } = () => new PointD();

        /// <summary>
        /// Static and read through ProjectHelperViewModel each time, so it may be null when no
        /// project is open.
        /// </summary>
        public static PerseusProject Project => ProjectHelperViewModel.Project;

        /// <summary>Raised when the layers, their visibility or the annotations have changed (the viewers redraw).</summary>
        public static event EventHandler LayersChanged;

        public LayerItemViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                // The previous item is unmarked before the new value is stored, so at most one
                // item stays marked.
                if (selectedItem != null && selectedItem != value)
                {
                    selectedItem.IsSelected = false;
                }

                // Runs only when the value changes. The group is the first one containing the new
                // item, and none for null or an ungrouped item. SelectedStack is then re-announced
                // and the tabs are rebuilt from that group.
                if (Set(ref selectedItem, value))
                {
                    selectedGroup = Groups.FirstOrDefault(g => g.Layers.Contains(value));
                    OnPropertyChanged(nameof(SelectedStack));
                    if (SelectedStack == null)
                    {
                        IsZStackBrowserOpen = false;
                    }
                    UpdateTabs();
                }
            }
        }

        /// <summary>
        /// Null unless the selected item wraps a tile layer; several commands are enabled only
        /// then.
        /// </summary>
        public TileLayer SelectedTileLayer => SelectedItem?.Layer as TileLayer;

        /// <summary>
        /// The comparison with a null group is false, so no group gives null. A group holding one
        /// image and three tile sets is not a stack.
        /// </summary>
        public LayerGroup SelectedStack => selectedGroup?.ImageLayers.Count > 1 ? selectedGroup : null;

        /// <summary>
        /// The extras file sits in the project folder, so it moves with the project.
        /// </summary>
        private static string ExtrasFile(PerseusProject project) => Path.Combine(project.FolderPath, "MapsLayers.xml");

        public void Reload()
        {
            // Clearing the selection first also unmarks the old item and resets the tabs before
            // the groups are rebuilt.
            SelectedItem = null;
            Groups.Clear();
            Annotations.Clear();
            Measurements.Clear();
            var project = Project;
            if (project != null)
            {
                var extras = ProjectHelperViewModel.LoadXml<LayerExtras>(ExtrasFile(project));

                // Each item is removed from this list once placed, so a layer lands in only the
                // first group that names it. Matching is by display name, so layers sharing a name
                // go to the same group.
                var items = project.Layers.Select(l => new LayerItemViewModel(this, l)).ToList();
                // Saved groups are filled first, then "Tile Sets" takes the remaining tile layers
                // and "Images" takes everything left. For layers A (tiles), B and C with a saved
                // group "Stack" listing B and C: Stack gets B and C, Tile Sets gets A, and Images
                // stays empty.
                foreach (var saved in extras.Groups.Concat(new[]
                         {
                             new LayerExtras.Saved { Name = "Tile Sets", Layers = items.Where(i => i.Layer is TileLayer).Select(i => i.DisplayName).ToList() },
                             new LayerExtras.Saved { Name = "Images", Layers = items.Select(i => i.DisplayName).ToList() }
                         }))
                {
                    // Groups are looked up by name, so a saved group named "Images" or two saved
                    // entries with one name merge into one group.
                    var group = Groups.FirstOrDefault(g => g.Name == saved.Name) ?? new LayerGroup(saved.Name);
                    foreach (var item in items.Where(i => saved.Layers.Contains(i.DisplayName)).ToList())
                    {
                        group.Layers.Add(item);
                        items.Remove(item);
                    }

                    // Empty groups are not shown. The next SaveProject writes only shown groups,
                    // so saved groups that match no current layer drop out of the file.
                    if (group.Layers.Count > 0 && !Groups.Contains(group))
                    {
                        Groups.Add(group);
                    }
                }

                // In the extras file, an annotation's text is stored as Name, with its X and Y
                // position and font size.
                extras.Annotations.ForEach(a => Annotations.Add(new AnnotationViewModel(this, a.Name, new PointD(a.X, a.Y), a.FontSize)));
                extras.Measurements.ForEach(m => Measurements.Add(new MeasurementViewModel(m)));
            }

            // The templates and the LayersChanged event are refreshed even without a project, so
            // viewers clear when none is open.
            TileSetTemplatesViewModel.Load();
            UpdateTabs();
            LayersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tabs follow the selected layer's type. A tile layer gets Grid and Channels; an image
        /// layer gets Image and Group, where the group may be null if the item is ungrouped.
        /// Anything else gets Overview, whose content is null without a project. The tab view
        /// models are recreated on every call.
        /// </summary>
        private void UpdateTabs()
        {
            TabItems.Clear();
            var layer = SelectedItem?.Layer;
            if (layer is TileLayer tiles)
            {
                TabItems.Add(new MainTabControlTabItemViewModel("Grid", new GridSquaresViewModel(tiles)));
                TabItems.Add(new MainTabControlTabItemViewModel("Channels", new MultiChannelCorrelationViewModel(tiles)));
            }
            else if (layer is ImageLayer image)
            {
                TabItems.Add(new MainTabControlTabItemViewModel("Image", new ImageEditControlViewModel(this, image)));
                TabItems.Add(new MainTabControlTabItemViewModel("Group", new GroupEditControlViewModel(this, selectedGroup)));
            }
            else
            {
                TabItems.Add(new MainTabControlTabItemViewModel("Overview", Project == null ? null : new OverviewViewerControlViewModel()));
            }
        }

        public void SelectAnnotation(AnnotationViewModel annotation)
        {
            // This must come before the tabs are replaced, because clearing the selection rebuilds
            // the tabs to Overview.
            SelectedItem = null;
            TabItems.Clear();
            TabItems.Add(new MainTabControlTabItemViewModel("Annotation", annotation));
            TabItems.Add(new MainTabControlTabItemViewModel("Font", new FontFormatTabViewModel(annotation)));
        }

        public void SelectMeasurement(MeasurementViewModel measurement)
        {
            SelectedItem = null;
            TabItems.Clear();
            TabItems.Add(new MainTabControlTabItemViewModel("Measurement", measurement));
        }

        public void SaveProject()
        {
            var project = Project;
            if (project == null)
            {
                return;
            }

            // The project is saved before the extras. Groups keep only display names, and
            // annotations reuse the Saved shape with an empty Layers list.
            project.Save();
            ProjectHelperViewModel.SaveXml(ExtrasFile(project), new LayerExtras
            {
                Groups = Groups.Select(g => new LayerExtras.Saved { Name = g.Name, Layers = g.Layers.Select(l => l.DisplayName).ToList() }).ToList(),
                Annotations = Annotations.Select(a => new LayerExtras.Saved { Name = a.Text, X = a.Position.X, Y = a.Position.Y, FontSize = a.FontSize }).ToList(),
                Measurements = Measurements.Select(m => m.CurrentMeasurementLayer).ToList()
            });

            LayersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rows and columns are the largest zero-based tile index plus one. Tiles in rows 0 to 2
        /// and columns 0 to 3 give 3 rows and 4 columns; a layer with no tiles gives 1 by 1.
        /// Channels are copied by name only.
        /// </summary>
        internal static TileSetTemplate TemplateFrom(TileLayer layer) => new TileSetTemplate
        {
            Name = layer.DisplayName,
            Rows = layer.Tiles.Select(t => t.Row + 1).DefaultIfEmpty(1).Max(),
            Columns = layer.Tiles.Select(t => t.Column + 1).DefaultIfEmpty(1).Max(),
            HorizontalOverlap = layer.HorizontalOverlap,
            VerticalOverlap = layer.VerticalOverlap,
            Channels = layer.ChannelDefinitions.Select(c => new ChannelDef { Name = c.Name }).ToList()
        };

        private void MoveToGroup()
        {
            var item = SelectedItem;
            // A null result means the dialog was dismissed. Picking the group the item is already
            // in does nothing.
            var group = RaiseSelectLayerGroup(this);
            if (group != null && !group.Layers.Contains(item))
            {
                // Iterates over a copy of Groups and removes the item from every group. The group
                // it leaves stays listed, even when empty, until the next Reload.
                Groups.ToList().ForEach(g => g.Layers.Remove(item));
                if (!Groups.Contains(group))
                {
                    Groups.Add(group);
                }

                group.Layers.Add(item);
                SaveProject();
                // Setting the same item again would not count as a change. Clearing first makes
                // the reselect recompute the item's new group and its tabs.
                SelectedItem = null;
                item.IsSelected = true;
            }
        }

        private void AddAnnotation()
        {
            var vm = new CreateAnnotationViewModel();
            // Text that is empty or only whitespace is dropped. A new annotation gets font size 12
            // at AnnotationPosition.
            if (PromptCreateAnnotation(this, vm) == PromptResult.Accepted && !string.IsNullOrWhiteSpace(vm.Text))
            {
                var annotation = new AnnotationViewModel(this, vm.Text, AnnotationPosition(), 12);
                Annotations.Add(annotation);
                SaveProject();
                SelectAnnotation(annotation);
            }
        }

        private void SelectZPlane()
        {
            var stack = SelectedStack;
            var vm = new ZPlaneSelectViewModel(stack);
            if (PromptZPlane(this, vm) == PromptResult.Accepted && vm.SelectedPlane != null)
            {
                // Only image layers in the stack are touched, and only the chosen plane stays
                // visible. Each changed Visible setter saves on its own before this final save.
                stack.Layers.Where(l => l.Layer is ImageLayer).ToList().ForEach(l => l.Visible = l.Layer == vm.SelectedPlane);
                SaveProject();
            }
        }

        /// <summary>Follows the layer's queued registration as a tracked job and saves the project when it has run; false when none ran.</summary>
        internal Task<bool> WatchRegistration(TileLayer layer)
        {
            var done = new TaskCompletionSource<bool>();
            // When the service is not a RegistrationService, or it has no job for the layer, the
            // result is known at once.
            if ((MapsServices.GetService<IRegistrationService>() as RegistrationService)?.FindJob(layer) == null)
            {
                // A layer with no tiles counts as not registered. It yields false and the project
                // is not saved.
                var registered = layer.Tiles.Count > 0 && layer.Tiles.All(t => t.Registered);
                if (registered)
                {
                    SaveProject();
                }

                done.SetResult(registered);
                return done.Task;
            }

            var watcher = MapsServices.GetService<IPerseusApplication>().StitchManager.CreateRegistrationWatcher(layer);
            // The watcher is disposed and the project saved whether the job succeeded or not. The
            // result is true only without cancellation or error, and TrySetResult ignores any
            // later Finished.
            watcher.Finished += (s, e) =>
            {
                watcher.Dispose();
                SaveProject();
                done.TrySetResult(!e.Cancelled && e.Error == null);
            };
            // The watcher is tracked before Run starts it.
            JobMonitor.Track(watcher);
            watcher.Run();
            return done.Task;
        }

        /// <summary>
        /// Saves the project, then shows the new measurement's tab, which clears the layer
        /// selection.
        /// </summary>
        internal void AddMeasurement(MeasurementLayer layer)
        {
            var measurement = new MeasurementViewModel(layer);
            Measurements.Add(measurement);
            SaveProject();
            SelectMeasurement(measurement);
        }

        internal void RemoveAnnotation(AnnotationViewModel annotation)
        {
            Annotations.Remove(annotation);
            SaveProject();
        }

        /// <summary>
        /// Needs an open project. The item goes into the given group, but the group is not added to
        /// Groups here.
        /// </summary>
        internal void AddImageLayer(ImageLayer layer, LayerGroup group)
        {
            Project.ImageLayers.Add(layer);
            group.Layers.Add(new LayerItemViewModel(this, layer));
            SaveProject();
        }

        /// <summary>
        /// The shape of MapsLayers.xml. Saved serves both groups (Name and Layers) and annotations
        /// (Name as text, X, Y and FontSize).
        /// </summary>
        public class LayerExtras
        {
            public List<Saved> Groups { get; set; } = new List<Saved>();
            public List<Saved> Annotations { get; set; } = new List<Saved>();
            public List<MeasurementLayer> Measurements { get; set; } = new List<MeasurementLayer>();

            public class Saved
            {
                public string Name { get; set; }
                public List<string> Layers { get; set; } = new List<string>();
                public double X { get; set; }
                public double Y { get; set; }
                public double FontSize { get; set; }
            }
        }
    }

    /// <summary>
    /// The group-choice dialog. Refresh fills it from the owner's groups, and AddGroupCommand can
    /// offer groups not yet in the tree.
    /// </summary>
    public class LayerGroupsViewModel : DialogViewModelBase
    {
        private readonly LayerControlViewModel layers;
        private LayerGroupItem selectedItem;
        private string newGroupName;

        public LayerGroupsViewModel(LayerControlViewModel layers)
        {
            this.layers = layers;
            AddGroupCommand = new UiRelayCommand(() =>
            {
                // The new group is made from the trimmed name and selected, but it is only added
                // to this dialog's list. Names are not checked for duplicates.
                Items.Add(SelectedItem = new LayerGroupItem(new LayerGroup(NewGroupName.Trim())));
                NewGroupName = null;
            }, () => !string.IsNullOrWhiteSpace(NewGroupName));
            AcceptCommand = new UiRelayCommand(() =>
            {
                // Accepted is set before Close, so code reading it after the dialog closes sees
                // true.
                Accepted = true;
                Close(Result.Ok);
            }, () => SelectedItem != null);
            CancelCommand = new UiRelayCommand(() => Close(Result.Cancel));
        }

        public ObservableCollection<LayerGroupItem> Items { get; } = new ObservableCollection<LayerGroupItem>();
        public ICommand AddGroupCommand { get; }
        public ICommand AcceptCommand { get; }
        public ICommand CancelCommand { get; }
        public bool Accepted { get; private set; }
        public LayerGroupItem SelectedItem { get => selectedItem; set => Set(ref selectedItem, value); }
        public string NewGroupName { get => newGroupName; set => Set(ref newGroupName, value); }

        /// <summary>
        /// Resets Accepted and rebuilds the list from the owner's current groups, so a reused
        /// instance starts unaccepted and drops groups added but not chosen earlier.
        /// </summary>
        public void Refresh()
        {
            Accepted = false;
            Items.Clear();
            layers.Groups.ToList().ForEach(g => Items.Add(new LayerGroupItem(g)));
            SelectedItem = null;
        }
    }

    /// <summary>
    /// Wraps a group for the chooser list; its Name follows the group's current name.
    /// </summary>
    public class LayerGroupItem
    {
        public LayerGroupItem(LayerGroup group)
        {
            LayerGroup = group;
        }

        public LayerGroup LayerGroup { get; }
        public string Name => LayerGroup.Name;
    }

    /// <summary>
    /// Edits the tile set template list, which is saved as a whole to one XML file on each change.
    /// </summary>
    public class TileSetTemplatesViewModel : DialogViewModelBase
    {
        private TileSetTemplate currentTemplate;

        public TileSetTemplatesViewModel()
        {
            SaveCommand = new UiRelayCommand(Save);
            DeleteCommand = new UiRelayCommand(() =>
            {
                // The list is saved after removal. Then InitializeCurrentTemplate picks the first
                // remaining template, or null if none is left.
                Templates.Remove(CurrentTemplate);
                Save();
                InitializeCurrentTemplate();
            }, () => CurrentTemplate != null);
            CloseCommand = new UiRelayCommand(() =>
            {
                Save();
                Close(Result.Ok);
            });
        }

        public ObservableCollection<TileSetTemplate> Templates { get; } = new ObservableCollection<TileSetTemplate>();
        public TileSetTemplate CurrentTemplate { get => currentTemplate; set => Set(ref currentTemplate, value); }
        public ICommand SaveCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// The file lives in the current version's app data folder, so each program version keeps
        /// its own templates.
        /// </summary>
        private static string FilePath => Path.Combine(MapsServices.GetService<IConfigurationProvider>().CurrentVersionAppDataFullPath, "TileSetTemplates.xml");

        public void InitializeCurrentTemplate()
        {
            // An empty list is reloaded from the file first, so a freshly made instance shows the
            // saved templates.
            if (Templates.Count == 0)
            {
                Load();
            }

            // The current template is kept while it is still in the list. Otherwise the first
            // template is used, or null when the list is empty.
            CurrentTemplate = Templates.Contains(CurrentTemplate) ? CurrentTemplate : Templates.FirstOrDefault();
        }

        public void Load()
        {
            Templates.Clear();
            // Replaces the list with the file's contents.
            ProjectHelperViewModel.LoadXml<List<TileSetTemplate>>(FilePath).ForEach(Templates.Add);
        }

        /// <summary>
        /// Writes the whole list, so saving an incomplete in-memory list overwrites templates kept
        /// in the file.
        /// </summary>
        public void Save() => ProjectHelperViewModel.SaveXml(FilePath, Templates.ToList());

        public void Add(TileSetTemplate template)
        {
            Templates.Add(CurrentTemplate = template);
            Save();
        }

    }

    /// <summary>
    /// Names and adds a template built elsewhere, such as one built by TemplateFrom from the
    /// selected tile layer.
    /// </summary>
    public class CreateTileSetTemplateViewModel : DialogViewModelBase
    {
        private TileSetTemplate template;
        private string name;

        public CreateTileSetTemplateViewModel(TileSetTemplatesViewModel templates)
        {
            SaveCommand = new UiRelayCommand(() =>
            {
                template.Name = Name.Trim();
                // Loads the saved templates if the list is empty, so Add does not overwrite the
                // file with only the new template.
                templates.InitializeCurrentTemplate();
                templates.Add(template);
                Close(Result.Ok);
            }, () => template != null && !string.IsNullOrWhiteSpace(Name) && templates.Templates.All(t => t.Name != Name.Trim()));
            CancelCommand = new UiRelayCommand(() => Close(Result.Cancel));
        }

        public TileSetTemplate Template
        {
            get => template;
            set
            {
                template = value;
                // The proposed name is the template's name plus " template". For example, "3x3
                // Tiles" becomes "3x3 Tiles template".
                Name = value?.Name + " template";
            }
        }

        public string Name { get => name; set => Set(ref name, value); }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
    }
}
