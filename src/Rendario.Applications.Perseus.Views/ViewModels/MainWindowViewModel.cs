/*
 * Builds and wires the main window's view models. The constructor creates the application and
 * registers shared services in the common container. It then constructs the child view models in
 * dependency order: the viewer first, then LayersViewModel, which most alignment and tile view
 * models take. Picked viewer points are routed to whichever alignment pane is visible. Layouts
 * switch when the application state changes or live imaging starts or stops. Disposal stops live
 * imaging and saves the configuration. The panel visibility properties read here live in the other
 * part of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Maps.Common.Services;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Configuration;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Types;
using MapsServicesNs = Maps.Plugins.Services;
using MapsVM = Maps.UI.ViewModels;

namespace Rendario.Applications.Perseus.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase, ILayoutPanelsSwitcher, IDisposable
    {
        /// <summary>
        /// Holds the application settings; Dispose saves it.
        /// </summary>
        private readonly ConfigurationService configuration;
        private readonly LayoutService layoutService;
        private bool alignmentInProgress;
        /// <summary>
        /// Guards SwitchToLayout against re-entry while a layout switch is running.
        /// </summary>
        private bool switchingLayout;

        public MainWindowViewModel()
        {
            var services = MapsServices.Current;
            PerseusApplication = new PerseusApplication(services, false);
            services.GetService<RegistrationService>().ReadPixels = Maps.UI.Views.Utilities.TilePixels.Read;
            ProjectManager = services.GetService<IProjectManager>();
            configuration = new ConfigurationService(PerseusApplicationVersionHelper.GetVersion());
            layoutService = new LayoutService(this);
            MessageService = new MessageService();
            var projectService = new MapsServicesNs.ProjectService(ProjectManager);
            // Registers each service object in the shared container. The project service is
            // created first because the layers manager service takes it.
            foreach (var service in new object[] { configuration, layoutService, new DispatcherService(), MessageService, new ViewerService(),
                new UIPluginContainer(PerseusApplication.PluginContainer), new MenuPluginContainer(PerseusApplication.PluginContainer),
                new TileLayerCreationService(), projectService, new MapsServicesNs.LayersManagerService(projectService),
                new MapsServicesNs.ViewerSuspendService(), new Maps.Plugins.Views.Services.DispatcherService(),
                new Maps.LoggingService.LoggingServiceAdapter(), new Maps.Plugins.Views.Services.DialogService.DialogService() })
            {
                services.AddService(service);
            }

            LiveImagingViewModel = new LiveImagingViewModel();
            ViewerControlViewModel = new ViewerControlViewModel();
            FileMenuViewModel = new FileMenuViewModel(this) { ViewerControlViewModel = ViewerControlViewModel };
            ViewerToolBoxViewModel = new MapsVM.ViewerToolBoxViewModel(ViewerControlViewModel);
            ProjectHistoryViewModel = new ProjectHistoryViewModel(ProjectManager);
            ProjectPropertiesViewModel = new ProjectPropertiesViewModel(ProjectManager);
            // TileSetTemplatesViewModel comes from a property initializer, which runs before this
            // constructor body. It is therefore already set when registered here and when passed
            // to the template creation view model.
            services.AddService(TileSetTemplatesViewModel);
            CreateTileSetTemplateViewModel = new MapsVM.CreateTileSetTemplateViewModel(TileSetTemplatesViewModel);
            // LayersViewModel must exist before the view models below, which take it or the
            // project properties.
            LayersViewModel = new LayersViewModel(ProjectManager, ViewerControlViewModel);
            ActionToolBoxViewModel = new ActionToolBoxViewModel(ViewerControlViewModel, LayersViewModel);
            LayerGroupsViewModel = new LayerGroupsViewModel(LayersViewModel);
            TileSetControlViewModel = new TileSetControlViewModel(PerseusApplication, LayersViewModel);
            LayerAlignmentControlViewModel = new LayerAlignmentControlViewModel(LayersViewModel);
            GlobalAlignmentViewModel = new GlobalAlignmentViewModel(LayersViewModel);
            FineAlignmentViewModel = new FineAlignmentViewModel(LayersViewModel);
            HolderAlignmentViewModel = new HolderAlignmentViewModel(ProjectPropertiesViewModel);
            ZStackBrowserViewModel = new ZStackBrowserViewModel(LayersViewModel);
            TileAlignmentViewModel = new TileAlignmentViewModel(LayersViewModel);
            MainWindowLoadedCommand = Command(OnMainWindowLoaded);
            ShowHelpCommand = Command(ShowHelp);
            ViewerControlViewModel.PointPicked += (s, p) => PickPoint(p);
            var applicationService = services.GetService<ApplicationService>();
            // A newly entered state shows its first layout, and the switch runs on the UI thread.
            applicationService.StateEntered += (s, e) => OnUIThread(() => SwitchToLayout(e.Data, 0));
            LiveImagingViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LiveImagingViewModel.IsLive))
                {
                    // Starting live imaging shows the current state's second layout; stopping it
                    // returns to the first.
                    SwitchToLayout(applicationService.CurrentState, LiveImagingViewModel.IsLive ? 1 : 0);
                }
            };
        }

        public IPerseusApplication PerseusApplication { get; }
        public IProjectManager ProjectManager { get; }
        public IMessageService MessageService { get; }
        public ICommand MainWindowLoadedCommand { get; }
        public ICommand ShowHelpCommand { get; }
        public FileMenuViewModel FileMenuViewModel { get; }
        public ActionToolBoxViewModel ActionToolBoxViewModel { get; }
        public MapsVM.ViewerToolBoxViewModel ViewerToolBoxViewModel { get; }
        public ViewerControlViewModel ViewerControlViewModel { get; }
        public ProjectHistoryViewModel ProjectHistoryViewModel { get; }
        public ProjectPropertiesViewModel ProjectPropertiesViewModel { get; }
        public MapsVM.TileSetTemplatesViewModel TileSetTemplatesViewModel { get; } = new MapsVM.TileSetTemplatesViewModel();
        public MapsVM.CreateTileSetTemplateViewModel CreateTileSetTemplateViewModel { get; }
        public LayersViewModel LayersViewModel { get; }
        public LayerGroupsViewModel LayerGroupsViewModel { get; }
        public TileSetControlViewModel TileSetControlViewModel { get; }
        public LayerAlignmentControlViewModel LayerAlignmentControlViewModel { get; }
        public GlobalAlignmentViewModel GlobalAlignmentViewModel { get; }
        public FineAlignmentViewModel FineAlignmentViewModel { get; }
        public HolderAlignmentViewModel HolderAlignmentViewModel { get; }
        public ZStackBrowserViewModel ZStackBrowserViewModel { get; }
        public TileAlignmentViewModel TileAlignmentViewModel { get; }
        public LiveImagingViewModel LiveImagingViewModel { get; }
        public MapsVM.AboutViewModel AboutViewModel { get; } = new MapsVM.AboutViewModel();

        public T GetService<T>() where T : class => PerseusApplication.ServiceContainer.GetService<T>();

        public bool AlignmentInProgress
        {
            get => alignmentInProgress;
            set
            {
                // Quit stays disabled for as long as an alignment runs.
                if (Set(ref alignmentInProgress, value))
                {
                    FileMenuViewModel.QuitEnabled = !value;
                }
            }
        }

        /// <summary>
        /// Reads and writes the settings object on each access with no caching here; the values are
        /// persisted when Dispose saves the configuration.
        /// </summary>
        public Point LastWindowPosition
        {
            get
            {
                var settings = configuration.GetSettings<IApplicationSettings>();
                return new Point(settings.LastWindowLeft, settings.LastWindowTop);
            }
            set
            {
                var settings = configuration.GetSettings<IApplicationSettings>();
                settings.LastWindowLeft = value.X;
                settings.LastWindowTop = value.Y;
            }
        }

        /// <summary>
        /// A state shows its first layout, and its second (live imaging) while the microscope is live. The states are the
        /// exe's own class; no interface carries their Layouts, so it is read by name. A layout that stops live imaging as
        /// it finishes does not switch again.
        /// </summary>
        private void SwitchToLayout(IApplicationState state, int index)
        {
            // Reads Layouts by reflection. A state without such a public property, or with one of
            // another type, yields null and no switch. Index 1 on a state with only one layout
            // also does nothing.
            var layouts = state?.GetType().GetProperty("Layouts", BindingFlags.Public | BindingFlags.Instance)?.GetValue(state) as IList<ILayout>;
            if (layouts != null && layouts.Count > index && !switchingLayout)
            {
                // The flag is cleared in finally so a failed switch does not block later ones.
                switchingLayout = true;
                try
                {
                    layoutService.SwitchToLayout(layouts[index]);
                }
                finally
                {
                    switchingLayout = false;
                }
            }
        }

        private void PickPoint(Point stage)
        {
            // Checked in this order, so when several panes are visible the layer alignment pane
            // wins. With none visible the point is dropped.
            if (AlignmentViewerVisibility == Visibility.Visible)
            {
                LayerAlignmentControlViewModel.PickPoint(stage);
            }
            else if (GlobalAlignmentViewerVisibility == Visibility.Visible)
            {
                GlobalAlignmentViewModel.PickPoint(stage);
            }
            else if (HolderAlignmentPaneVisibility == Visibility.Visible)
            {
                HolderAlignmentViewModel.PickPoint(stage);
            }
        }

        private void OnMainWindowLoaded()
        {
            TileSetTemplatesViewModel.InitializeCurrentTemplate();
            // A project handed over at start-up (-project) is being imported: no project history over it.
            if (ProjectManager.CurrentProject == null && string.IsNullOrEmpty(ProjectHistoryViewModel.ImportProjectFolder))
            {
                Raise(nameof(RequestShowProjectHistory), ProjectHistoryViewModel, new ShowEventArgs { RequestingViewModel = ProjectHistoryViewModel });
            }
        }

        private void ShowHelp()
        {
            // The guide is looked up in a Help folder under the application's base directory. When
            // it is missing, the warning names the full path that was tried.
            var guide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "UserGuide.html");
            if (File.Exists(guide))
            {
                Process.Start(guide);
            }
            else
            {
                ShowMessage("The user guide is not installed (" + guide + ").", "Help", ShowMessageButtons.OK, ShowMessageImage.Warning);
            }
        }

        public void Dispose()
        {
            // Live imaging is stopped before the configuration is saved.
            LiveImagingViewModel.StopLiveImaging();
            configuration.Save();
        }
    }
}
