/*
 * Builds the main window's view-model layer. MainWindowViewModel creates the Perseus application
 * from the shared MapsServices registry, registers the view-side services, and builds the
 * sub-view-models; both toolboxes are handed the same ViewerControlViewModel. JobMonitor keeps a
 * static, locked list of running background processes. MainMenuViewModel reads that list to enable
 * project changes and quitting, and to ask the user before quitting. WindowVisibilityViewModel
 * keeps layout panel flags in a dictionary keyed by property name. The viewer toolbox turns
 * pointer input into measurements or region requests, and live imaging turns microscope frames
 * into frozen greyscale bitmaps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Licensing;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Types;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.Views.Services;
using Maps.Plugins.ViewModels;
using Maps.UI.ViewModels.Dialogs;

namespace Maps.UI.ViewModels
{
    /// <summary>Creates the application root, registers the services the window and layouts look up, holds the sub-view-models.</summary>
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Called only by UpdateCommand, after the update installer has been started, to close the
        /// application.
        /// </summary>
        private readonly Action requestAppClose;
        /// <summary>
        /// Read once in MainWindowLoaded; null or empty means no project is opened from the
        /// start-up path.
        /// </summary>
        private readonly string projectFolderPath;
        private bool workflowsAvailable;

        public MainWindowViewModel(Action requestAppClose, bool startOfflineViewer, bool isLaunchedByUIAutomation, string projectFolderPath)
        {
            this.requestAppClose = requestAppClose;
            this.projectFolderPath = projectFolderPath;
            UseTopMostDialogs = isLaunchedByUIAutomation;
            IsOfflineViewer = startOfflineViewer;
            ReportStartup("Loading plug-ins...");
            // The PerseusApplication is created from the registry before the view services below
            // are added, so its constructor runs without them.
            var services = MapsServices.Current;
            PerseusApplication = new PerseusApplication(services, startOfflineViewer);
            services.GetService<RegistrationService>().ReadPixels = Views.Utilities.TilePixels.Read;
            // The same ProjectService instance is registered and also passed to
            // LayersManagerService, so both work through one project service.
            var projectService = new ProjectService(services.GetService<IProjectManager>());
            var workflowService = new WorkflowService();
            foreach (var service in new object[]
                     {
                         projectService, new LayersManagerService(projectService), new ViewerInteractionService(), new ViewerService(),
                         new ViewerSuspendService(), workflowService, new UIPluginContainer(PerseusApplication.PluginContainer),
                         new MenuPluginContainer(PerseusApplication.PluginContainer), new ApplicationHotKeysService(), new UIPopulationService(),
                         new LicenseService()
                     })
            {
                // Each object is registered in array order; the later lookups in this constructor
                // depend on these being present.
                services.AddService(service);
            }

            // Created after the loop, because its field initializer fetches IWorkflowService and
            // its constructor subscribes to that service's events.
            WindowVisibilityViewModel = new WindowVisibilityViewModel();
            // LayoutService needs the visibility view-model, so it is registered separately once
            // that exists.
            services.AddService(new LayoutService(WindowVisibilityViewModel));
            LayerControlViewModel = new LayerControlViewModel();
            LiveImagingViewModel = new LiveImagingViewModel();
            ProjectPropertiesViewModel = new ProjectPropertiesViewModel();
            // ViewerControlViewModel comes from a property initializer, which runs before this
            // body, so both toolboxes receive the same non-null instance; ActionToolBoxViewModel
            // subscribes to it in its setter and needs it non-null.
            ActionToolBoxViewModel = new ActionToolBoxViewModel(ViewerControlViewModel);
            ViewerToolBoxViewModel = new ViewerToolBoxViewModel(ViewerControlViewModel);
            MainMenuViewModel = new MainMenuViewModel(WindowVisibilityViewModel);
            // New annotations go at the centre of the viewer's actual field of view, e.g. X=10,
            // Y=20, W=4, H=6 gives (12, 23); an empty field of view gives a default PointD.
            LayerControlViewModel.AnnotationPosition = () =>
            {
                var fov = ViewerControlViewModel.ActualFieldOfView;
                return fov.IsEmpty ? new PointD() : new PointD(fov.X + fov.Width / 2, fov.Y + fov.Height / 2);
            };
            // CurrentWorkflow is computed from the service on each read, so bindings learn of
            // changes only through these two notifications.
            workflowService.WorkflowStarted += (s, e) => OnPropertyChanged(nameof(CurrentWorkflow));
            workflowService.WorkflowEnded += (s, e) => OnPropertyChanged(nameof(CurrentWorkflow));
            LayerGroupsViewModel = new LayerGroupsViewModel(LayerControlViewModel);
            TileAlignmentViewModel = new TileAlignmentViewModel(LayerControlViewModel);
            CreateTileSetTemplateViewModel = new CreateTileSetTemplateViewModel(LayerControlViewModel.TileSetTemplatesViewModel);
            ShowHelpCommand = new UiRelayCommand(() => RaiseShowUserHelp(this, this));
            // The installer is launched only when Quit agrees: either no job is running, or the
            // user chose to stop the jobs. The application then closes through the callback. The
            // command can execute only while the installer file exists.
            UpdateCommand = new UiRelayCommand(() =>
            {
                if (MainMenuViewModel.Quit())
                {
                    Process.Start(new ProcessStartInfo(UpdateInstallerPath) { UseShellExecute = true });
                    requestAppClose();
                }
            }, () => IsUpdateReady);
        }

        public IPerseusApplication PerseusApplication { get; }
        public bool IsOfflineViewer { get; }
        public bool WorkflowsAvailable { get => workflowsAvailable; set => Set(ref workflowsAvailable, value); }
        public ActionToolBoxViewModel ActionToolBoxViewModel { get; }
        public MainMenuViewModel MainMenuViewModel { get; }
        public LayerControlViewModel LayerControlViewModel { get; }
        public ViewerControlViewModel ViewerControlViewModel { get; } = new ViewerControlViewModel();
        public LiveImagingViewModel LiveImagingViewModel { get; }
        public TileAlignmentViewModel TileAlignmentViewModel { get; }
        public ViewerToolBoxViewModel ViewerToolBoxViewModel { get; }
        public WindowVisibilityViewModel WindowVisibilityViewModel { get; }
        public LayerGroupsViewModel LayerGroupsViewModel { get; }
        public ProjectPropertiesViewModel ProjectPropertiesViewModel { get; }
        public CreateTileSetTemplateViewModel CreateTileSetTemplateViewModel { get; }
        public AboutViewModel AboutViewModel { get; } = new AboutViewModel();
        public LicenseTermsViewModel LicenseTermsViewModel { get; } = new LicenseTermsViewModel();

        /// <summary>
        /// Fetched from the service on every read; nothing is cached here.
        /// </summary>
        public IWorkflow CurrentWorkflow => MapsServices.GetService<IWorkflowService>().CurrentWorkflow;

        public ICommand ShowHelpCommand { get; }
        public ICommand UpdateCommand { get; }

        /// <summary>
        /// Uri.AbsoluteUri gives the path in escaped URI form, e.g. spaces become %20.
        /// </summary>
        public string UserGuideAddress => new Uri(BesideExe("Help", "UserGuide.html")).AbsoluteUri;

        /// <summary>
        /// Looked up on every access, so settings reads and writes always go to the current
        /// configuration object.
        /// </summary>
        private static IApplicationSettings Settings => MapsServices.GetService<IConfigurationService>().GetSettings<IApplicationSettings>();

        public Point LastWindowPosition
        {
            // Each set writes both coordinates to the settings at once.
            get => new Point(Settings.LastWindowLeft, Settings.LastWindowTop);
            set
            {
                Settings.LastWindowLeft = value.X;
                Settings.LastWindowTop = value.Y;
            }
        }

        /// <summary>
        /// Path.GetFileName keeps only the file name from the configured value, so the installer is
        /// always looked for in the Updates folder beside the executable; the ?? "" stops a missing
        /// key from reaching the path calls as null.
        /// </summary>
        private static string UpdateInstallerPath => BesideExe("Updates", Path.GetFileName(ConfigurationManager.AppSettings["UpdateInstaller"] ?? ""));

        /// <summary>
        /// Checks the disk on every read; nothing watches the folder, so bindings refresh only when
        /// MainWindowLoaded raises the change.
        /// </summary>
        public bool IsUpdateReady => File.Exists(UpdateInstallerPath);

        /// <summary>
        /// Meant to run once the window has loaded. It first tries the start-up folder. If no
        /// project is open afterwards, because no path was given or loading gave none, it shows the
        /// open-project dialog. Finally it refreshes the update flag.
        /// </summary>
        public void MainWindowLoaded()
        {
            ReportStartup("Opening project...");
            if (!string.IsNullOrEmpty(projectFolderPath))
            {
                ProjectHelperViewModel.LoadOrImport(projectFolderPath);
            }

            if (ProjectHelperViewModel.Project == null)
            {
                RaiseShowOpenProject(this, new OpenProjectViewModel());
            }

            OnPropertyChanged(nameof(IsUpdateReady));
        }

        /// <summary>
        /// Completes only once every tracked job has left the JobMonitor list.
        /// </summary>
        public Task RequestForStopAsync() => JobMonitor.StopAllAsync();

        /// <summary>
        /// Stops live imaging, then starts stopping the jobs without waiting for them to finish.
        /// </summary>
        public void Dispose()
        {
            LiveImagingViewModel.StopLiveImaging();
            _ = JobMonitor.StopAllAsync();
        }
    }

    /// <summary>The background jobs (registration, image saving); Maps asks before quitting while one runs.</summary>
    public static class JobMonitor
    {
        /// <summary>
        /// Locked on itself for every change and every read; outside code only sees copies through
        /// Jobs.
        /// </summary>
        private static readonly List<IBackgroundProcess> jobs = new List<IBackgroundProcess>();

        /// <summary>
        /// Raised after each add or remove with a null sender, on whichever thread made the change,
        /// including the thread that raised a job's Finished event.
        /// </summary>
        public static event EventHandler JobsChanged;

        /// <summary>
        /// Counts a snapshot taken under the lock.
        /// </summary>
        public static bool IsAnyRunning => Jobs.Count > 0;

        /// <summary>The jobs running now (shown by the status bar's job control).</summary>
        public static IList<IBackgroundProcess> Jobs
        {
            get
            {
                lock (jobs)
                {
                    // Copied inside the lock so callers can iterate without holding it while jobs
                    // are added or removed.
                    return jobs.ToList();
                }
            }
        }

        /// <summary>
        /// Adds the job, then removes it when it raises Finished. If the same job is tracked twice,
        /// it is listed twice, and each of its two handlers removes one entry.
        /// </summary>
        public static void Track(IBackgroundProcess job)
        {
            Change(() => jobs.Add(job));
            job.Finished += (s, e) => Change(() => jobs.Remove(job));
        }

        /// <summary>
        /// Runs the change inside the lock but raises JobsChanged after leaving it, so handlers run
        /// without holding the lock.
        /// </summary>
        private static void Change(Action change)
        {
            lock (jobs)
            {
                change();
            }

            JobsChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Cancels each job in a snapshot, then checks every 100 ms until the list is empty. It
        /// therefore completes only after each job has raised Finished. ConfigureAwait(false) lets
        /// the polling continue off the UI context.
        /// </summary>
        public static async Task StopAllAsync()
        {
            Jobs.ToList().ForEach(j => j.Cancel());
            while (IsAnyRunning)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
    }

    public class MainMenuViewModel : ViewModelBase
    {
        private readonly WindowVisibilityViewModel windowVisibility;

        public MainMenuViewModel(WindowVisibilityViewModel windowVisibility)
        {
            this.windowVisibility = windowVisibility;
            // QuitEnabled is derived from JobMonitor, so it is refreshed on every job change;
            // CanChangeProject depends on it too.
            JobMonitor.JobsChanged += (s, e) => OnPropertyChanged(nameof(QuitEnabled));
            SaveScreenshotCommand = new UiRelayCommand(SaveScreenshot);
            // Enabled only while a project is open, since ProjectFolder is null otherwise.
            OpenProjectFolderCommand = new UiRelayCommand(() => ProjectHelperViewModel.OpenInShell(ProjectFolder), () => ProjectFolder != null);
            // Opening, creating or importing a project needs both the layout's permission and no
            // running jobs, as CanChangeProject requires.
            OpenProjectCommand = new UiRelayCommand(() => RaiseShowOpenProject(this, new OpenProjectViewModel()), CanChangeProject);
            NewProjectCommand = new UiRelayCommand(() => RaiseShowNewProject(this, NewProjectViewModel.CreateNewProjectViewModel()), CanChangeProject);
            ImportProjectCommand = new UiRelayCommand(() => RaiseShowImportProject(this, ImportProjectViewModel.CreateImportProjectViewModel()), CanChangeProject);
            ProjectPropertiesCommand = new UiRelayCommand(() => RaiseProjectProperties(this), () => ProjectFolder != null);
            SettingsCommand = new UiRelayCommand(() => Dialogs.ShowCustomContentDialog("Settings", new SettingsViewModel(), ButtonPreset.OkOnly,
                HorizontalAlignment.Right));
            // Enabled only while the current layout has set WorkflowPanelAvailable on the shared
            // visibility view-model.
            SelectWorkflowCommand = new UiRelayCommand(() => Dialogs.ShowCustomContentDialog("Select Workflow",
                new WorkflowSelectionDialogViewModel(), true), () => windowVisibility.WorkflowPanelAvailable);
            ShowBugReportCommand = new UiRelayCommand(() => RaiseShowBugReport(this, new BugReportViewModel()));
        }

        public ICommand SaveScreenshotCommand { get; }
        public ICommand OpenProjectFolderCommand { get; }
        public ICommand OpenProjectCommand { get; }
        public ICommand NewProjectCommand { get; }
        public ICommand ImportProjectCommand { get; }
        public ICommand ProjectPropertiesCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand SelectWorkflowCommand { get; }
        public ICommand ShowBugReportCommand { get; }

        /// <summary>Set by the layouts; the screenshot is always the main viewer's.</summary>
        public ViewerControlViewModel ViewerControlViewModel { get; set; }

        public bool QuitEnabled => !JobMonitor.IsAnyRunning;

        private static IDialogService Dialogs => MapsServices.GetService<IDialogService>();

        private static string ProjectFolder => ProjectHelperViewModel.Project?.FolderPath;

        private bool CanChangeProject() => windowVisibility.CanChangeProject && QuitEnabled;

        /// <summary>
        /// Asks for a bitmap through RaiseScreenshot and disposes of it after saving. A null bitmap
        /// saves nothing. The PNG goes to a Screenshots folder inside the open project, or inside
        /// My Pictures when no project is open, and is named Screenshot_yyyyMMdd_HHmmss.png from
        /// the local time.
        /// </summary>
        private void SaveScreenshot()
        {
            using (var bitmap = RaiseScreenshot(this))
            {
                if (bitmap != null)
                {
                    var folder = Path.Combine(ProjectFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
                    // CreateDirectory does nothing when the folder already exists, so this can run
                    // before every save.
                    Directory.CreateDirectory(folder);
                    var file = Path.Combine(folder, "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                    bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    ShowImageSavedNotification(file);
                }
            }
        }

        /// <summary>
        /// The null-conditional call means no notification is shown when no popup service is
        /// registered.
        /// </summary>
        public void ShowImageSavedNotification(string filename) =>
            MapsServices.GetService<INotificationPopupService>()?.ShowNotification("Image saved to " + filename);

        /// <summary>True when Maps may close: no job runs, or the user agrees to stop them.</summary>
        public bool Quit()
        {
            // The || short-circuits, so the question is asked only while jobs run; quitting is
            // allowed when none run or the user answers Yes.
            var quit = QuitEnabled || Dialogs.ShowMessage("Quit Maps", "Jobs are still running. Stop them and quit?", ButtonPreset.YesNo, DialogIcon.Warning) == Result.Yes;
            if (quit)
            {
                // Stopping starts here but is not awaited, so Quit returns before the jobs have
                // finished.
                _ = JobMonitor.StopAllAsync();
            }

            return quit;
        }
    }

    /// <summary>The panel switcher the layouts write to; the workflow panel shows while a workflow runs and the layout allows it.</summary>
    public class WindowVisibilityViewModel : ViewModelBase, ILayoutPanelsSwitcher
    {
        /// <summary>
        /// Keyed by the property name supplied through CallerMemberName; a missing key reads as
        /// false.
        /// </summary>
        private readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();
        private readonly IWorkflowService workflowService = MapsServices.GetService<IWorkflowService>();

        public WindowVisibilityViewModel()
        {
            // The left panel starts expanded; the layouts save and restore it from here.
            MainControlsIsExpanded = true;
            // WorkflowPanelVisibility also depends on whether a workflow runs, so it is
            // re-announced when one starts or ends.
            workflowService.WorkflowStarted += (s, e) => OnPropertyChanged(nameof(WorkflowPanelVisibility));
            workflowService.WorkflowEnded += (s, e) => OnPropertyChanged(nameof(WorkflowPanelVisibility));
        }

        /// <summary>
        /// Returns the stored flag, or false when the name was never set.
        /// </summary>
        private bool Get([CallerMemberName] string name = null) => flags.TryGetValue(name, out var value) && value;

        /// <summary>
        /// Setting a flag to the value it already holds does nothing. The first assignment of any
        /// value, even false, stores it and notifies. A change raises the flag's own name, "Item[]"
        /// so indexer bindings re-read, and WorkflowPanelVisibility, which depends on
        /// WorkflowPanelAvailable.
        /// </summary>
        private void Put(bool value, [CallerMemberName] string name = null)
        {
            if (flags.TryGetValue(name, out var old) && old == value)
            {
                return;
            }

            flags[name] = value;
            OnPropertyChanged(name);
            OnPropertyChanged("Item[]");
            OnPropertyChanged(nameof(WorkflowPanelVisibility));
        }

        private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        public bool MainControlsIsExpanded { get => Get(); set => Put(value); }
        public bool MicroscopePanelIsExpanded { get => Get(); set => Put(value); }
        public bool ManualStitchAlignmentIsVisible { get => Get(); set => Put(value); }
        public bool MicroscopePanelIsVisible { get => Get(); set => Put(value); }
        public bool RangeEditPanelIsVisible { get => Get(); set => Put(value); }
        public bool ZStackViewerIsVisible { get => Get(); set => Put(value); }
        public bool PluginPanelIsVisible { get => Get(); set => Put(value); }
        public bool LiveImagingIsVisible { get => Get(); set => Put(value); }
        public bool MiniViewerIsVisible { get => Get(); set => Put(value); }
        public bool RightPanelIsVisible { get => Get(); set => Put(value); }
        public bool MainControlsIsVisible { get => Get(); set => Put(value); }
        public bool JobControlIsVisible { get => Get(); set => Put(value); }
        public bool MainViewerIsVisible { get => Get(); set => Put(value); }
        public bool WorkflowPanelAvailable { get => Get(); set => Put(value); }
        public bool MainControlsAvailable { get => Get(); set => Put(value); }
        public bool CanChangeProject { get => Get(); set => Put(value); }
        public bool SitePanelAllowed { get => Get(); set => Put(value); }

        /// <summary>A panel's visibility by the name its IsVisible flag starts with, e.g. [RightPanel] (bound as WindowVisibilityViewModel[RightPanel]).</summary>
        public Visibility this[string panel] => Show(Get(panel + "IsVisible"));

        /// <summary>
        /// Visible only when the layout allows the workflow panel and a workflow is currently
        /// running.
        /// </summary>
        public Visibility WorkflowPanelVisibility => Show(WorkflowPanelAvailable && workflowService.CurrentWorkflow != null);
    }

    /// <summary>What a ViewerControl renders and reports; fields of view are stage rectangles in metres.</summary>
    public class ViewerControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Both rectangles start as Rect.Empty; the annotation position falls back to a default
        /// point while the actual field of view is still empty.
        /// </summary>
        private Rect currentFieldOfView = Rect.Empty;
        private Rect actualFieldOfView = Rect.Empty;
        private bool showGridLines;
        private bool hideAllAnnotations;
        private bool isRendering;

        public event EventHandler ResetViewRequested;
        public event EventHandler CenterViewRequested;

        /// <summary>
        /// Unlike the other properties, this setter notifies even when the same rectangle is
        /// assigned again.
        /// </summary>
        public Rect CurrentFieldOfView { get => currentFieldOfView; set { currentFieldOfView = value; OnPropertyChanged(); } }
        public Rect ActualFieldOfView { get => actualFieldOfView; set => Set(ref actualFieldOfView, value); }
        public bool ShowGridLines { get => showGridLines; set => Set(ref showGridLines, value); }
        public bool HideAllAnnotations { get => hideAllAnnotations; set => Set(ref hideAllAnnotations, value); }

        /// <summary>Set by the view while it builds the images (pyramid levels) it draws.</summary>
        public bool IsRendering { get => isRendering; set => Set(ref isRendering, value); }

        /// <summary>
        /// Both methods only raise events; the view that subscribes performs the reset or centring.
        /// </summary>
        public void ResetView() => ResetViewRequested?.Invoke(this, EventArgs.Empty);
        public void CenterView() => CenterViewRequested?.Invoke(this, EventArgs.Empty);
    }

    public class ActionToolBoxViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null when no microscope service is registered; IsStageMoving then stays false.
        /// </summary>
        private readonly IMicroscopeService microscope = MapsServices.GetService<IMicroscopeService>();
        private ViewerControlViewModel viewerControlViewModel;

        public ActionToolBoxViewModel(ViewerControlViewModel viewer)
        {
            ViewerControlViewModel = viewer;
            if (microscope != null)
            {
                microscope.IsStageMovingChanged += (s, e) => OnPropertyChanged(nameof(IsStageMoving));
            }

            ResetViewCommand = new UiRelayCommand(() => ViewerControlViewModel.ResetView());
            CenterViewCommand = new UiRelayCommand(() => ViewerControlViewModel.CenterView());
            ToggleGridLinesCommand = new UiRelayCommand(() => ViewerControlViewModel.ShowGridLines = !ViewerControlViewModel.ShowGridLines);
            ToggleHideAllAnnotationsCommand = new UiRelayCommand(() => ViewerControlViewModel.HideAllAnnotations = !ViewerControlViewModel.HideAllAnnotations);
            LaunchLogViewerCommand = new UiRelayCommand(() => ProjectHelperViewModel.OpenInShell(Path.GetDirectoryName(Rendario.Logging.Log.LogFilePath)));
        }

        public ICommand ResetViewCommand { get; }
        public ICommand CenterViewCommand { get; }
        public ICommand ToggleGridLinesCommand { get; }
        public ICommand ToggleHideAllAnnotationsCommand { get; }

        public ICommand LaunchLogViewerCommand { get; }

        public ViewerControlViewModel ViewerControlViewModel
        {
            get => viewerControlViewModel;
            // Moves the rendering subscription from the old viewer to the new one. A null value
            // cannot be assigned, because the setter subscribes to it.
            set
            {
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.PropertyChanged -= Viewer_PropertyChanged;
                }

                viewerControlViewModel = value;
                value.PropertyChanged += Viewer_PropertyChanged;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPyramidManagerBusy));
            }
        }

        /// <summary>
        /// Mirrors the viewer's IsRendering flag; Viewer_PropertyChanged forwards only that
        /// property's changes.
        /// </summary>
        public bool IsPyramidManagerBusy => ViewerControlViewModel.IsRendering;
        public bool IsStageMoving => microscope?.IsStageMoving == true;

        private void Viewer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewerControlViewModel.IsRendering))
            {
                OnPropertyChanged(nameof(IsPyramidManagerBusy));
            }
        }
    }

    /// <summary>
    /// SelectToolCommand parses its parameter with Enum.Parse, so command parameters must match
    /// these names exactly, including case.
    /// </summary>
    public enum ViewerTool
    {
        MoveAndResize,
        SaveImageToFile,
        ImageFromRegion,
        LineMeasurement,
        AngleMeasurement
    }

    public class ViewerToolBoxViewModel : ViewModelBase
    {
        private ViewerTool selectedTool;

        public ViewerToolBoxViewModel(ViewerControlViewModel viewer)
        {
            ViewerControlViewModel = viewer;
            // The parameter must be a string holding a ViewerTool name; any other value makes the
            // cast or parse throw.
            SelectToolCommand = new UiRelayCommand(p => SelectedTool = (ViewerTool)Enum.Parse(typeof(ViewerTool), (string)p));
        }

        public ICommand SelectToolCommand { get; }

        public ViewerTool SelectedTool
        {
            get => selectedTool;
            set
            {
                // Set returns true only on a real change, and only then is any unfinished
                // measurement dropped.
                if (Set(ref selectedTool, value))
                {
                    Measuring = null;
                }
            }
        }

        public ViewerControlViewModel ViewerControlViewModel { get; set; }

        /// <summary>The line or angle being made, drawn by the viewer until it is complete.</summary>
        public MeasurementLayer Measuring { get; private set; }

        public bool IsMeasuring => SelectedTool == ViewerTool.LineMeasurement || SelectedTool == ViewerTool.AngleMeasurement;

        /// <summary>
        /// A drag (released false) or a release from the stage point pressed to the current one: a line runs from
        /// the press to the release; an angle takes three clicks, its vertex, then a point on each arm. Returns the
        /// measurement completed (null if none or of no size).
        /// </summary>
        public MeasurementLayer Measure(Point from, Point to, bool released)
        {
            // Line: every call replaces Measuring with a two-point line from press to current
            // point, so a drag redraws it. Angle: only releases add a point, reusing an angle in
            // progress or starting a new one. Drags with the angle tool change nothing.
            var line = SelectedTool == ViewerTool.LineMeasurement;
            if (line)
            {
                Measuring = new MeasurementLayer { MeasurementType = MeasurementType.Line, Points = { new PointD(from.X, from.Y), new PointD(to.X, to.Y) } };
            }
            else if (released && SelectedTool == ViewerTool.AngleMeasurement)
            {
                Measuring = Measuring?.MeasurementType == MeasurementType.Angle ? Measuring : new MeasurementLayer { MeasurementType = MeasurementType.Angle };
                Measuring.Points.Add(new PointD(to.X, to.Y));
            }

            // Completion needs a release and the right count, 2 points for a line or 3 for an
            // angle. With any other tool Measuring stays null, so null is returned. Example: angle
            // releases at the vertex, then one arm, then the other bring the count to 1, 2, 3, and
            // only the third returns.
            if (!released || Measuring?.Points.Count != (line ? 2 : 3))
            {
                return null;
            }

            var done = Measuring;
            Measuring = null;
            // Measuring is cleared before the size test, so a zero-size measurement is dropped
            // rather than kept.
            return done.Value > 0 ? done : null;
        }

        /// <summary>A dragged region: corner and size in metres, the viewer's rotation in degrees, the region's size on screen.</summary>
        public void RegionSelected(PointD corner, double widthMeters, double heightMeters, double rotationDegrees, System.Drawing.Size pixelSize)
        {
            var area = new SelectionArea(corner, new RegionSize(PluginLength.FromMeters(widthMeters), PluginLength.FromMeters(heightMeters)),
                PluginAngle.FromDegrees(rotationDegrees));
            if (SelectedTool == ViewerTool.ImageFromRegion)
            {
                RaiseImageFromRegion(this, new RequestImageFromRegionEventArgs(area, pixelSize));
            }
            else if (SelectedTool == ViewerTool.SaveImageToFile)
            {
                var options = new SaveImageSelectionViewModel(pixelSize);
                if (MapsServices.GetService<IDialogService>().ShowCustomContentDialog("Save Image Selection", options, ButtonPreset.OkCancel,
                        HorizontalAlignment.Right) == Result.Ok && !string.IsNullOrWhiteSpace(options.Filename))
                {
                    RaiseSaveSelection(this, new SaveSelectionRequestEventArgs(area, options.TargetSize, options.FileFormat, options.Filename, options.AddScaleBar));
                }
            }
        }
    }

    /// <summary>The manual alignment of a tile set in the mini viewer; the alignment layout shows while AlignedTileLayer is set.</summary>
    public class TileAlignmentViewModel : ViewModelBase
    {
        private TileLayer alignedTileLayer;

        public TileAlignmentViewModel(LayerControlViewModel layers)
        {
            // Alignment can begin only while a tile layer is selected and no alignment is in
            // progress. Ending it saves the project before clearing the layer, so the layout is
            // switched back only after the save.
            BeginAlignmentCommand = new UiRelayCommand(() => AlignedTileLayer = layers.SelectedTileLayer, () => layers.SelectedTileLayer != null && AlignedTileLayer == null);
            EndAlignmentCommand = new UiRelayCommand(() =>
            {
                layers.SaveProject();
                AlignedTileLayer = null;
            }, () => AlignedTileLayer != null);
        }

        /// <summary>
        /// A separate viewer state for the alignment view, independent of the main window's
        /// ViewerControlViewModel.
        /// </summary>
        public ViewerControlViewModel ViewerViewModel { get; } = new ViewerControlViewModel();
        public TileLayer AlignedTileLayer { get => alignedTileLayer; set => Set(ref alignedTileLayer, value); }
        public ICommand BeginAlignmentCommand { get; }
        public ICommand EndAlignmentCommand { get; }
    }

    public class LiveImagingViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null. CanStartLive is then false, so neither command becomes executable, and
        /// StagePosition reports a default point.
        /// </summary>
        private readonly IMicroscopeService microscope = MapsServices.GetService<IMicroscopeService>();
        private bool isLive;
        private BitmapSource liveImage;

        public LiveImagingViewModel()
        {
            if (microscope != null)
            {
                // Frames are accepted only while IsLive is true; see Microscope_LiveFrameReceived.
                microscope.LiveFrameReceived += Microscope_LiveFrameReceived;
                // Live imaging may also be started or stopped from the microscope's own panel.
                microscope.IsLiveChanged += (s, e) => MapsServices.GetService<IDispatcherService>().BeginInvoke((Action)(() => IsLive = microscope.IsLive));
            }

            StartLiveCommand = new UiRelayCommand(StartLiveImaging, () => CanStartLive);
            StopLiveCommand = new UiRelayCommand(StopLiveImaging, () => IsLive);
        }

        public ICommand StartLiveCommand { get; }
        public ICommand StopLiveCommand { get; }
        /// <summary>
        /// Requires a connected microscope that is not already live.
        /// </summary>
        public bool CanStartLive => microscope?.IsConnected == true && !IsLive;
        public bool IsLive { get => isLive; private set => Set(ref isLive, value); }

        public BitmapSource LiveImage { get => liveImage; private set => Set(ref liveImage, value); }

        public PointD StagePosition => microscope == null ? new PointD() : new PointD(microscope.StageX, microscope.StageY);

        /// <summary>
        /// Does nothing unless CanStartLive holds. IsLive is set at once rather than waiting for
        /// the microscope's IsLiveChanged event.
        /// </summary>
        public void StartLiveImaging()
        {
            if (CanStartLive)
            {
                microscope.StartLive();
                IsLive = true;
            }
        }

        /// <summary>
        /// Does nothing unless live, so Dispose can call it whether or not imaging was started.
        /// </summary>
        public void StopLiveImaging()
        {
            if (IsLive)
            {
                microscope.StopLive();
                IsLive = false;
            }
        }

        private void Microscope_LiveFrameReceived(object sender, LiveFrameEventArgs e)
        {
            // Frames arrive only while live and with both dimensions positive. They are read as
            // 8-bit grey, one byte per pixel, with a stride equal to the width; e.g. a 640×480
            // frame needs 307,200 bytes. Freezing makes the bitmap usable from the UI thread,
            // whichever thread raised the event.
            if (IsLive && e.Width > 0 && e.Height > 0)
            {
                var image = BitmapSource.Create(e.Width, e.Height, 96, 96, PixelFormats.Gray8, null, e.Pixels, e.Width);
                image.Freeze();
                LiveImage = image;
                // The stage coordinates are re-announced with every accepted frame; this class has
                // no other signal that they changed.
                OnPropertyChanged(nameof(StagePosition));
            }
        }
    }
}
