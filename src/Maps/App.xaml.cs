using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Dialogs;
using Maps.Licensing.Providers;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.Services.PerformanceLoggingService;
using Maps.Plugins.Views.Services;
using Maps.Plugins.Views.Services.DialogFactoryService;
using Maps.Plugins.Views.Services.DialogService;
using Maps.Plugins.Views.Services.ViewLookupService;
using Maps.Properties;
using Maps.UI.Views.Utilities;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.Dialogs;
using Maps.UI.Views;
using Maps.WinProc;

namespace Maps
{
    using Plugins.Interfaces;
    using Plugins.Interfaces.Services.ViewLookupService;
    using Licensing;
using WpfTranslationLibrary;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public new static Application Current { get; private set; }
        public bool IsLaunchedByUIAutomation { get; private set; }

        /// <summary>
        /// Exit codes for use with the Environment.Exit method.
        /// </summary>
        public static class ExitCodes
        {
            /// <summary>
            /// Exit code indicating that an unknown exception was thrown
            /// during initialization.
            /// </summary>
            public const int UnknownStartupError = 1;

            /// <summary>
            /// Exit code indicating that the trial of a prerelease build has expired.
            /// </summary>
            public const int ExpiredPrereleaseTrial = -6;

            /// <summary>
            /// Exit code to use when the user declined the EULA.
            /// </summary>
            public const int UserDeclinedEula = -7;
        }

        // MapsService is a static class so static constructor is called regardless of which entry point is used
        static App()
        {
            // The logging services are registered first so that the Log.Trace calls below have a
            // target.
            Common.Services.MapsServices.Current.AddService(LoggingService.LoggingService.Instance);
            Common.Services.MapsServices.Current.AddService(new LoggingServiceAdapter());
            Log.Trace("App Start. Registering Core Services...");
            PrereleaseTrial.ReadExpirationText(typeof(App).Assembly);

            //ViewLookupService
            var viewLookupService = new ViewLookupService();
            MapsServices.Current.AddService(new PerformanceLoggingService());
            MapsServices.Current.AddService(viewLookupService);
            MapsServices.Current.AddService(new DialogFactoryService());
            MapsServices.Current.AddService(new DialogService());
            MapsServices.Current.AddService(new NotificationPopupService());
            // CoreDialogService registers its own views with this lookup service in its
            // constructor.
            MapsServices.Current.AddService(new CoreDialogService(viewLookupService));
            MapsServices.Current.AddService(new DispatcherService());

            // Both EULA view models map to the same dialog view; VerifyEula depends on these
            // registrations.
            viewLookupService.RegisterDialogView<EulaReleaseDialogViewModel>(() => new EulaDialog());
            viewLookupService.RegisterDialogView<EulaPrereleaseDialogViewModel>(() => new EulaDialog());

            //ConfigurationService
            IConfigurationService cfgService = new Rendario.Applications.Perseus.Configuration.ConfigurationService(Rendario.Applications.Perseus.App.PerseusApplicationVersionHelper.GetVersion());
            MapsServices.Current.AddService(cfgService);
            Log.Trace("App Start. Core Services registered");
        }

        private UI.ViewModels.SplashScreenViewModel splashScreenViewModel;
        private readonly Mutex installerMutex;
        private const string mutexName = "Brimerel Scientific Maps";
        private static Window splashScreen;
        private static IPerformanceLog splashScreenPerfLog;

        public App()
        {
            // The calling thread owns the mutex only when it was created here; otherwise ownership
            // is requested on a pool thread so the constructor does not block.
            installerMutex = new Mutex(true, mutexName, out var wouldCreateMutex);

            if (!wouldCreateMutex)
            {
                ThreadPool.QueueUserWorkItem((object s) => WaitForMutex());
            }
        }

        private void WaitForMutex()
        {
            try
            {
                // An abandoned mutex still grants ownership to the waiting thread, so the
                // exception is swallowed.
                installerMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }

        /// <summary>
        /// ReleaseMutex throws ApplicationException when the exiting thread does not own the mutex,
        /// for example when ownership was taken on a pool thread.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                installerMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Don't care.
                // If we really cant release it now we're GOING TO DIE ANYWAY.
            }
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            App.Current = this;
            var noSplash = false;
            var waitForAttach = false;
            var waitForOtherProcess = false;
            var notCatchAll = false;
            var doOpenProject = false;
            var offlineViewer = false;
            string projectFolderPath = string.Empty;

            foreach (var arg in Environment.GetCommandLineArgs())
            {
                switch (arg.ToLower())
                {
                    case "-nosplash":
                        {
                            noSplash = true;
                            continue;
                        }

                    case "-wait":
                        {
                            waitForAttach = true;
                            continue;
                        }

                    case "-waitforotherprocess":
                        {
                            waitForOtherProcess = true;
                            continue;
                        }

                    case "-dontcatchall":
                        {
                            notCatchAll = true;
                            continue;
                        }

                    case "-project":
                        {
                            doOpenProject = true;
                            continue;
                        }

                    case "-offlineviewer":
                        {
                            offlineViewer = true;
                            continue;
                        }

                    case "-launchedbyuiautomation":
                        {
                            IsLaunchedByUIAutomation = true;
                            Log.Trace("Startup argument launchedByUIAutomation = true");
                            continue;
                        }

                    case "-forceprereleasetrialexpiration":
                        {
                            Log.Trace("Forcing expiration of prerelease trial");
                            PrereleaseTrial.ForceExpiration();
                            continue;
                        }
                }

                // Licence arguments are consumed here so they are never treated as a project file
                // path.
                if (CommandLineInternalLicenseOptionProvider.CheckAndVerifyCommandLineArg(arg))
                {
                    continue;
                }

                // Every argument after -project, including the executable path that comes first,
                // is tried as a file path; any argument that is not an existing file cancels the
                // project open.
                if (doOpenProject && !this.TryGetProjectFolder(arg, out projectFolderPath))
                {
                    doOpenProject = false;
                }
            }

            // The project path is resolved before this point, so changing the working directory
            // does not affect it.
            if (doOpenProject)
            {
                // the project file was either a local relative path or
                // an absolute path pointing to the project folder.
                // Use the app base dir as the current working directory (CWD)
                // in order for relative paths to correctly resolve
                // (especially when processing GrabFrame commands using
                // project/acquire forms).

                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }

            // This runs after argument parsing so that -forceprereleasetrialexpiration can take
            // effect first.
            this.VerifyNotRunningExpiredPrereleaseVersion();

            UnifiedUI.Theme.UnifiedUIStyle.LoadStyle(
                 this,
                 UnifiedUI.Theme.Palettes.UnifiedUIPalettes.Metallic);
            TranslationStyles.LoadStyle(this);

            // load custom styles
            ResourceDictionary customStylesResource = new ResourceDictionary()
            {
                Source = new Uri(
                    "pack://application:,,,/Maps.UI;Component/Views/Styles/Styles/CustomStyles.xaml",
                    UriKind.Absolute)
            };

            ResourceDictionary collectedResources = new ResourceDictionary()
            {
                Source = new Uri(
                    "pack://application:,,,/Maps.Plugins.Views;Component/CollectedResources.xaml",
                    UriKind.Absolute)
            };

            this.Resources.MergedDictionaries.Add(customStylesResource);
            this.Resources.MergedDictionaries.Add(collectedResources);

            // Explicit shutdown keeps the application alive while prompts and dialogs open and
            // close before the main window exists; it switches to OnMainWindowClose once the main
            // window is set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Process otherProcess = this.FindOtherInstance();

            // In offline viewer mode a second copy is allowed to run alongside another instance.
            if (!offlineViewer && otherProcess != null)
            {
                if (waitForOtherProcess)
                {
                    // Waits up to 20 seconds for the other copy to exit on its own before killing
                    // it.
                    otherProcess.WaitForExit(20000);
                    if (!otherProcess.HasExited)
                    {
                        otherProcess.Kill();
                    }
                }
                else
                {
                    // When a project was given, the path is handed to the running copy and this
                    // copy exits without asking.
                    if (!string.IsNullOrEmpty(projectFolderPath))
                    {
                        WindowMessages.TrySendProjectFolderPath(
                            otherProcess.MainWindowHandle,
                            projectFolderPath);

                        this.Shutdown();
                        return;
                    }

                    var viewModel = new MessageBoxViewModel
                    {
                        Text = "Another instance of Maps is already running. What would you like to do?",
                        Buttons = MessageDialog.ButtonPreset.Custom,
                    };

                    // Order here controls layout from right to left
                    viewModel.AddCustomButton("Switch To", MessageDialog.Result.Yes, true, false);

                    viewModel.AddCustomButton("End Other Process", MessageDialog.Result.No, false, false);

                    viewModel.AddCustomButton("Start Maps Offline Viewer", MessageDialog.Result.OK, false, false);

                    viewModel.AddCustomButton("Cancel", MessageDialog.Result.Cancel, false, true);

                    viewModel.Image = MessageDialog.DialogIcon.Information;
                    using (var prompt = new MessageBoxDialog
                    {
                        DataContext = viewModel,
                        Owner = null,
                        Title = "Startup",
                    })
                    {
                        prompt.ShowDialog();

                        switch (viewModel.DialogResult)
                        {
                            case MessageDialog.Result.Yes:
                                {
                                    this.BringOtherInstanceToFront(otherProcess);
                                    this.Shutdown();
                                    return;
                                }

                            case MessageDialog.Result.No:
                                {
                                    // Here it gets ugly: There can be running more than 1 maps process
                                    otherProcess = this.FindOtherInstance();
                                    // Loops until no matching process remains, because more than
                                    // one other copy may be running; each one gets 10 seconds to
                                    // close its main window before it is killed.
                                    while (otherProcess != null)
                                    {
                                        otherProcess.CloseMainWindow();
                                        otherProcess.WaitForExit(10000);
                                        if (!otherProcess.HasExited)
                                        {
                                            otherProcess.Kill();
                                        }
                                        otherProcess = this.FindOtherInstance();
                                    }
                                    break;
                                }

                            case MessageDialog.Result.OK:
                                offlineViewer = true;
                                break;

                            case MessageDialog.Result.Cancel:
                                this.Shutdown();
                                return;
                        }
                    }
                }
            }

            // With -wait, startup blocks here, checking every 100 ms, until a debugger attaches.
            if (waitForAttach)
            {
                while (!Debugger.IsAttached)
                {
                    Thread.Sleep(100);
                }
            }

            try
            {
                //Initialize Translation Service
                new TranslationViewModel().SetLanguage("en-US");

                // A declined EULA ends the process with UserDeclinedEula before any window is
                // shown.
                VerifyEula();

                if (!noSplash)
                {
                    splashScreenViewModel = new UI.ViewModels.SplashScreenViewModel(offlineViewer);
                    ShowSplashScreen(splashScreenViewModel);
                }

                // This timing log is disposed in CloseSplashScreen, so it covers main window
                // construction.
                splashScreenPerfLog = Performance.Log("SplashScreen");

                MainWindowView window = new MainWindowView(notCatchAll);
                Application.Current.MainWindow = window;
                this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // When -nosplash is given this assigns null.
                ViewModelBase.SplashScreen = splashScreenViewModel;
                window.Initialize(offlineViewer, IsLaunchedByUIAutomation, projectFolderPath);
                window.Show();
                window.Activate();

                window.WindowState = WindowState.Maximized;

                // The splash stays visible for 500 ms after the main window is shown.
                CloseSplashScreen(500);
                MouseHookSingleton.MouseHook.SetHook();
            }
            catch(Exception ex)
            {
                // Logging may itself fail during startup; that failure is ignored so the error
                // message still appears.
                try
                {
                    Log.Error("Initialization Exception.", ex);
                }
                catch
                { }
                ShowErrorMessage(ex);
                // Exit code 1 is used for any startup exception.
                Environment.Exit(ExitCodes.UnknownStartupError);
            }
        }

        private bool TryGetProjectFolder(string arg, out string projectFolderPath)
        {
            if (File.Exists(arg))
            {
                // Made absolute here, before the working directory changes to the app folder.
                projectFolderPath = Path.GetDirectoryName(Path.GetFullPath(arg));
                // A root path yields no directory name, which is treated as failure.
                return !string.IsNullOrEmpty(projectFolderPath);
            }

            // On failure the out value is null, which App_Startup later tests with IsNullOrEmpty.
            projectFolderPath = null;
            return false;
        }

        private void ShowSplashScreen(UI.ViewModels.SplashScreenViewModel splashScreenViewModel)
        {
            Exception splashscreenEx = null;
            using (ManualResetEvent splashscreenWaitEvent = new ManualResetEvent(false))
            {
                // The splash screen runs its own dispatcher on a separate STA thread so it stays
                // responsive while the main window is built on the UI thread.
                var splashScreenThread = new Thread(() =>
                {
                    try
                    {
                        splashScreen = new UI.Views.SplashScreen() { DataContext = splashScreenViewModel };
                        splashScreen.Activated += (s, e) =>
                        {
                            if (!splashscreenWaitEvent.SafeWaitHandle.IsClosed)
                            {
                                splashscreenWaitEvent.Set();
                            }
                        };
                        splashScreen.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // An exception on the splash thread is captured here and rethrown on the
                        // startup thread after the wait, so it reaches the initialization catch
                        // block.
                        splashscreenEx = ex;
                        if (!splashscreenWaitEvent.SafeWaitHandle.IsClosed)
                        {
                            splashscreenWaitEvent.Set();
                        }
                    }
                });
                splashScreenThread.SetApartmentState(ApartmentState.STA);
                splashScreenThread.Start();
                // The wait is capped at 10 seconds, so startup continues even if the splash window
                // never activates; the handle is disposed after that, which is why the Activated
                // handler checks IsClosed before setting it.
                splashscreenWaitEvent.WaitOne(TimeSpan.FromSeconds(10));
            }
            if (splashscreenEx != null)
            {
                throw new Exception("Failed to launch splashscreen: " + splashscreenEx.Message, splashscreenEx);
            }
        }

        public static void CloseSplashScreen(int postponeTime = 0)
        {
            if (splashScreen != null)
            {
                // The field is cleared before the queued close runs, so the lambda needs its own
                // reference to the window.
                var bckSplashScreen = splashScreen;
                // Closing is marshalled to the splash thread's dispatcher because the window
                // belongs to that thread; the sleep therefore delays only the splash thread, not
                // the caller.
                splashScreen.Dispatcher.BeginInvoke((Action)(() =>
                {
                    bckSplashScreen.Topmost = false;
                    Thread.Sleep(postponeTime);
                    bckSplashScreen.Close();
                    if (bckSplashScreen is IDisposable disposableSplashScreen)
                    {
                        disposableSplashScreen.Dispose();
                    }
                }));
                splashScreen = null;
            }
            splashScreenPerfLog?.Dispose();
            splashScreenPerfLog = null;
        }

        private IDialogService DialogService =>
            MapsServices.GetService<IDialogService>();

        private void ShowErrorMessage(Exception exception)
        {
            CloseSplashScreen();
            // Falls back to a plain message box when no dialog service is registered.
            if (DialogService != null)
            {
                DialogService.ShowUnexpectedError(
                    "Initialization Error",
                    exception,
                    true);
            }
            else
            {
                MessageBox.Show(exception.Message, "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the resource assembly and invokes the entry point of the application.
        /// </summary>
        /// <param name="arg"> Not used. </param>
        /// <returns> 0 </returns>
        public static int CallMain(string arg)
        {
            MethodInfo entryPoint = typeof(App).Assembly.EntryPoint;
            // The resource assembly has to be set before the entry point creates the App instance.
            Application.ResourceAssembly = typeof(App).Assembly; //Must Be Called Before App
            entryPoint.Invoke(null, BindingFlags.Static, null, new object[] { }, null);
            return 0;
        }

        /// <summary>
        /// Finds the other Maps process.
        /// Only one instance of Maps is permitted at a time,
        /// so this method is able to find the only other instance.
        /// </summary>
        /// <returns>Process of another instance if existing.</returns>
        private Process FindOtherInstance()
        {
            var curProcess = Process.GetCurrentProcess();
            
            // Only processes with the same name, a different id, and a file description containing
            // either brand string count; one whose MainModule this one cannot read does not.
            var otherProcesses = Process.GetProcesses().
                Where(x => x.Id != curProcess.Id && 
                           x.ProcessName.Equals(curProcess.ProcessName, StringComparison.InvariantCultureIgnoreCase) &&
                           FileDescriptionOf(x) is var description &&
                           (description.Contains("brimerel") || description.Contains("rendario")));

            return otherProcesses.FirstOrDefault();
        }

        /// <summary>
        /// The lower-cased file description of the process's main module; empty when it has none
        /// or cannot be read (a process of another account, or one that has exited).
        /// </summary>
        private static string FileDescriptionOf(Process process)
        {
            try
            {
                return process.MainModule.FileVersionInfo.FileDescription?.ToLower() ?? string.Empty;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Bring the other instance of Maps to the front
        /// </summary>
        /// <param name="otherProcess">The other running instance</param>
        private void BringOtherInstanceToFront(Process otherProcess)
        {
            // params: Window Handle (of Maps),
            // ShowMaps : Maximized instead of Normal (as stored in setting file)
            NativeMethods.ShowWindow(otherProcess.MainWindowHandle, NativeMethods.SW_SHOWMAXIMIZED);
            NativeMethods.SetForegroundWindow(otherProcess.MainWindowHandle);
        }

        /// <summary>
        /// Prevents an expired prerelease build from continuing to run.
        /// </summary>
        private void VerifyNotRunningExpiredPrereleaseVersion()
        {
            if (PrereleaseTrial.AreWeAnExpiredPrereleaseVersion())
            {
                var message = "The trial of this prerelease version has expired. Please upgrade to a released version to continue.";
                Log.Info(message);
                if (PrereleaseTrial.NotifyUserOfExpiration)
                {
                    MessageBox.Show(
                        message,
                        "Expired Prerelease Trial",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // Exits with -6 whether or not the user was notified.
                Environment.Exit(ExitCodes.ExpiredPrereleaseTrial);
            }
        }

        /// <summary>
        /// Verifies that the user has confirmed acceptance of the current EULA version,
        /// showing the EULA acceptance dialog if needed.
        /// </summary>
        private void VerifyEula()
        {
            if (!EulaViewModelBase.IsCurrentVersionEulaConfirmed())
            {
                EulaViewModelBase dlg;
                if (PrereleaseTrial.IsPrereleaseVersion)
                {
                    dlg = new EulaPrereleaseDialogViewModel();
                }
                else
                {
                    dlg = new EulaReleaseDialogViewModel();
                }
                // Any result other than Yes, including closing the dialog, counts as declining.
                if (dlg.ShowDialog() != MessageDialog.Result.Yes)
                {
                    Environment.Exit(ExitCodes.UserDeclinedEula);
                }
            }
        }
    }

    public partial class BugReportWindow : TranslationModal
    {
        public BugReportWindow()
        {
            // Topmost is set before InitializeComponent, so a value set in markup would take
            // precedence.
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }

        private void BugReportView_ViewDone(object sender, EventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        }
    }

    public class CoreDialogService : ICoreDialogService
    {
        /// <summary>
        /// The core dialog service implementation knows about things defined in the Maps exe,
        /// such as input dialog view models.  This allows dialog services in WPF plugins
        /// to launch Maps-specific dialogs, even though they cannot directly reference Maps code.
        /// </summary>
        public CoreDialogService(IViewLookupService viewLookupService)
        {
            this.viewLookupService = viewLookupService;
            // Views are registered in the constructor so they are available as soon as the service
            // is added.
            this.RegisterViews();
        }

        #region methods

        /// <summary>
        /// Prompts the user to change the current project holder or, in certain conditions, prompt for the selection
        /// of the project holder.
        /// </summary>
        /// <param name="holderFilter">
        /// An optional holder precondition checker, which can be defined by the consuming plugin
        /// to provide custom qualification for using or picking a certain holder for the given context/situation.
        /// The default is no (holder qualification) precondition checking.
        /// </param>
        public void PromptToChangeProjectHolder(Func<IHolderInfo, bool> holderFilter = null)
        {
            new HolderSelectDialogViewModel(holderFilter).ShowDialog();
        }

        /// <summary>
        /// Register the core views.
        /// </summary>
        private void RegisterViews()
        {
            this.viewLookupService.RegisterView<HolderSelectViewModel>(
                () => new Maps.UI.Views.HolderSelectView());
        }

        #endregion methods

        #region fields

        /// <summary>
        /// The internal view lookup service.
        /// </summary>
        private readonly IViewLookupService viewLookupService;
        #endregion fields
    }

    public partial class FiducialPrompt : TranslationWindow
    {
        public Visibility RetryVisible { get; private set; }

        public Visibility PrepareVisible { get; private set; }

        public string InfoText { get; set; }

        public string DialogTitle { get; set; }

        public FiducialPrompt(bool retryPrompt, string infoText)
        {
            Topmost = ViewModelBase.UseTopMostDialogs;

            // Exactly one of RetryVisible and PrepareVisible is Visible at a time.
            RetryVisible = retryPrompt ? Visibility.Visible : Visibility.Collapsed;
            PrepareVisible = !retryPrompt ? Visibility.Visible : Visibility.Collapsed;
            // A null or empty infoText falls back to the default text.
            InfoText = !string.IsNullOrEmpty(infoText) ? infoText : "You may need to adjust microscope settings and optimize the image to find the fiducial.";
            DialogTitle = retryPrompt ? "Fiducial could not be found" : "Microscope settings";
            // The properties are set before InitializeComponent so the ElementName bindings read
            // final values, since they raise no change notifications.
            InitializeComponent();
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
