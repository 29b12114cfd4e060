/*
 * Code-behind for the application's WPF views. Most controls only load their XAML; the rest
 * connect view model or service events to their named elements. Handlers for the job monitor,
 * workflow and microscope events queue their UI updates on the control's Dispatcher, so updates
 * run on the UI thread. The dialog views raise ViewDone when their view model reports it is
 * finished. ImageImportControl turns image files into layers of a new group, and ZStackBrowserView
 * keeps a slider, the layer visibilities and a label in step for the selected stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.Dialogs;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.Views
{
    // Views whose XAML binds their view model (the DataContext the dialog service or the window sets).
    public partial class LiveImagingView : UserControl { public LiveImagingView() { InitializeComponent(); } }
    public partial class StitchingOptionsView : UserControl { public StitchingOptionsView() { InitializeComponent(); } }
    public partial class MipOptionsView : UserControl { public MipOptionsView() { InitializeComponent(); } }
    public partial class ZPlaneSelectView : UserControl { public ZPlaneSelectView() { InitializeComponent(); } }
    public partial class CreateAnnotationView : UserControl { public CreateAnnotationView() { InitializeComponent(); } }
    public partial class SaveImageSelectionView : UserControl { public SaveImageSelectionView() { InitializeComponent(); } }
    public partial class AlignmentQuestionView : UserControl { public AlignmentQuestionView() { InitializeComponent(); } }
    public partial class SelectImageSeriesControl : UserControl { public SelectImageSeriesControl() { InitializeComponent(); } }
    public partial class PresentationModeView : UserControl { public PresentationModeView() { InitializeComponent(); } }
    public partial class LayerGroupsView : UserControl { public LayerGroupsView() { InitializeComponent(); } }
    public partial class OpenProjectView : UserControl { public OpenProjectView() { InitializeComponent(); } }
    public partial class ImportProjectView : UserControl { public ImportProjectView() { InitializeComponent(); } }
    public partial class ProjectPropertiesView : UserControl { public ProjectPropertiesView() { InitializeComponent(); } }
    public partial class DuplicateProjectView : UserControl { public DuplicateProjectView() { InitializeComponent(); } }
    public partial class TileAlignmentView : UserControl { public TileAlignmentView() { InitializeComponent(); } }
    public partial class TileSetTemplatesEditControl : UserControl { public TileSetTemplatesEditControl() { InitializeComponent(); } }
    public partial class CreateTileSetTemplateControl : UserControl { public CreateTileSetTemplateControl() { InitializeComponent(); } }
    public partial class SettingsView : UserControl
    {
        public SettingsView() { InitializeComponent(); }

        // A tab's view outlives the dialog; releasing it lets the next settings dialog host it.
        private void TabContent_Unloaded(object sender, RoutedEventArgs e) => ((ContentPresenter)sender).Content = null;
    }

    public partial class ApplicationSettingsView : UserControl { public ApplicationSettingsView() { InitializeComponent(); } }
    public partial class StitchingSettingsView : UserControl { public StitchingSettingsView() { InitializeComponent(); } }
    public partial class InternalSettingsView : UserControl { public InternalSettingsView() { InitializeComponent(); } }
    public partial class HolderSelectView : UserControl { public HolderSelectView() { InitializeComponent(); } }
    public partial class RegistrationDialogView : UserControl { public RegistrationDialogView() { InitializeComponent(); } }

    /// <summary>The jobs of the JobMonitor, each with a progress bar (its tool tip names it).</summary>
    public partial class StatusBarJobControl : UserControl
    {
        /// <summary>
        /// Subscribes to the static JobMonitor.JobsChanged event and queues Update on the
        /// Dispatcher, so the event can be raised on any thread. The direct Update call shows the
        /// jobs that already exist when the control is built.
        /// </summary>
        public StatusBarJobControl()
        {
            InitializeComponent();
            JobMonitor.JobsChanged += (s, e) => Dispatcher.BeginInvoke((Action)Update);
            Update();
        }

        private void Update()
        {
            var jobs = JobMonitor.Jobs;
            // The content, not the control: the window binds the control's Visibility to the layout.
            ((UIElement)Content).Visibility = jobs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // With no jobs this reads "0 jobs", but the content is collapsed above. Any other
            // count except one gets the plural.
            JobsText.Text = jobs.Count == 1 ? "1 job" : jobs.Count + " jobs";
            // Builds a new list of wrappers on every change. Each new JobProgress subscribes to
            // its job's ProgressChanged event.
            JobsPanel.ItemsSource = jobs.Select(job => new JobProgress(job)).ToList();
        }
    }

    /// <summary>A job's name and progress, for its bar in the StatusBarJobControl.</summary>
    public class JobProgress : Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialogContent
    {
        /// <summary>
        /// The name is the job's runtime type name. A starting value is read only from a
        /// BackgroundProcess; any other job shows 0 until its first ProgressChanged event.
        /// </summary>
        public JobProgress(Rendario.Applications.Common.IBackgroundProcess job)
        {
            Name = job.GetType().Name;
            Progress = (job as Rendario.Applications.Common.BackgroundProcess)?.ProgressPercentage ?? 0;
            job.ProgressChanged += (s, e) => Progress = e.ProgressPercentage;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Imports an image series (SelectImageSeriesViewModel) into the current project as a new layer
    /// group, each image sized by its own resolution and placed at the centre of the main viewer.
    /// </summary>
    public partial class ImageImportControl : UserControl
    {
        public ImageImportControl() { InitializeComponent(); }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The layer view model is found through the hosting window's DataContext. It is null
            // when the control has no window or the window's DataContext is not a
            // MainWindowViewModel.
            var layers = (Window.GetWindow(this)?.DataContext as MainWindowViewModel)?.LayerControlViewModel;
            var dialogs = MapsServices.GetService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>();
            if (layers == null || LayerControlViewModel.Project == null)
            {
                dialogs.ShowMessage("Import Images", "Open a project first.", MessageDialog.ButtonPreset.OkOnly, MessageDialog.DialogIcon.Information);
                return;
            }

            var series = new SelectImageSeriesViewModel();
            // Anything other than Ok, or an empty selection, returns before a group exists, so
            // nothing is added to the project.
            if (dialogs.ShowCustomContentDialog("Import Images", series, MessageDialog.ButtonPreset.OkCancel, HorizontalAlignment.Right)
                != MessageDialog.Result.Ok || series.Files.Length == 0)
            {
                return;
            }

            // The group is named after the first file's folder. For example,
            // "D:\data\slide7\img1.png" gives "slide7".
            var group = new LayerGroup(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(series.Files[0])));
            // The group is added before the loop so that each AddImageLayer call can place its
            // layer into it. If no file imports, the group is removed again below.
            layers.Groups.Add(group);
            var failed = new List<string>();
            foreach (var file in series.Files)
            {
                try
                {
                    // Only the first frame is read, and only for its pixel size and DPI. The layer
                    // itself keeps just the file path.
                    var frame = BitmapDecoder.Create(new Uri(file), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                    // An inch is 0.0254 m, so metres per pixel is 0.0254 / DPI. At 300 DPI that is
                    // about 8.47e-5 m, making a 3000-pixel-wide image 0.254 m wide. A DPI of zero
                    // or less falls back to 96.
                    var metersPerPixel = 0.0254 / (frame.DpiX > 0 ? frame.DpiX : 96);
                    var size = new SizeLength(frame.PixelWidth * metersPerPixel, frame.PixelHeight * metersPerPixel, LinearUnit.Meters);
                    layers.AddImageLayer(new ImageLayer
                        { DisplayName = System.IO.Path.GetFileNameWithoutExtension(file), ImagePath = file, Position = layers.AnnotationPosition(), Size = size }, group);
                }
                catch (Exception ex)
                {
                    // A file that fails is logged and its name is kept. The loop goes on, so one
                    // bad file does not stop the rest.
                    Maps.Plugins.Services.Log.Error("The image " + file + " could not be imported.", ex);
                    failed.Add(System.IO.Path.GetFileName(file));
                }
            }

            if (group.Layers.Count == 0)
            {
                layers.Groups.Remove(group);
            }

            if (failed.Count > 0)
            {
                // One message lists every failed file name, separated by commas.
                dialogs.ShowMessage("Import Images", "These images could not be imported: " + string.Join(", ", failed),
                    MessageDialog.ButtonPreset.OkOnly, MessageDialog.DialogIcon.Warning);
            }
        }
    }

    /// <summary>Runs on its own thread (App); shows the SplashScreenViewModel's title, version and message.</summary>
    public partial class SplashScreen : Window { public SplashScreen() { InitializeComponent(); } }

    public partial class MultiChannelDialogView : UserControl
    {
        public MultiChannelDialogView() { InitializeComponent(); }

        private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model's SelectedChannels is rebuilt in full from the list's current
            // selection on every change. The foreach casts each selected item to ChannelDef.
            if (DataContext is MultiChannelDialogViewModel vm)
            {
                vm.SelectedChannels.Clear();
                foreach (ChannelDef channel in ChannelList.SelectedItems)
                {
                    vm.SelectedChannels.Add(channel);
                }
            }
        }
    }

    /// <summary>The BugReportViewModel's description and report command; ViewDone when the report is made or cancelled.</summary>
    public partial class BugReportView : UserControl
    {
        public BugReportView()
        {
            InitializeComponent();
            // The Done subscription moves from the old view model to the new one. A replaced view
            // model then no longer raises this view's ViewDone.
            DataContextChanged += (s, e) =>
            {
                if (e.OldValue is BugReportViewModel old) old.Done -= OnDone;
                if (e.NewValue is BugReportViewModel vm) vm.Done += OnDone;
            };
        }

        public event EventHandler ViewDone;

        private void OnDone(object sender, EventArgs e) => ViewDone?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The MessageBoxViewModel's text, icon and buttons; ViewDone when a button closes it.</summary>
    public partial class MessageBoxView : UserControl
    {
        public MessageBoxView()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // The old view model is always unsubscribed. A new DataContext that is not a
                // MessageBoxViewModel returns here and leaves the buttons, icon and check box as
                // they were.
                if (e.OldValue is MessageBoxViewModel old) old.CloseRequested -= OnCloseRequested;
                if (!(e.NewValue is MessageBoxViewModel vm)) return;
                vm.CloseRequested += OnCloseRequested;
                ButtonsControl.ItemsSource = vm.ButtonList;
                NotAgainBox.Visibility = vm.ShowNotAgain ? Visibility.Visible : Visibility.Collapsed;
                // Each known icon kind maps to a symbol; any other value leaves the text empty.
                IconText.Text = vm.Image == MessageDialog.DialogIcon.Information ? "ℹ"
                    : vm.Image == MessageDialog.DialogIcon.Warning ? "⚠"
                    : vm.Image == MessageDialog.DialogIcon.Error ? "⛔"
                    : vm.Image == MessageDialog.DialogIcon.Question ? "?" : string.Empty;
                // A custom image source wins over the symbol, whose text is cleared. The source
                // may be a relative or an absolute URI.
                if (!string.IsNullOrEmpty(vm.CustomImageSource))
                {
                    CustomIcon.Source = new BitmapImage(new Uri(vm.CustomImageSource, UriKind.RelativeOrAbsolute));
                    IconText.Text = string.Empty;
                }
            };
        }

        public event EventHandler ViewDone;

        private void OnCloseRequested(object sender, EventArgs e) => ViewDone?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Browses the planes of the selected Z stack (LayerControlViewModel.SelectedStack): only the chosen plane shows.</summary>
    public partial class ZStackBrowserView : UserControl
    {
        /// <summary>
        /// The view model whose PropertyChanged this view is subscribed to; it is swapped whenever
        /// the DataContext changes.
        /// </summary>
        private LayerControlViewModel layers;
        /// <summary>
        /// The stack that ShowPlane acts on. Update keeps it null while it sets up the slider.
        /// </summary>
        private LayerGroup stack;

        public ZStackBrowserView()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (layers != null) layers.PropertyChanged -= Layers_PropertyChanged;
                layers = DataContext as LayerControlViewModel;
                if (layers != null) layers.PropertyChanged += Layers_PropertyChanged;
                Update();
            };
        }

        private void Layers_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a SelectedItem change that also changes the selected stack rebuilds the
            // browser. Picking another item in the same stack leaves the slider alone.
            if (e.PropertyName == nameof(LayerControlViewModel.SelectedItem) && layers.SelectedStack != stack)
            {
                Update();
            }
        }

        private void Update()
        {
            // With stack null, the ValueChanged events raised by the slider setup below return
            // early in ShowPlane.
            stack = null;
            var selected = layers?.SelectedStack;
            BrowserPanel.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
            if (selected != null)
            {
                // Set up while no stack is shown: a value the new maximum coerces hides no plane, and the
                // plane is shown and named below even when the value does not change.
                var planes = selected.ImageLayers;
                PlaneSlider.Maximum = planes.Count - 1;
                // Starts at the first visible plane. When no plane is visible, FirstOrDefault
                // gives null, IndexOf gives -1, and Math.Max turns that into 0.
                PlaneSlider.Value = Math.Max(0, planes.IndexOf(planes.FirstOrDefault(p => p.Visible)));
                stack = selected;
                // Called directly because ValueChanged does not fire when the value stays the
                // same.
                ShowPlane((int)PlaneSlider.Value);
            }
        }

        /// <summary>
        /// The slider's double value is truncated to a plane index.
        /// </summary>
        private void PlaneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ShowPlane((int)e.NewValue);

        /// <summary>Shows only the plane at index (a layer whose visibility does not change is not saved again) and names it.</summary>
        private void ShowPlane(int index)
        {
            var planes = stack?.ImageLayers;
            // Returns while Update runs, when there is no stack, and for an index past the last
            // plane.
            if (planes == null || index >= planes.Count)
            {
                return;
            }

            // Goes over the stack's items, which carry Visible, and matches each item's layer
            // against the chosen plane. Items that are not image layers keep their visibility.
            foreach (var item in stack.Layers)
            {
                if (item.Layer is ImageLayer image)
                {
                    item.Visible = image == planes[index];
                }
            }

            // The label counts from one. For example, index 2 of 5 planes reads "Plane 3 / 5: "
            // followed by the plane's name.
            PlaneText.Text = "Plane " + (index + 1) + " / " + planes.Count + ": " + planes[index].DisplayName;
        }
    }

    /// <summary>
    /// The layer tree of the LayerControlViewModel (DataContext): groups with their layers, then the
    /// annotations and measurements; selecting a node selects it in the view model.
    /// </summary>
    public partial class LayerControl : UserControl
    {
        public LayerControl()
        {
            InitializeComponent();
            // The three sources are rebound on each DataContext change. A DataContext that is not
            // a LayerControlViewModel clears them all.
            DataContextChanged += (s, e) =>
            {
                var vm = DataContext as LayerControlViewModel;
                GroupsContainer.Collection = vm?.Groups;
                AnnotationsItem.ItemsSource = vm?.Annotations;
                MeasurementsItem.ItemsSource = vm?.Measurements;
            };
        }

        /// <summary>
        /// Only annotation and measurement nodes are passed to the view model here. Selecting a
        /// group or layer node does nothing in this handler.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is LayerControlViewModel vm && e.NewValue is AnnotationViewModel annotation)
            {
                vm.SelectAnnotation(annotation);
            }
            else if (e.NewValue is MeasurementViewModel measurement)
            {
                (DataContext as LayerControlViewModel)?.SelectMeasurement(measurement);
            }
        }
    }

    /// <summary>Shows the running workflow of the workflow service, its steps and the current one.</summary>
    public partial class WorkflowStepperView : UserControl
    {
        private IWorkflowService workflows;

        public WorkflowStepperView()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // Loaded fires each time the control enters the tree, and the null check keeps the
                // handlers from being added twice. If the service cannot be resolved yet, the
                // lookup is tried again on the next Loaded.
                if (workflows == null && (workflows = MapsServices.GetService<IWorkflowService>()) != null)
                {
                    workflows.WorkflowStarted += (o, a) => Dispatcher.BeginInvoke((Action)Update);
                    workflows.WorkflowEnded += (o, a) => Dispatcher.BeginInvoke((Action)Update);
                    Update();
                }
            };
        }

        private void Update()
        {
            // The panel binds to the current workflow. When there is none, the panel is collapsed.
            StepperPanel.DataContext = workflows.CurrentWorkflow;
            StepperPanel.Visibility = workflows.CurrentWorkflow == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Does nothing if the service was never resolved.
        /// </summary>
        private void EndWorkflow_Click(object sender, RoutedEventArgs e) => workflows?.EndWorkflow();
    }

    /// <summary>The microscope's connection light; the wheel turns while the stage moves.</summary>
    public partial class SpinningWheelView : UserControl
    {
        private IMicroscopeService microscope;

        public SpinningWheelView()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // Same one-time lookup as the workflow stepper: the handlers are added only once,
                // on the first Loaded where the service resolves.
                if (microscope == null && (microscope = MapsServices.GetService<IMicroscopeService>()) != null)
                {
                    microscope.IsConnectedChanged += (o, a) => Dispatcher.BeginInvoke((Action)Update);
                    microscope.IsStageMovingChanged += (o, a) => Dispatcher.BeginInvoke((Action)Update);
                    Update();
                }
            };
        }

        private void Update()
        {
            Light.Fill = microscope.IsConnected ? Brushes.LimeGreen : Brushes.Gray;
            ToolTip = microscope.IsConnected ? "Microscope connected" : "Microscope not connected";
            var moving = microscope.IsStageMoving;
            // Hidden, not Collapsed, keeps the wheel's layout space, so the view does not change
            // size when the stage starts or stops.
            Wheel.Visibility = moving ? Visibility.Visible : Visibility.Hidden;
            // While moving, each Update starts a new endless one-second turn from 0°. Passing null
            // removes the animation, so the angle returns to its base value.
            WheelRotation.BeginAnimation(RotateTransform.AngleProperty, moving
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }
    }
}
