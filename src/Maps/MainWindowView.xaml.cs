/*
 * Runs the application's main window. The constructor can subscribe to process-wide exception
 * sources, and Initialize then builds the main view model, subscribes to the static ViewModelBase
 * request events that open dialogs, fills plugin areas, and registers workflows and settings tabs.
 * Initialize must run before the window loads and before keyboard input arrives, because
 * Window_Loaded, the key handlers and the dialog handlers use the services it stores. Grid
 * placement of the viewer, side panels, workflow panel and stepper is recomputed by
 * UpdateViewerDockPanel, which most visibility, size and toggle handlers call. Closing goes
 * through Window_Closing, where two flags tell a close requested by the code apart from one
 * started by the user. Another process can hand over a project through a WM_COPYDATA window
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.MainWindow;
using Rendario.Applications.Perseus.Project;
using Rendario.Common;
using Rendario.Stitching.Types;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Various;
using Maps.Layouts;
using Maps.Licensing;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using Maps.Plugins.Views;
using Maps.Plugins.Views.Converters;
using Maps.Plugins.Views.Controls.EdsAcquisitionParameters;
using Maps.Plugins.Views.Controls.EdsAcquisitionParameters.ElementsWithColors;
using Maps.Plugins.Views.Services.DialogFactoryService;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Views.Utilities;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.Dialogs;
using Maps.UI.Views;
using Maps.UI.Views.Controls;
using Maps.UI.Views.Utilities;
using Maps.UI.Views.ViewerControlComponents;
using Maps.UI.Workflows;
using Maps.WinProc;
using WpfTranslationLibrary;
using Button = System.Windows.Controls.Button;
using MainWindowViewModel = Maps.UI.ViewModels.MainWindowViewModel;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using OpenProjectView = Maps.UI.Views.OpenProjectView;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using SaveImageSelectionView = Maps.UI.Views.SaveImageSelectionView;
using Separator = System.Windows.Controls.Separator;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using UserControl = System.Windows.Controls.UserControl;
using ViewModelBase = Maps.UI.ViewModels.ViewModelBase;

namespace Maps
{
  /// <summary>
  /// Interaction logic for MainWindowView.xaml
  /// </summary>
  public partial class MainWindowView : TranslationWindow, IDisposable
  {
    /// <summary>
    /// The Win32 message that carries a data block from another process; WindowProc treats it as a
    /// request to open or import a project.
    /// </summary>
    private const int WM_COPYDATA = 0x004A;
    /// <summary>
    /// Minimum width, in device-independent pixels, that UpdateTileAlignmentViewerSize gives the
    /// mini viewer.
    /// </summary>
    private const double defaultWorkflowPanelWidth = 420.00;
    private int minEditControlHeight = 442;
    private double minHeightProject = 38.00;
    /// <summary>
    /// Cap for MainControlPanel's height while the window is maximized; zero means no cap has been
    /// captured yet. leftPanelControl_SizeChanged records it from the first layer-tree resize seen
    /// while maximized, and both it and ResizeMainControlPanel enforce it.
    /// </summary>
    private double maxHeight;

    /// <summary>
    /// Created in Initialize and made the DataContext in Window_Loaded. Dispose(true) disposes it
    /// and sets it to null, and the null checks in Window_Closing and Dispose rely on that.
    /// </summary>
    private MainWindowViewModel viewModel;
    /// <summary>
    /// Closed and cleared in Window_Closing when the close goes ahead, if it is set.
    /// </summary>
    private MicroscopeControlsWindow microscopeControls;
    private IDispatcherService dispatcherService;
    private IViewerInteractionService viewerInteractionService;
    private ILayersManagerService layerManagerService;
    private IConfigurationService configurationService;
    private IApplicationHotKeysService applicationHotKeysService;
    private IDialogService dialogService;
    /// <summary>
    /// Hotkey profiles read once in Initialize; UpdateCurrentInputProfile looks up the selected
    /// profile name in StandardInputs each time the viewer settings change.
    /// </summary>
    private InputsSettings inputSettings;
    /// <summary>
    /// Set by AppClose so that Window_Closing skips the main menu's quit check for closes started
    /// by the code (restart, fatal error, view-model close).
    /// </summary>
    private bool appRequestedClose = false;
    /// <summary>
    /// True only while Window_Closing runs; AppClose checks it so a close requested during that
    /// handler does not call Close again.
    /// </summary>
    private bool windowClosing = false;

    /// <summary>
    /// Looked up from the service locator on every access instead of being cached in a field.
    /// </summary>
    private IProjectService projectService => MapsServices.GetService<IProjectService>();

    /// <summary>
    /// Found in Window_Loaded; a resize of the tree's items presenter triggers a layout update of
    /// the viewer dock panel.
    /// </summary>
    private MultiSelectTreeView treeViewLayers;

    /// <summary>
    /// When dontCatchAll is false, the AppDomain, dispatcher and unobserved-task exception sources
    /// all route through HandleUnhandledException. When it is true, none of these handlers is
    /// attached.
    /// </summary>
    public MainWindowView(bool dontCatchAll)
    {
      if (!dontCatchAll)
      {
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
      }

      // Creates the named XAML elements, so it must run before licenseTermsMenuItem and the other
      // named parts are touched.
      InitializeComponent();

      SizeChanged += MainWindowView_SizeChanged;
      // SourceUpdated only arrives from bindings that set NotifyOnSourceUpdated, so only those
      // bound edits reach the UI input log.
      SourceUpdated += MainWindowView_SourceUpdated;
      // The key handlers forward to applicationHotKeysService, which is assigned in Initialize, so
      // Initialize has to run before the window gets keyboard input.
      KeyDown += MainWindowView_KeyDown;
      KeyUp += MainWindowView_KeyUp;

      // Hidden by default. It becomes visible only on a prerelease build whose EulaFeature app
      // setting parses as true; a missing or non-boolean setting makes TryParse fail, and the item
      // stays hidden.
      licenseTermsMenuItem.Visibility = Visibility.Collapsed;

      var eulaFeature = false;
      if (PrereleaseTrial.IsPrereleaseVersion &&
          bool.TryParse(ConfigurationManager.AppSettings["EulaFeature"], out eulaFeature))
      {
        if (eulaFeature)
          licenseTermsMenuItem.Visibility = Visibility.Visible;
      }
    }

    private void MainWindowView_KeyUp(object sender, KeyEventArgs e)
    {
      applicationHotKeysService.NotifyApplicationKeyUp(e);
    }

    private void MainWindowView_KeyDown(object sender, KeyEventArgs e)
    {
      applicationHotKeysService.NotifyApplicationKeyDown(e);
    }

    private void MainWindowView_SourceUpdated(object sender, DataTransferEventArgs e)
    {
      UiLog.HandleUserInput(e, "MainWindow");
    }

    /// <summary>
    /// Marks the task exception as observed and then reports it like any other unhandled exception.
    /// If reporting throws, the new error and the original are logged together, and a failure to
    /// log is swallowed so the handler itself never throws.
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      try
      {
        Log.Warning("Received UnobservedTaskException from:" + sender);
        // Called before the reporting step, so the exception stays observed even if
        // HandleUnhandledException throws.
        e.SetObserved();
        HandleUnhandledException(e.Exception);
      }
      catch (Exception exc)
      {
        try
        {
          Log.Error(string.Format(
            "TaskScheduler_UnobservedTaskException caught an Exception while handling an exception: \n\n{0}\n\n{1}",
            exc, e.Exception));
        }
        catch
        {
        } // If we failed to log, there is nothing else we can do here.
      }
    }

    /// <summary>
    /// The close button is disabled before the base close starts, so a second click cannot begin
    /// another close while the first is still in progress (for example during a quit confirmation).
    /// Window_Closing enables it again if the close is cancelled.
    /// </summary>
    public override void UUIWindowClose(object sender, RoutedEventArgs e)
    {
      // Prevent double-clicking the close button.
      var closeButton = Template.FindName("PART_WindowClose", this) as Button;
      if (closeButton != null)
      {
        closeButton.IsEnabled = false;
      }

      base.UUIWindowClose(sender, e);
    }

    private void MainWindowView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      ResizeMainControlPanel();
    }

    private void ResizeMainControlPanel()
    {
      // Acts only while maximized and once a cap has been captured. A panel that has grown past
      // the cap is cut back to it, and MaxHeight is set as well so later layout passes cannot grow
      // it again.
      if (this.WindowState == WindowState.Maximized && maxHeight > 0)
      {
        if (MainControlPanel.ActualHeight > maxHeight)
        {
          MainControlPanel.Height = maxHeight;
          MainControlPanel.MaxHeight = maxHeight;
        }
      }
    }

    /// <summary>
    /// Must be called once, after construction and before the window is shown. The static event
    /// subscriptions below use lambdas and are not removed, so a second call would open every
    /// requested dialog twice. The order matters: views are registered and services resolved before
    /// plugins and workflows are added, and the settings tabs are added last.
    /// </summary>
    public void Initialize(bool startOfflineViewer, bool isLaunchedByUIAutomation, string projectFolderPath)
    {
      // The restart rebuilds its command line from this process's arguments. The first element is
      // taken as the executable; the rest, followed by any extra arguments from the request, are
      // quoted where needed and joined with single spaces, so each arrives as one argument.
      ViewModelBase.RequestRestart += (o, args) =>
      {
        // AppClose runs first, and with appRequestedClose set the quit check is skipped, so this
        // window closes before the new process is started. Every argument after the executable
        // goes through CommandLineArgument.Quote and is followed by one space, so the final string
        // ends with a trailing space.
        AppClose();
        var executableFileName = "";
        var constructedArgs = "";

        foreach (var arg in Environment.GetCommandLineArgs())
        {
          if (executableFileName == "")
            executableFileName = arg;
          else
          {
            constructedArgs += CommandLineArgument.Quote(arg);
            constructedArgs += " ";
          }
        }

        // Extra arguments are optional; null event args or a null list adds nothing to the command
        // line.
        if (args?.CommandLineArgs != null)
        {
          foreach (var arg in args.CommandLineArgs)
          {
            constructedArgs += CommandLineArgument.Quote(arg);
            constructedArgs += " ";
          }
        }

        var info = new System.Diagnostics.ProcessStartInfo(executableFileName)
        {
          Arguments = constructedArgs
        };

        System.Diagnostics.Process.Start(info);
      };

      // Handlers that return a decision write it back into the event args (PromptResult, Solution,
      // SelectedLayerGroup), so the code that raised the event reads the outcome once the event
      // returns. They use dialogService, which is assigned further down, so none of these requests
      // may be raised before Initialize finishes.
      ViewModelBase.RequestShowRegistrationDialog += (o, e) =>
        ShowRegistrationDialog(e.CurrentTileLayer);
      ViewModelBase.RequestShowUserHelp += (o, e) => ShowUserHelpDialog(e.RequestingViewModel);
      ViewModelBase.RequestShowNewProject += (o, e) => ShowNewProjectDialog(e.RequestingViewModel);
      ViewModelBase.RequestShowImportProject += (o, e) => ShowImportProjectDialog(e.RequestingViewModel);
      ViewModelBase.RequestShowOpenProject += (o, e) => ShowOpenProject(e.RequestingViewModel);
      ViewModelBase.RequestFiducialList += (o, e) => ShowFiducialList();
      ViewModelBase.RequestProjectProperties += (o, e) => ShowProjectProperties();
      ViewModelBase.StitchingOptionsPrompted += ViewModelBase_StitchingOptionsPrompted;
      ViewModelBase.CreateAnnotationPrompted += ViewModelBase_CreateAnnotationPrompted;
      ViewModelBase.MipOptionsPrompted += ViewModelBase_MipOptionsPrompted;
      ViewModelBase.ZPlaneSelectDialogPrompted += ViewModelBase_ZPlaneSelectDialogPrompted;
      ViewModelBase.FiducialPrompt += ViewModelBase_FiducialPrompt;
      ViewModelBase.RequestScreenshot += ViewModelBase_ScreenshotRequested;
      ViewModelBase.RequestSaveSelection += ViewModelBase_RequestSaveSelection;
      ViewModelBase.RequestImageFromRegion += ViewModelBaseOnRequestImageFromRegion;
      ViewModelBase.ShowTemplates += (o, _) =>
      {
        // The same templates view model instance is shown every time, so it is prepared before
        // each showing.
        viewModel.LayerControlViewModel.TileSetTemplatesViewModel.InitializeCurrentTemplate();
        dialogService.ShowCustomContentDialog("TileSetTemplatesView.Title",
          viewModel.LayerControlViewModel.TileSetTemplatesViewModel, true);
      };
      ViewModelBase.CreateTemplate += (o, e) =>
      {
        // The template carried by the event is handed to the shared create-template view model
        // before its dialog opens.
        viewModel.CreateTileSetTemplateViewModel.Template = e.Data;
        dialogService.ShowCustomContentDialog("CreateTileSetTemplateView.Title",
          viewModel.CreateTileSetTemplateViewModel, true);
      };
      ViewModelBase.DuplicateProjectPrompt += (o, e) => ShowDuplicateProjectDialog(e);
      ViewModelBase.RequestShowBugReport += (o, e) => ShowBugReport(e.RequestingViewModel);
      ViewModelBase.RequestSelectLayerGroup += ViewModelBase_RequestSelectLayerGroup;

      // AppClose is passed in so the view model closes the window through the same path as a
      // restart, which skips the quit check.
      viewModel = new MainWindowViewModel(AppClose, startOfflineViewer, isLaunchedByUIAutomation, projectFolderPath);

      // The viewer is initialized before the viewer services receive a reference to it further
      // down.
      ViewerControl.Initialize();
      RegisterViews();

      dialogService = MapsServices.GetService<IDialogService>();
      // The UI dispatcher is stored in the shared container; project-load and cursor updates later
      // post their work through the dispatcher service fetched next.
      MapsServices.GetService<IDispatcherContainer>().Dispatcher = Dispatcher;
      dispatcherService = MapsServices.GetService<IDispatcherService>();
      viewModel.ActionToolBoxViewModel.PropertyChanged += ActionToolBoxViewModel_PropertyChanged;
      viewerInteractionService = MapsServices.GetService<IViewerInteractionService>();
      viewerInteractionService.CreateImageFromViewerRegionRequested += CreateImageFromViewerRegionRequested;
      layerManagerService = MapsServices.GetService<ILayersManagerService>();

      // The concrete ViewerService and ViewerSuspendService are reached by casting, so registering
      // a different implementation for either interface would throw an InvalidCastException here.
      var viewer = FindName("ViewerControl") as Rendario.Applications.Perseus.Views.Interfaces.IViewer;
      ((ViewerService) MapsServices.GetService<IViewerService>()).SetViewer(viewer);
      ((ViewerSuspendService) MapsServices.GetService<IViewerSuspendService>()).SetViewer(viewer);

      foreach (var toolbarControl in MapsServices.GetService<IUIPluginContainer>().GetControls<IToolbarControl>())
      {
        // A spaced separator goes before every toolbar control except the first, because
        // Items.Count grows as each control is added.
        if (PluginToolBar.Items != null && PluginToolBar.Items.Count > 0)
        {
          PluginToolBar.Items.Add(new Separator{Style = (Style) FindResource("ToolbarSeparatorSpace")});
        }

        PluginToolBar.Items.Add(toolbarControl);
      }

      foreach (var statusBarControl in MapsServices.GetService<IUIPluginContainer>()
        .GetControls<IStatusBarControl>())
      {
        StatusBarStackPanel.Children.Add(statusBarControl);
      }

      foreach (var statusBarMicroscopeConnectionControl in MapsServices.GetService<IUIPluginContainer>()
        .GetControls<IStatusBarMicroscopeConnectionControl>())
      {
        StatusBarMicroscopeConnectionStackPanel.Children.Add(statusBarMicroscopeConnectionControl);
      }

      // Only the first microscope control is placed; any others are logged and ignored. The plugin
      // panel and the independent right-side view below follow the same single-control rule.
      var microscopeControlColl = MapsServices.GetService<IUIPluginContainer>().GetControls<IMicroscopeControl>();
      if (microscopeControlColl.Any())
      {
        if (microscopeControlColl.Count() > 1)
        {
          Log.Info("Multiple MicroscopeControls found; currently only one supported.");
        }

        MicroscopeControlsPanel.Content = microscopeControlColl.ElementAt(0);
      }

      var pluginPanelControlColl = MapsServices.GetService<IUIPluginContainer>().GetControls<IPluginPanelControl>();
      if (pluginPanelControlColl.Any())
      {
        if (pluginPanelControlColl.Count() > 1)
        {
          Log.Info("Multiple PluginPanelControls found; currently only one supported.");
        }

        PluginPanel.Content = pluginPanelControlColl.ElementAt(0);
      }

      var independentRightSideControlColl = MapsServices.GetService<IUIPluginContainer>()
        .GetControls<IIndependentRightSideViewControl>();
      if (independentRightSideControlColl.Any())
      {
        if (independentRightSideControlColl.Count() > 1)
        {
          Log.Info("Multiple IndependentRightSideViewControls found; currently only one supported.");
        }

        var independentControl = independentRightSideControlColl.ElementAt(0);
        IndependentRightSideViewContentControl.Content = independentControl;
      }

      // The workflow events are subscribed before any workflow is added, so no start, end or
      // resize request is missed.
      var workflowService = MapsServices.GetService<IWorkflowService>();
      workflowService.WorkflowStarted += WorkflowStarted;
      workflowService.WorkflowEnded += WorkflowEnded;
      workflowService.ChangePanelSizeRequested += ChangeWorkflowPanelSizeRequested;
      workflowService.ChangeSteppersSizeRequested += ChangeWorkflowStepperSizeRequested;

      // Core workflows are registered first, followed by those from each active plugin.
      foreach (var workflow in new CoreWorkflowCreator(viewModel.PerseusApplication, viewModel).GetWorkflows())
      {
        workflowService.AddWorkflow(workflow);
      }

      LayoutsInitializer.Initialize(viewModel.PerseusApplication, viewModel, this);

      var workflowInitialized = false;

      // Each active plugin is cast to IWorkflowFactory, so an active plugin has to implement it.
      // Every active plugin that supplies a default state initializes the states with it, and the
      // flag only records that at least one did.
      foreach (var plugin in viewModel.PerseusApplication.PluginContainer.Plugins.Values)
      {
        if (plugin.Active)
        {
          foreach (var workflow in (plugin as IWorkflowFactory).GetWorkflows())
          {
            workflowService.AddWorkflow(workflow);
          }

          if (plugin.DefaultState != null)
          {
            StatesInitializer.Initialize(viewModel.PerseusApplication, viewModel, plugin.DefaultState);
            workflowInitialized = true;
          }
        }
      }

      // The parameterless state initialization runs only when no active plugin supplied a default
      // state.
      if (!workflowInitialized)
      {
        StatesInitializer.Initialize(viewModel.PerseusApplication, viewModel);
      }

      // True when at least one workflow was registered, from either the core set or the plugins.
      viewModel.WorkflowsAvailable = workflowService.GetWorkflows().Count > 0;
      // Start layout: the workflow panel sits beside the viewer with its splitter hidden, and the
      // stepper row has zero height.
      ChangeWorkflowPanelSize(RequestedWorkflowPanelSize.InitialState);
      ChangeWorkflowStepperSize(RequestedWorkflowStepperSize.InitialState);

      PerseusMenuProcessor.SetMenuPluginContainer(MapsServices.GetService<IMenuPluginContainer>());

      // The saved position is restored only on machines with more than one monitor; with a single
      // monitor the window keeps its normal startup location. Window_Closing saves the position.
      if (System.Windows.Forms.SystemInformation.MonitorCount > 1)
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = viewModel.LastWindowPosition.X;
        Top = viewModel.LastWindowPosition.Y;
      }

      inputSettings = InputsHelper.GetInputsSettings();
      configurationService = MapsServices.GetService<IConfigurationService>();
      // Without a configuration service, no hotkeys are bound and changes to the input profile are
      // not tracked.
      if (configurationService != null)
      {
        configurationService.GetSettings<IViewerSettings>().PropertyChanged += ViewerSettings_PropertyChanged;
        UpdateCurrentInputProfile();
      }

      applicationHotKeysService = MapsServices.GetService<IApplicationHotKeysService>();

      // Subscribed only after dispatcherService is set, because the handler posts its work through
      // it.
      projectService.ProjectLoadEnd += ProjectManager_ProjectLoadEnd;

      var uiPopulationService = MapsServices.GetService<IUIPopulationService>();

      // The application settings tab is always added. The stitching tab is added only outside the
      // offline viewer, and the internal tab only when the license service reports an internal
      // licence; every tab uses Guid.Empty.
      var applicationSettingsView = new ApplicationSettingsView();
      var applicationSettingsViewModel = ApplicationSettingsViewModel.Create(viewModel.PerseusApplication);
      applicationSettingsView.DataContext = applicationSettingsViewModel;
      uiPopulationService.AddControl(new SettingsTabControlPlugin(applicationSettingsView, Guid.Empty, "SettingsTab.Application", applicationSettingsViewModel));

      if (!viewModel.PerseusApplication.PerseusApplicationInfo.IsOfflineViewer)
      {
        var stitchingSettingsViewModel = new StitchingSettingsViewModel();
        var stitchingSettingsView = new StitchingSettingsView {DataContext = stitchingSettingsViewModel};
        uiPopulationService.AddControl(new SettingsTabControlPlugin(stitchingSettingsView, Guid.Empty,
          "SettingsTab.Stitching", stitchingSettingsViewModel));
      }

      if (MapsServices.GetService<ILicenseService>().IsInternal)
      {
        var internalSettings = new InternalSettingsView();
        var internalSettingsViewModel =
          new InternalSettingsViewModel(MapsServices.GetService<IConfigurationProvider>().CurrentVersionAppDataFullPath,
            MapsServices.GetService<IConfigurationService>());
        internalSettings.DataContext = internalSettingsViewModel;
        uiPopulationService.AddControl(new SettingsTabControlPlugin(internalSettings, Guid.Empty,
          "SettingsTab.Internal", internalSettingsViewModel));
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only a call with disposing true disposes the view model and clears it; the finalizer path
    /// touches no managed objects.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        viewModel?.Dispose();
        viewModel = null;
      }
    }

    ~MainWindowView()
    {
      Dispose(false);
    }

    private IViewLookupService viewLookupService => MapsServices.GetService<IViewLookupService>();

    /// <summary>
    /// Maps each dialog view-model type to a factory that creates its control, so the dialog
    /// service can show a view model by building the registered view. MetadataViewerWindowViewModel
    /// is registered as a dialog view, because its view is a window and not embedded content.
    /// </summary>
    private void RegisterViews()
    {
      viewLookupService.RegisterView<SelectImageSeriesViewModel>(() => new SelectImageSeriesControl());
      viewLookupService.RegisterView<PresentationModeViewModel>(() => new PresentationModeView());
      viewLookupService.RegisterView<OpenProjectViewModel>(() => new OpenProjectView());
      viewLookupService.RegisterView<ImportProjectViewModel>(() => new ImportProjectView());
      viewLookupService.RegisterView<ProjectPropertiesViewModel>(() => new ProjectPropertiesView());
      viewLookupService.RegisterView<ZPlaneSelectViewModel>(() => new ZPlaneSelectView());
      viewLookupService.RegisterView<SaveImageSelectionViewModel>(() => new SaveImageSelectionView());
      viewLookupService.RegisterView<CreateAnnotationViewModel>(() => new CreateAnnotationView());
      viewLookupService.RegisterView<StitchingOptionsViewModel>(() => new StitchingOptionsView());
      viewLookupService.RegisterView<AlignmentQuestionViewModel>(() => new AlignmentQuestionView());
      viewLookupService.RegisterView<DuplicateProjectViewModel>(() => new DuplicateProjectView());
      viewLookupService.RegisterView<TileSetTemplatesViewModel>(() => new TileSetTemplatesEditControl());
      viewLookupService.RegisterView<CreateTileSetTemplateViewModel>(() => new CreateTileSetTemplateControl());
      viewLookupService.RegisterView<SettingsViewModel>(() => new SettingsView());
      viewLookupService.RegisterView<WorkflowSelectionDialogViewModel>(() => new WorkflowSelectionDialog());
      viewLookupService.RegisterView<LayerGroupsViewModel>(() => new LayerGroupsView());
      viewLookupService.RegisterView<MipViewModel>(() => new MipOptionsView());
      viewLookupService.RegisterView<MultiChannelDialogViewModel>(() => new MultiChannelDialogView());
      viewLookupService.RegisterView<RegistrationDialogViewModel>(() => new RegistrationDialogView());
      viewLookupService.RegisterDialogView<MetadataViewerWindowViewModel>(() => new MetadataViewerWindow());
      viewLookupService.RegisterView<ShowMetadataButtonViewModel>(() => new ShowMetadataButton());
      viewLookupService.RegisterView<EdsElementsSelectionViewModel>(() => new EdsElementsSelectionView());
      viewLookupService.RegisterView<EdsElementColorSelectionViewModel>(() => new EdsElementColorSelectionView());
    }

    /// <summary>
    /// Both updates are posted through the dispatcher service and run later on the UI thread. A
    /// null project sets the name text to null, which leaves the project name empty.
    /// </summary>
    private void ProjectManager_ProjectLoadEnd(object sender, ProjectLoadEndEventArgs e)
    {
      dispatcherService.BeginInvoke((Action) (() => UpdateViewerDockPanel()));
      dispatcherService.BeginInvoke((Action) (() => ProjectName.Text = e.Project?.Name));
    }

    /// <summary>
    /// Any result other than OK maps to Ignore, so the caller always gets a Solution back.
    /// </summary>
    private void ShowDuplicateProjectDialog(DuplicateProjectEventArgs e)
    {
      var dialogViewModel = new DuplicateProjectViewModel(e.FromSameLocation);
      if (dialogService.ShowCustomContentDialog("Duplicate Project", dialogViewModel, ButtonPreset.OkCancel,
        HorizontalAlignment.Right) == Result.Ok)
      {
        e.Solution = dialogViewModel.Solution;
      }
      else
      {
        e.Solution = DuplicateProjectSolution.Ignore;
      }
    }

    private void ChangeWorkflowPanelSizeRequested(object sender, ChangeWorkflowPanelSizeEventArgs e)
    {
      ChangeWorkflowPanelSize(e.Size);
    }

    private void ChangeWorkflowStepperSizeRequested(object sender, ChangeSteppersSizeEventArgs e)
    {
      ChangeWorkflowStepperSize(e.Size);
    }

    /// <summary>
    /// The change is posted to the application dispatcher, so it can be requested from any thread
    /// but takes effect only after this method returns. InitialState and Expanded share one layout:
    /// the panel goes in column 4, and the viewer column gets four star shares for each one the
    /// workflow column gets. The only difference is that the splitter stays hidden in the initial
    /// state. Full spans the panel over columns 2 to 6 and hides the viewer; any other value does
    /// nothing.
    /// </summary>
    public void ChangeWorkflowPanelSize(RequestedWorkflowPanelSize size)
    {
      postInMainThread(() =>
      {
        switch (size)
        {
          case RequestedWorkflowPanelSize.InitialState:
          case RequestedWorkflowPanelSize.Expanded:
            WorkflowPanelHolder.SetValue(Grid.ColumnProperty, 4);
            WorkflowPanelHolder.SetValue(Grid.ColumnSpanProperty, 1);
            ViewerDockPanel.Visibility = Visibility.Visible;
            WorkflowPanelSplitter.Visibility = size == RequestedWorkflowPanelSize.InitialState
              ? Visibility.Collapsed
              : Visibility.Visible;
            ViewerDockPanelColumn.Width = new GridLength(4, GridUnitType.Star);
            WorkflowPanelColumn.Width = new GridLength(1, GridUnitType.Star);
            break;
          case RequestedWorkflowPanelSize.Full:
            WorkflowPanelHolder.SetValue(Grid.ColumnProperty, 2);
            WorkflowPanelHolder.SetValue(Grid.ColumnSpanProperty, 5);
            ViewerDockPanel.Visibility = Visibility.Collapsed;
            WorkflowPanelSplitter.Visibility = Visibility.Collapsed;
            break;
          default:
            break;
        }
      });
    }

    /// <summary>
    /// Also posted to the application dispatcher. InitialState gives the stepper row zero height
    /// and lets the viewer span both rows. Minimal sizes the row to its content, keeps the viewer
    /// in the top row, and spans the controller over columns 2 to 4, or 0 to 4 when the left panel
    /// is hidden. Large keeps the controller in column 4 alone; UpdateViewerDockPanel recognizes
    /// this case by its span of 1 and leaves the controller in place.
    /// </summary>
    public void ChangeWorkflowStepperSize(RequestedWorkflowStepperSize size)
    {
      postInMainThread(() =>
      {
        switch (size)
        {
          case RequestedWorkflowStepperSize.InitialState:
            WorkflowControllerRow.Height = new GridLength(0, GridUnitType.Pixel);
            Grid.SetRowSpan(ViewerDockPanel, 2);
            Grid.SetColumn(workflowControllerExpanded, 2);
            Grid.SetColumnSpan(workflowControllerExpanded, 3);
            break;
          case RequestedWorkflowStepperSize.Minimal:
            WorkflowControllerRow.Height = new GridLength(1, GridUnitType.Auto);
            Grid.SetRowSpan(ViewerDockPanel, 1);
            Grid.SetColumn(workflowControllerExpanded, ShowLeftPanelButton.IsChecked.Value ? 2 : 0);
            Grid.SetColumnSpan(workflowControllerExpanded, ShowLeftPanelButton.IsChecked.Value ? 3 : 5);
            break;
          case RequestedWorkflowStepperSize.Large:
            WorkflowControllerRow.Height = new GridLength(1, GridUnitType.Auto);
            Grid.SetRowSpan(ViewerDockPanel, 2);
            Grid.SetColumn(workflowControllerExpanded, 4);
            Grid.SetColumnSpan(workflowControllerExpanded, 1);
            break;
          default:
            break;
        }
      });
    }

    private void WorkflowEnded(object sender, EventArgs eventArgs)
    {
      // Selection is blocked while a workflow runs, so no other workflow can be picked, and it is
      // allowed again once the workflow ends.
      WorkflowSelectionControl.IsEnabled = true;
      UpdateViewerDockPanel();
    }

    private void WorkflowStarted(object sender, EventArgs eventArgs)
    {
      WorkflowSelectionControl.IsEnabled = false;
      UpdateViewerDockPanel();
    }

    private void ViewerSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(IViewerSettings.InputsProfile))
      {
        UpdateCurrentInputProfile();
      }
    }

    /// <summary>
    /// The profile is applied only when the loaded input settings contain it; an unknown profile
    /// name leaves the current bindings as they are.
    /// </summary>
    private void UpdateCurrentInputProfile()
    {
      var selectedInputProfile = configurationService.GetSettings<IViewerSettings>().InputsProfile;
      if (inputSettings != null && inputSettings.StandardInputs.ContainsKey(selectedInputProfile))
      {
        SetupHotkeys(inputSettings.StandardInputs[selectedInputProfile]);
      }
    }

    /// <summary>
    /// Shows the app-starting cursor while the pyramid manager is busy or the stage is moving; once
    /// both are false, the override is set to null and the normal cursor returns.
    /// Mouse.OverrideCursor applies to the whole application.
    /// </summary>
    private void ActionToolBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(MainWindowViewModel.ActionToolBoxViewModel.IsPyramidManagerBusy) ||
          e.PropertyName == nameof(MainWindowViewModel.ActionToolBoxViewModel.IsStageMoving))
      {
        var targetCursor = viewModel.ActionToolBoxViewModel.IsPyramidManagerBusy
          ? Cursors.AppStarting
          : viewModel.ActionToolBoxViewModel.IsStageMoving
            ? Cursors.AppStarting
            : null;

        dispatcherService.BeginInvoke((Action) (() => { Mouse.OverrideCursor = targetCursor; }));
      }
    }

    /// <summary>
    /// Applies the language settings before the view model becomes the DataContext, so bindings
    /// resolve only after the window has loaded. OnMainWindowLoaded is queued at Normal priority
    /// and runs after this handler returns. If any step in the try block fails, a message is shown,
    /// the error is logged and the window closes; the dock-panel update still runs afterwards.
    /// </summary>
    public override void Window_Loaded(object sender, RoutedEventArgs rea)
    {
      base.Window_Loaded(sender, rea);

      // Get translation settings and update translation library
      var translationModel = new TranslationViewModel();
      translationModel.SetLanguage(configurationService.GetSettings<ILanguageSettings>().Language);
      translationModel.HotKeysEnabled = configurationService.GetSettings<ILanguageSettings>().HotKeysEnabled;
      translationModel.EditTranslationsEnabled = configurationService.GetSettings<ILanguageSettings>()
        .EditTranslationsEnabled;

      try
      {
        DataContext = viewModel;
        UpdateLayout(); //Force alignment panel to update so it doesn't crash.

        Dispatcher.BeginInvoke(new VoidDelegate(OnMainWindowLoaded), DispatcherPriority.Normal);

        if (FindName("menuBar") is Menu menu)
        {
          PerseusMenuProcessor.ProcessMenu(menu);
        }

        // If the layer tree or its items presenter is missing, the resulting exception is caught
        // below, so startup is reported as failed and the window closes.
        treeViewLayers = this.FindChild<MultiSelectTreeView>("treeViewLayers");
        var tviGrid = treeViewLayers.FindChild<ItemsPresenter>(string.Empty);
        tviGrid.SizeChanged += LayerTreeExpanderContent_SizeChanged;
      }
      catch (Exception ex)
      {
        MessageBoxDialog.Show(this, ex.Message, "Startup Exception", ButtonPreset.OkOnly, DialogIcon.Information);
        Log.Error("Exception in main window startup.", ex);
        Close();
      }

      UpdateViewerDockPanel();
    }

    /// <summary>
    /// When raised off the UI thread, it calls itself again through a synchronous Invoke, so the
    /// caller blocks until the user closes the modal prompt this window owns.
    /// </summary>
    private void ViewModelBase_FiducialPrompt(object sender, FiducialPromptEventArgs e)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new EventHandler<FiducialPromptEventArgs>(ViewModelBase_FiducialPrompt), sender, e);
      }
      else
      {
        var fiducialPrompt = new FiducialPrompt(e.RetryPrompt, e.InfoText);

        fiducialPrompt.DataContext = e.FiducialViewModel;
        fiducialPrompt.Owner = this;
        fiducialPrompt.ShowDialog();
      }
    }

    private void OnMainWindowLoaded()
    {
      viewModel.MainWindowLoaded();
    }

    /// <summary>
    /// Clears every input binding on the window first, so switching profiles replaces the old
    /// gestures instead of adding to them; any other window-level bindings are removed as well. The
    /// log-viewer shortcut is bound only outside the offline viewer.
    /// </summary>
    private void SetupHotkeys(InputsProfile currentInputProfile)
    {
      InputBindings.Clear();
      InputsHelper.BindCommandGesture(InputBindings, viewModel.ActionToolBoxViewModel.CenterViewCommand,
        currentInputProfile.CenterLayerView);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.ActionToolBoxViewModel.ToggleGridLinesCommand,
        currentInputProfile.ToggleGridLines);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.MainMenuViewModel.OpenProjectFolderCommand,
        currentInputProfile.OpenProjectFolder);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.ShowHelpCommand, currentInputProfile.OpenUserGuide);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.MainMenuViewModel.SaveScreenshotCommand,
        currentInputProfile.SaveScreenshot);
      InputsHelper.BindCommandGesture(InputBindings,
        viewModel.ActionToolBoxViewModel.ToggleHideAllAnnotationsCommand, currentInputProfile.HideAllAnnotations);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.ActionToolBoxViewModel.ResetViewCommand,
        currentInputProfile.ViewAll);
      InputsHelper.BindCommandGesture(InputBindings, viewModel.LayerControlViewModel.DeselectItemsCommand,
        currentInputProfile.SelectNone);

      if (!viewModel.IsOfflineViewer)
      {
        InputsHelper.BindCommandGesture(InputBindings,
          viewModel.ActionToolBoxViewModel.LaunchLogViewerCommand, currentInputProfile.OpenLogs);
      }
    }

    /// <summary>
    /// Any result other than OK, including closing the dialog, is reported as Cancel.
    /// </summary>
    private void ViewModelBase_StitchingOptionsPrompted(object sender,
      ViewModelBase.ShowStitchingOptionsEventArgs e)
    {
      if (dialogService.ShowCustomContentDialog("Stitching Job Options", e.ViewModel, true) == Result.Ok)
      {
        e.PromptResult = PromptResult.Accepted;
      }
      else
      {
        e.PromptResult = PromptResult.Cancel;
      }
    }

    /// <summary>
    /// The dialog gets no preset buttons. Its OK button runs the view model's OKCommand and its
    /// Cancel button runs the dialog's own cancel, so the outcome is read from the view model's
    /// Result and not from the dialog.
    /// </summary>
    private void ViewModelBase_CreateAnnotationPrompted(object sender,
      ViewModelBase.CreateAnnotationEventArgs e)
    {
      var dialog = MapsServices.GetService<IDialogFactoryService>().
        CreateCustomContentDialog(e.ViewModel.DialogTitle, e.ViewModel, ButtonPreset.None, HorizontalAlignment.Center);
      dialog.AddCustomButton("OK", e.ViewModel.OKCommand, true, false, true, null,
        "MapsUIMapsUIIdentifiersDialogOkButton");
      dialog.AddCustomButton("Cancel", dialog.CancelCommand, true, true, true, null,
        "MapsUIMapsUIIdentifiersDialogCancelButton");
      dialogService.ShowCustomDialog(dialog);

      if (e.ViewModel.Result == Result.Ok)
      {
        e.PromptResult = PromptResult.Accepted;
      }
      else
      {
        e.PromptResult = PromptResult.Cancel;
      }
    }

    /// <summary>
    /// Any result other than OK is reported as Cancel, the same as the Z-plane prompt below.
    /// </summary>
    private void ViewModelBase_MipOptionsPrompted(object sender, ViewModelBase.MipOptionsEventArgs e)
    {
      if (dialogService.ShowCustomContentDialog("MIP Creating Options", e.ViewModel, ButtonPreset.OkCancel,
        HorizontalAlignment.Center) == Result.Ok)
      {
        e.PromptResult = PromptResult.Accepted;
      }
      else
      {
        e.PromptResult = PromptResult.Cancel;
      }
    }

    private void ViewModelBase_ZPlaneSelectDialogPrompted(object sender, ViewModelBase.ZPlaneSelectEventArgs e)
    {
      if (dialogService.ShowCustomContentDialog("Select Z Plane", e.ViewModel, ButtonPreset.OkCancel,
        HorizontalAlignment.Center) == Result.Ok)
      {
        e.PromptResult = PromptResult.Accepted;
      }
      else
      {
        e.PromptResult = PromptResult.Cancel;
      }
    }

    /// <summary>
    /// Raises the mini viewer's minimum width to the default panel width and forces a layout pass,
    /// so the new size applies at once.
    /// </summary>
    public void UpdateTileAlignmentViewerSize()
    {
      MiniViewer.MinWidth = defaultWorkflowPanelWidth;
      UpdateLayout();
    }

    /// <summary>
    /// When called off the UI thread, it re-invokes itself synchronously on the dispatcher and
    /// returns. Checking the right-panel toggle opens the panel; a toggle whose value is null
    /// counts as unchecked.
    /// </summary>
    public void OpenAlignmentWindow()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new VoidDelegate(OpenAlignmentWindow), DispatcherPriority.Normal);
        return;
      }

      if (!ShowRightPanelButton.IsChecked.GetValueOrDefault())
      {
        ShowRightPanelButton.IsChecked = true;
      }
    }

    /// <summary>
    /// Setting the alignment column to Auto lets it shrink to its content, and UpdateLayout applies
    /// the change at once.
    /// </summary>
    public void CloseAlignmentPanel()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new VoidDelegate(CloseAlignmentPanel), DispatcherPriority.Normal);
        return;
      }

      CollapsableImageAlignmentColumn.Width = GridLength.Auto;
      UpdateLayout();
    }

    // The Z-stack and manual-alignment layouts hide the main viewer and show the mini viewer.
    private ViewerControl ShownViewer => ViewerControl.IsVisible ? ViewerControl : MiniViewerControl;

    private void ViewModelBase_ScreenshotRequested(object sender, ScreenshotRequestEventArgs e)
    {
      // WPF reports zero actual size for elements that have not been laid out or are collapsed, so
      // the user is warned and Bitmap is left unset.
      if (ShownViewer.ActualWidth <= 0 || ShownViewer.ActualHeight <= 0)
      {
        MessageBoxDialog.Show(this, "The canvas is not viewable so no screenshot will be taken.", "No Screenshot",
          ButtonPreset.OkOnly, DialogIcon.Warning);
        return;
      }

      // The raiser finds Bitmap still unset whenever the viewer is not visible.
      if (ShownViewer.IsVisible)
      {
        e.Bitmap = ShownViewer.TakeScreenshot();
      }
    }

    /// <summary>
    /// Does nothing when neither viewer is visible. The PflScaleTiff format is saved from the
    /// viewer by the area saver; every other format goes through the tiled saver. Run is called
    /// last, after all handlers are attached, so the Started and Finished events are not missed.
    /// </summary>
    private void ViewModelBase_RequestSaveSelection(object sender, SaveSelectionRequestEventArgs args)
    {
      if (ShownViewer.IsVisible)
      {
        BackgroundProcess saver;
        if (args.FileFormat == ImageFormat.PflScaleTiff)
        {
          saver = new AreaSelectionTiffSaver(ShownViewer, args);
        }
        else
        {
          saver = CreateTileTiffSaver(args);
        }

        var saveDialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog("Save",
          "Saving to " + Path.GetFileName(args.Filename));
        // Cancelling the progress dialog cancels the saver. The dialog opens when the saver starts
        // and closes when it finishes; the file is reported saved only when it was written.
        saveDialog.CancellationToken.Register(() => saver.Cancel());

        saver.Started += (e, o) => { saveDialog.ShowDialog(); };
        saver.ProgressChanged +=
          (s, e) => saveDialog.Content.Progress = e.ProgressPercentage;
        saver.Finished += (e, o) =>
        {
          saveDialog.Close();
          // An error takes precedence. A cancelled save without an error shows nothing, and only a
          // save that was neither failed nor cancelled reports the file.
          if (o.Error != null)
          {
            dialogService.ShowMessage("Save", "The image could not be saved: " + o.Error.Message, ButtonPreset.OkOnly,
              DialogIcon.Error);
          }
          else if (!o.Cancelled)
          {
            viewModel.MainMenuViewModel.ShowImageSavedNotification(args.Filename);
          }
        };

        saver.Run();
      }
    }

    private BackgroundProcess CreateTileTiffSaver(SaveSelectionRequestEventArgs args)
    {
      // The output is written in 512 by 512 pixel tiles; a 4096 by 2048 target, for example,
      // covers 8 by 4 tiles of this size. The last argument to EnumerateSelection is the inverse
      // of AddScaleBar.
      var tileSize = new System.Drawing.Size(512, 512);
      var enumerator = ShownViewer.EnumerateSelection(args.Area, args.Filename, args.TargetSize, tileSize,
        !args.AddScaleBar);
      // Builds a transform that maps the selected stage area onto the target size, keeping the
      // current viewer's StageR. The final DPI is derived from this transform.
      var newTransform =
        ViewportTransform.CreateFromStageArea(args.Area.Location, args.Area.Size, args.Area.ViewerRotation,
          ShownViewer.ViewportTransform.StageR, args.TargetSize);
      var finalDpi = ShownViewer.ConvertViewToStageDpi(args.TargetSize, newTransform);
      return new AreaSelectionTiledTiffSaver(enumerator, tileSize, args.TargetSize, finalDpi, args.Filename);
    }

    /// <summary>
    /// Converts the stage position and region size to meters and captures the region from the main
    /// viewer on the UI thread, using a synchronous Invoke when called from another thread. The
    /// service is notified on the caller's thread only after the capture has finished.
    /// </summary>
    private void CreateImageFromViewerRegionRequested(object sender, ViewerImageCreationEventArgs creationArgs)
    {
      var stagePosInMeters = new PointD(creationArgs.StagePosition.X.Value.Meters,
        creationArgs.StagePosition.Y.Value.Meters);
      System.Drawing.Bitmap image = null;

      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new VoidDelegate(() =>
        {
          image = ViewerControl.GetSelection(stagePosInMeters,
            new SizeLength(creationArgs.RegionSize.Width.Meters, creationArgs.RegionSize.Height.Meters, LinearUnit.Meters),
            creationArgs.ViewerRotation.ToRendarioType(), creationArgs.TargetImageSize,
            true);
        }), DispatcherPriority.Normal);
      }
      else
      {
        image = ViewerControl.GetSelection(stagePosInMeters,
          new SizeLength(creationArgs.RegionSize.Width.Meters, creationArgs.RegionSize.Height.Meters, LinearUnit.Meters),
          creationArgs.ViewerRotation.ToRendarioType(), creationArgs.TargetImageSize,
          true);
      }

      viewerInteractionService.NotifyImageCreationComplete(image);
    }

    /// <summary>
    /// Repackages the requested area as drag data and reports it as a completed area selection. Any
    /// failure is logged and shown through ShowUnhandledException, which also shuts the application
    /// down if this window is not both loaded and visible.
    /// </summary>
    private void ViewModelBaseOnRequestImageFromRegion(object sender, RequestImageFromRegionEventArgs args)
    {
      try
      {
        var windowData = new ViewerDragData(args.Area.Location.X,
          args.Area.Location.Y,
          args.Area.Size.Width.ToBaseType(),
          args.Area.Size.Height.ToBaseType(),
          args.Area.ViewerRotation.ToBaseType());
        var selectionDetails = new AreaSelectionDetails(windowData, args.TargetSize);
        viewerInteractionService.NotifyAreaSelectionComplete(selectionDetails);
      }
      catch (Exception ex)
      {
        Log.Error("Error creating image from selected region. " + ex, ex);
        ShowUnhandledException("Error creating image from selected region: " + ex.Message);
      }
    }

    /// <summary>
    /// Exception objects that are not CLR exceptions cannot be passed to HandleUnhandledException,
    /// so they are logged and shown as text. The outer catch keeps this handler from throwing back
    /// into the runtime.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      try
      {
        Log.Warning("Received UnhandledException from:" + sender);

        var exc = e.ExceptionObject as Exception;
        if (exc != null)
        {
          HandleUnhandledException(exc);
        }
        else
        {
          try
          {
            Log.Info("CurrentDomain_UnhandledException caught, non-CLR Exception: " + e.ExceptionObject);
          }
          catch (Exception)
          {
          } // If we failed to log, there is nothing else we can do here.

          ShowUnhandledException("Unhandled exception: " + e.ExceptionObject);
        }
      }
      catch (Exception exc)
      {
        try
        {
          Log.Error(string.Format(
            "CurrentDomain_UnhandledException caught an Exception while handling an exception: \n\n{0}\n\n{1}",
            exc, e.ExceptionObject));
        }
        catch (Exception)
        {
        } // If we failed to log, there is nothing else we can do here.
      }
    }

    /// <summary>
    /// Marking the exception handled lets the dispatcher keep running. It is marked only when
    /// HandleUnhandledException returned without throwing.
    /// </summary>
    private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      try
      {
        Log.Warning("Received DispatcherUnhandledException from:" + sender);
        HandleUnhandledException(e.Exception);
        e.Handled = true;
      }
      catch (Exception exc)
      {
        try
        {
          Log.Error(string.Format(
            "Current_DispatcherUnhandledException caught an Exception while handling an exception: \n\n{0}\n\n{1}",
            exc, e.Exception));
        }
        catch (Exception)
        {
        } // If we failed to log, there is nothing else we can do here.
      }
    }

    /// <summary>
    /// When called off the UI thread, it re-runs itself on the dispatcher through a synchronous
    /// Invoke. On the UI thread it logs the error and picks one of two paths: exhaustion of
    /// window-manager handles stops all jobs and closes the application, and every other error is
    /// shown to the user.
    /// </summary>
    private async void HandleUnhandledException(Exception ex)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new VoidDelegate(() => { HandleUnhandledException(ex); }), DispatcherPriority.Normal);
      }
      else
      {
        try
        {
          Log.Error("Unhandled Exception.", ex);
        }
        catch
        {
        }

        // Recognized by the text of its message; any other Win32Exception takes the general path
        // below.
        if (ex is System.ComponentModel.Win32Exception && ex.Message.Contains(
          "The current process has used all of its system allowance of handles for Window Manager objects"))
        {
          var message =
            "Maps encountered an unexpected error. Maps will stop all jobs and close. \n" +
            "You can generate manually a bug report after restart.";
          try
          {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
          }
          catch (System.ComponentModel.Win32Exception w32ex)
          {
            Log.Error("Failed to display error message due to a Win32Exception.", w32ex);
          }
          finally
          {
            // The stop request runs in finally, so jobs are stopped and Maps closes whether or not
            // the message box could be shown.
            await viewModel.RequestForStopAsync();
            AppClose();
          }
        }
        else
        {
          ShowUnhandledException(ex.Message);
        }
      }
    }

    /// <summary>
    /// The owner is computed only to decide whether to shut down. If this window is not both loaded
    /// and visible, for example after a startup failure, the application exits with the
    /// unknown-startup-error code once the message is shown. Before Initialize has stored
    /// dialogService, a plain message box is used instead.
    /// </summary>
    private void ShowUnhandledException(string message)
    {
      Window owner = null;
      if (IsLoaded && IsVisible)
      {
        owner = this;
      }

      if (dialogService != null)
      {
        dialogService.ShowUnexpectedError(message, null, true);
      }
      else
      {
        MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }

      if (owner == null)
      {
        Application.Current.Shutdown(App.ExitCodes.UnknownStartupError);
      }
    }

    /// <summary>
    /// Ignored while Window_Closing is running. Otherwise it marks the close as requested by the
    /// code, so the quit check is skipped.
    /// </summary>
    private void AppClose()
    {
      if (!windowClosing)
      {
        appRequestedClose = true;
        Close();
      }
    }

    /// <summary>
    /// Saves the window position, then asks the main menu to quit when the user started the close;
    /// a false answer cancels it. When the close goes ahead, it reverses the menu processing,
    /// closes the microscope window and disposes the view model and the viewer. When it is
    /// cancelled, the close button disabled in UUIWindowClose is enabled again. The flag is cleared
    /// on either path.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      windowClosing = true;
      if (viewModel != null)
      {
        viewModel.LastWindowPosition = new Point(Left, Top);
        if (!appRequestedClose && !viewModel.MainMenuViewModel.Quit())
        {
          e.Cancel = true;
        }
      }

      if (!e.Cancel)
      {
        if (FindName("menuBar") is Menu menu)
        {
          PerseusMenuProcessor.UnprocessMenu(menu);
        }

        if (microscopeControls != null)
        {
          microscopeControls.Close();
          microscopeControls = null;
        }

        viewModel?.Dispose();
        ViewerControl?.Dispose();
      }
      else
      {
        //Allow the close button to be used again if the window doesn't close.
        var closeButton = Template.FindName("PART_WindowClose", this) as Button;
        if (closeButton != null)
        {
          closeButton.IsEnabled = true;
        }
      }

      windowClosing = false;
    }

    private void aboutMenu_Click(object sender, RoutedEventArgs e)
    {
      var aboutDialog = new AboutDialog
        {DataContext = viewModel.AboutViewModel, Owner = this};
      aboutDialog.ShowDialog();
    }

    /// <summary>
    /// The dialog opens only when the view model reports that a license can be shown; otherwise an
    /// information message is shown instead.
    /// </summary>
    private void licenseTermsMenu_Click(object sender, RoutedEventArgs e)
    {
      var licenseTermsDialog = new LicenseTermsDialog
        {DataContext = viewModel.LicenseTermsViewModel, Owner = this};

      if (viewModel.LicenseTermsViewModel.CanShowLicense)
        licenseTermsDialog.ShowDialog();
      else
        dialogService.ShowMessage("EULA Not Found", "EULA file does not exist in the install location.",
          ButtonPreset.OkOnly, DialogIcon.Information);
    }

    /// <summary>
    /// Refuses tile layers whose X and Y overlaps are not both positive. The dialog preselects the
    /// layer's reference channel and the stitching preset. On OK, the channel index becomes the
    /// position of the chosen channel in ChannelDefinitions, and the job is queued with the chosen
    /// profile; cancelling queues nothing.
    /// </summary>
    public void ShowRegistrationDialog(TileLayer currentTileLayer)
    {
      var stitchingSettings =
        MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();
      var registrationService = MapsServices.GetService<IRegistrationService>();
      var currentChannelIndex = currentTileLayer.ReferenceChannelIndex;
      var defaultProfile = stitchingSettings.StitchingPreset;

      if (!registrationService.IsPositiveOverlaps(currentTileLayer))
      {
        dialogService.ShowMessage("Tile registration",
          "Tile registration job cannot be queued for " + currentTileLayer.DisplayName + "." +
          Environment.NewLine +
          "Tile registration is only allowed for tile sets with positive Overlap X and Overlap Y.",
          ButtonPreset.OkOnly, DialogIcon.Error);
        return;
      }

      var registrationDialogViewModel =
        new RegistrationDialogViewModel(
          "Re-running registration on " + currentTileLayer.DisplayName +
          " tile layer will replace the current registration." +
          Environment.NewLine + "Do you want to queue registration job?",
          currentTileLayer.ChannelDefinitions.ToList(), currentChannelIndex,
          stitchingSettings.StitchingProfiles,
          defaultProfile);

      var steppedDialog =
        MapsServices.GetService<IDialogFactoryService>().CreateCustomContentDialog(
          "Tile Registration - Define Parameters",
          registrationDialogViewModel,
          ButtonPreset.DecisionButtons, HorizontalAlignment.Right);
      steppedDialog.AddCustomButton("Queue job", steppedDialog.OkCommand, true, false, true,
        "Add registration job",
        "MapsUIMapsUIIdentifiersDialogQueueJobButton");
      steppedDialog.AddCustomButton("Cancel", steppedDialog.CancelCommand, false, true, true,
        "Cancel registration",
        "MapsUIMapsUIIdentifiersDialogCancelButton");

      dialogService.ShowCustomDialog(steppedDialog);

      if (steppedDialog.Result == Result.Ok)
      {
        currentChannelIndex =
          currentTileLayer.ChannelDefinitions.IndexOf(registrationDialogViewModel
            .SelectedChannel);
        defaultProfile = registrationDialogViewModel.SelectedProfile;
      }
      else
      {
        return; // User cancel.
      }

      registrationService.QueueRegistrationTiles(currentTileLayer, defaultProfile, currentChannelIndex);
    }

    /// <summary>
    /// The local viewModel hides the field. The last argument depends on whether a project is
    /// currently open.
    /// </summary>
    public void ShowOpenProject(object requestingViewModel)
    {
      var viewModel = (OpenProjectViewModel) requestingViewModel;
      dialogService.ShowCustomContentDialog(viewModel.WindowCaption, viewModel, projectService.CurrentProject != null);
    }

    /// <summary>
    /// A null requester gets a freshly created view model. The window is modal, owned by this
    /// window and kept off the taskbar.
    /// </summary>
    public void ShowNewProjectDialog(object requestingViewModel)
    {
      var viewModel = (NewProjectViewModel) requestingViewModel ??
                      NewProjectViewModel.CreateNewProjectViewModel();
      var newProjectDialog = new NewProjectWindow { DataContext = viewModel, Owner = this, ShowInTaskbar = false };
      newProjectDialog.ShowDialog();
    }

    public void ShowUserHelpDialog(object dataContext)
    {
      // Opened without blocking, unlike the other dialogs here, so the user can keep working while
      // the help window stays open.
      var userHelpWindow = new UserHelpWindow {DataContext = dataContext, Owner = this};
      userHelpWindow.Show();
    }

    public void ShowImportProjectDialog(object requestingViewModel)
    {
      var viewModel = (ImportProjectViewModel) requestingViewModel ??
                      ImportProjectViewModel.CreateImportProjectViewModel();
      dialogService.ShowCustomContentDialog("Import Project", viewModel, projectService.CurrentProject != null);
    }

    public void ShowProjectProperties()
    {
      dialogService.ShowCustomContentDialog("ProjectPropertiesView.Title", viewModel.ProjectPropertiesViewModel,
        true);
    }

    public void ShowFiducialList()
    {
    }

    /// <summary>
    /// WPF rejects as Owner a window that has never been shown, so an owner is set only when this
    /// window is loaded and visible; this lets a bug report open during startup failures.
    /// </summary>
    public void ShowBugReport(object requestingViewModel)
    {
      Window owner = null;
      if (IsLoaded && IsVisible)
      {
        owner = this;
      }

      var window = new BugReportWindow {DataContext = requestingViewModel, Owner = owner};
      window.ShowDialog();
    }

    /// <summary>
    /// The list is refreshed before each showing. A group is returned only when the dialog was
    /// accepted and an item is selected; otherwise the result is null.
    /// </summary>
    private void ViewModelBase_RequestSelectLayerGroup(object sender, SelectLayerGroupEventArgs args)
    {
      viewModel.LayerGroupsViewModel.Refresh();
      dialogService.ShowCustomContentDialog("Select LayerGroup", viewModel.LayerGroupsViewModel, true);
      if (viewModel.LayerGroupsViewModel.Accepted && viewModel.LayerGroupsViewModel.SelectedItem != null)
        args.SelectedLayerGroup = viewModel.LayerGroupsViewModel.SelectedItem.LayerGroup;
      else
        args.SelectedLayerGroup = null;
    }

    /// <summary>
    /// Only presses whose original source has the sender as its direct logical parent are
    /// swallowed; presses on deeper children pass through.
    /// </summary>
    private void OnPreviewMouseDown(object sender, MouseEventArgs e)
    {
      var fe = e.OriginalSource as FrameworkElement;
      if (fe != null && Equals(fe.Parent, sender))
      {
        OnMouseDown(sender, e);
      }
    }

    private void OnMouseDown(object sender, MouseEventArgs e)
    {
      // This is intentionally left empty to prevent these events from arriving at the viewer control.
      e.Handled = true;
    }

    private void PanelsToggleButtons_Click(object sender, RoutedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    private void RightPanelToggleButtons_Click(object sender, RoutedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    /// <summary>
    /// Places the viewer by column. With the workflow panel visible, the viewer takes column 2
    /// alone when the left panel is shown, or columns 0 to 2 otherwise; the stepper follows unless
    /// its span is 1, which marks the Large layout. With the workflow panel hidden, the viewer also
    /// covers the workflow columns. For example, with both side panels hidden it spans columns 0 to
    /// 5, and with the right panel shown it spans 0 to 4.
    /// </summary>
    private void UpdateViewerDockPanel()
    {
      if (WorkflowPanelHolder.Visibility == Visibility.Visible)
      {
        if (ShowLeftPanelButton.IsChecked.GetValueOrDefault(false))
        {
          Grid.SetColumn(ViewerDockPanel, 2);
          Grid.SetColumnSpan(ViewerDockPanel, 1);
          if (Grid.GetColumnSpan(workflowControllerExpanded) != 1)
          {
            Grid.SetColumn(workflowControllerExpanded, 2);
            Grid.SetColumnSpan(workflowControllerExpanded, 3);
          }
        }
        else
        {
          Grid.SetColumn(ViewerDockPanel, 0);
          Grid.SetColumnSpan(ViewerDockPanel, 3);
          if (Grid.GetColumnSpan(workflowControllerExpanded) != 1)
          {
            Grid.SetColumn(workflowControllerExpanded, 0);
            Grid.SetColumnSpan(workflowControllerExpanded, 5);
          }
        }
      }
      else
      {
        if (ShowLeftPanelButton.IsChecked.GetValueOrDefault(false))
        {
          Grid.SetColumn(ViewerDockPanel, 2);
          Grid.SetColumnSpan(ViewerDockPanel, ShowRightPanelButton.IsChecked.GetValueOrDefault() ? 3 : 4);
        }
        else
        {
          Grid.SetColumn(ViewerDockPanel, 0);
          Grid.SetColumnSpan(ViewerDockPanel, ShowRightPanelButton.IsChecked.GetValueOrDefault() ? 5 : 6);
        }
      }

      // Forces an immediate measure and arrange of the right panel, so it reflects the new columns
      // before the next render.
      RightPanel.UpdateLayout();
    }

    /// <summary>
    /// Queues the action on the application dispatcher without waiting, so it runs on the UI thread
    /// after the caller returns.
    /// </summary>
    private void postInMainThread(Action action)
    {
      Application.Current.Dispatcher.BeginInvoke(action);
    }

    private void GridSplitter_MouseEnter(object sender, MouseEventArgs e)
    {
      // Sets the cursor override for the whole application; leaving the splitter sets it back to
      // null.
      Mouse.OverrideCursor = Cursors.SizeNS;
    }

    private void GridSplitter_MouseLeave(object sender, MouseEventArgs e)
    {
      Mouse.OverrideCursor = null;
    }

    private void WorkflowPanelHolder_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    private void WorkflowPanelSplitter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    private void WorkflowSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    private void MicroscopePanelExpander_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    /** Fires when the TreeViewControl becomes visible. This will update the viewer docking panel. <remarks>In WPF, invisible objects return 0.0.0.0 for actual sizes!</remarks>
     */
    private void leftPanelControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Only the change to visible triggers an update; becoming hidden does nothing here.
      if (e.Property.Equals(IsVisibleProperty))
      {
        if (e.NewValue is bool)
        {
          if ((bool) e.NewValue) UpdateViewerDockPanel();
        }
      }
    }

    /** Fires when the TreeViewControl changes size. This will update the viewer docking panel.
     */
    private void leftPanelControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // Applies only to the layer-tree control while maximized. The first such resize records the
      // panel's current height as the cap, and later ones cut the panel back to it. For example, a
      // first height of 900 sets the cap to 900, and a later height of 950 is reset to 900.
      if (this.WindowState == WindowState.Maximized && Equals(sender, TreeViewLayerControl))
      {
        if (maxHeight == 0)
        {
          maxHeight = MainControlPanel.ActualHeight;
        }
        else
        {
          if (MainControlPanel.ActualHeight > maxHeight)
          {
            MainControlPanel.Height = maxHeight;
            MainControlPanel.MaxHeight = maxHeight;
          }
        }
      }

      UpdateViewerDockPanel();
    }

    private void LayerTreeExpanderContent_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateViewerDockPanel();
    }

    /// <summary>
    /// SourceInitialized is the first point at which the window has a Win32 handle, so the message
    /// hook is installed here.
    /// </summary>
    private void Window_SourceInitialized(object sender, EventArgs e)
    {
      var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
      if (source != null)
      {
        source.AddHook(WindowProc);
      }
    }

    /// <summary>
    /// For WM_COPYDATA, it decodes the message and, if quitting is currently enabled, restores a
    /// minimized window, brings it forward and loads or imports what was received; otherwise it
    /// reports that a job queue is running. Every WM_COPYDATA message is marked handled, whether or
    /// not it could be decoded. Other messages are left unhandled, and zero is always returned.
    /// </summary>
    private IntPtr WindowProc(
      IntPtr hwnd,
      int msg,
      IntPtr wParam,
      IntPtr lParam,
      ref bool handled)
    {
      if (msg == WM_COPYDATA)
      {
        if (WindowMessages.TryGetMessageFrom(hwnd, msg, wParam, lParam, ref handled, out var receivedMessage))
        {
          if (viewModel.MainMenuViewModel.QuitEnabled)
          {
            if (WindowState == WindowState.Minimized)
            {
              WindowState = WindowState.Normal;
            }

            Activate();
            ProjectHelperViewModel.LoadOrImport(receivedMessage);
          }
          else
          {
            Task.Run(() => dialogService.ShowMessage("Cannot open project",
              "Cannot open another project while job queue is running.", ButtonPreset.OkOnly,
              DialogIcon.Information));
          }
        }

        handled = true;
      }

      return IntPtr.Zero;
    }

    /// <summary>
    /// Adds an update button to the caption bar when the template provides that panel. Its bindings
    /// have no explicit source, so they resolve against the inherited DataContext: the button is
    /// shown through the converter when IsUpdateReady is set, and clicking it runs UpdateCommand.
    /// </summary>
    private void MainWindowView_OnLoaded(object sender, RoutedEventArgs e)
    {
      var captionButtonPanel = this.FindChild<StackPanel>("PART_CaptionButtonPanel");
      if (captionButtonPanel != null)
      {
        var updateButton = new Button
        {
          Content = new ContentControl
          {
            Template = (ControlTemplate) FindResource("arrow.filled.up.small"), Margin = new Thickness(-3)
          },
          Style = (Style) FindResource("UpdateButtonStyle"),
          ToolTip = "A Maps update is available"
        };

        // Bind visibility, via converter, to IsUpdateReady; bind command to UpdateCommand
        var visibilityBinding = new Binding();
        visibilityBinding.Path = new PropertyPath("IsUpdateReady");
        visibilityBinding.Mode = BindingMode.OneWay;
        visibilityBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        visibilityBinding.Converter = new VisibilityConverter();
        BindingOperations.SetBinding(updateButton, VisibilityProperty, visibilityBinding);
        var commandBinding = new Binding();
        commandBinding.Path = new PropertyPath("UpdateCommand");
        commandBinding.Mode = BindingMode.OneWay;
        commandBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        BindingOperations.SetBinding(updateButton, ButtonBase.CommandProperty, commandBinding);

        captionButtonPanel.Children.Add(updateButton);
      }
    }

    /// <summary>
    /// Dispatcher.Invoke and BeginInvoke take a Delegate, so lambdas passed to them need a concrete
    /// delegate type such as this one.
    /// </summary>
    private delegate void VoidDelegate();
  }
}
