/*
 * Runs the application's main window and serves as the UI side of the view models. Initialize
 * subscribes to the static ViewModelBase events and answers each one by showing a WPF or Windows
 * Forms dialog, then writing the user's choice back into the event arguments for the code that
 * raised it. It also builds MainWindowViewModel, registers this window's dispatcher and viewer
 * with its services, and places plugin controls in the toolbar, status bar, side panels and menu.
 * A native window hook fits the maximized bounds to the monitor work area and turns WM_COPYDATA
 * messages into project imports. Initialize must run before the window loads, because
 * Window_Loaded uses the view model that Initialize creates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using System.Diagnostics;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using System.Windows.Media.Animation;
using Rendario.Logging;
using Rendario.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.MainWindow.Layouts;
using Rendario.Applications.Perseus.MainWindow.ApplicationStates;
using Rendario.Applications.Perseus.Views;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Common;
using System.Drawing.Imaging;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Plugin.Adapters;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Applications.Perseus.Common.Project;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for PerseusMainWindow.xaml
    /// </summary>
    public partial class PerseusMainWindow : WindowBase
    {
        /// <summary>
        /// Message that carries a block of data from another process. WindowProc has
        /// WinProc.WindowMessages read text from it and passes that text to Import as a project
        /// folder path.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Closed and set to null in Window_Closing once the close is no longer cancelled.
        /// </summary>
        private MicroscopeControlsWindow microscopeControls;
        /// <summary>
        /// Taken from the view model's services in Initialize, after the Dispatcher has been
        /// registered. Cursor changes are posted through it so they land on the UI thread.
        /// </summary>
        private IDispatcherService dispatcherService;
        /// <summary>
        /// Created in Initialize and null before that. Window_Closing checks for null before it
        /// saves the position, quits and disposes.
        /// </summary>
        private MainWindowViewModel viewModel;

        /// <summary>
        /// Parameterless delegate used to pass methods to Dispatcher.Invoke and BeginInvoke.
        /// </summary>
        private delegate void VoidDelegate();

        #region GET Monitor Size

        /// <summary>
        /// Width the alignment column gets when it opens. CloseAlignmentPanel stores the current
        /// width here before it collapses the column, so a later open brings back the width the
        /// user last had. It starts at 500 device-independent units.
        /// </summary>
        private System.Windows.GridLength alignmentPanelWidth = new System.Windows.GridLength(500);

        /// <summary>
        /// Native rectangle layout passed to MonitorFromRect and filled inside MONITORINFO and
        /// APPBARDATA. Sequential layout keeps the fields in the left, top, right, bottom order the
        /// native struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// All four edges are zero. ToString compares against this value.
            /// </summary>
            public static readonly RECT Empty = new RECT();

            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width
            {
                get { return Math.Abs(right - left); }  // Abs needed for BIDI OS
            }
            /// <summary>
            /// Unlike Width, this is not absolute: top 50 and bottom 20 give -30.
            /// </summary>
            public int Height
            {
                get { return bottom - top; }
            }

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            public RECT(RECT rcSrc)
            {
                this.left = rcSrc.left;
                this.top = rcSrc.top;
                this.right = rcSrc.right;
                this.bottom = rcSrc.bottom;
            }

            /// <summary>
            /// True when the rectangle has no positive area, for example left 5 and right 5. Empty
            /// itself counts as empty.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    return left >= right || top >= bottom;
                }
            }
            /// <summary>
            /// Only the all-zero rectangle prints as "RECT {Empty}". Any other rectangle, including
            /// other empty ones, prints its four edges.
            /// </summary>
            public override string ToString()
            {
                if (this == Empty)
                {
                    return "RECT {Empty}";
                }
                return "RECT { left : " + left + " / top : " + top + " / right : " + right + " / bottom : " + bottom + " }";
            }

            public override bool Equals(object obj)
            {
                if (!(obj is RECT))
                {
                    return false;
                }
                return (this == (RECT)obj);
            }

            /// <summary>
            /// Sums the four field hashes, so equal rectangles hash alike, as == requires.
            /// Rectangles whose edges are reordered, such as (1,2,3,4) and (4,3,2,1), also share a
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                return left.GetHashCode() + top.GetHashCode() + right.GetHashCode() + bottom.GetHashCode();
            }


            /// <summary>
            /// Compares field by field. Equals delegates to this operator after a type check.
            /// </summary>
            public static bool operator ==(RECT rect1, RECT rect2)
            {
                return (rect1.left == rect2.left && rect1.top == rect2.top && rect1.right == rect2.right && rect1.bottom == rect2.bottom);
            }

            public static bool operator !=(RECT rect1, RECT rect2)
            {
                return !(rect1 == rect2);
            }
        }

        /// <summary>
        /// Returns the monitor that the rectangle lies on. With MONITOR_DEFAULTTONEAREST it returns
        /// the nearest monitor when the rectangle touches none.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromRect")]
        static extern IntPtr MonitorFromRect([In] ref RECT lprc, int dwFlags);

        /// <summary>
        /// Declared as a class, so it reaches GetMonitorInfo as a pointer without ref. The native
        /// call fills rcMonitor, rcWork and dwFlags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            /// <summary>
            /// The native call reads this size to know which structure it was given, so it must be
            /// set before GetMonitorInfo.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor = new RECT();
            /// <summary>
            /// Work area: the monitor rectangle minus the taskbar and docked app bars. rcMonitor
            /// holds the full monitor.
            /// </summary>
            public RECT rcWork = new RECT();
            /// <summary>
            /// Holds the primary-monitor bit that WmGetMinMaxInfo tests.
            /// </summary>
            public int dwFlags = 0;
        }

        [DllImport("user32", CharSet = CharSet.Auto)]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        [DllImport("User32")]
        internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        #endregion

        /// <summary>
        /// Queries the shell taskbar. ABM_GETSTATE returns its state bits; ABM_GETTASKBARPOS fills
        /// data.rc and data.uEdge and returns nonzero on success.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);

        /// <summary>
        /// Turns mouse and keyboard input to a native window on or off. ShowDialog&lt;DIALOG&gt;
        /// uses it to make a window opened with Show behave modally.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// cbSize must hold the marshalled size of this struct before it is passed to
        /// SHAppBarMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        /// <summary>
        /// Layout of the structure Windows passes in lParam when it asks for size limits. ptMaxSize
        /// and ptMaxPosition describe the maximized window, and ptMinTrackSize is the smallest size
        /// a drag can reach.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        };

        /// <summary>
        /// Request codes passed as the first argument of SHAppBarMessage.
        /// </summary>
        const int ABM_GETSTATE = 0x00000004;
        const int ABM_GETTASKBARPOS = 0x00000005;

        /// <summary>
        /// ABS_AUTOHIDE is the auto-hide value compared with the ABM_GETSTATE result. The ABE_
        /// values are the screen edges reported in APPBARDATA.uEdge.
        /// </summary>
        const int ABS_AUTOHIDE = 0x0000001;
        const int ABE_LEFT = 0;
        const int ABE_TOP = 1;
        const int ABE_RIGHT = 2;
        const int ABE_BOTTOM = 3;

        /// <summary>
        /// Subscribes to both the AppDomain and the Dispatcher unhandled-exception events, so an
        /// exception on any thread reaches HandleUnhandledException. Only the Dispatcher path can
        /// mark the exception handled and keep the application running.
        /// </summary>
        public PerseusMainWindow()
        {
            this.Deactivated += new EventHandler(window_Deactivated);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);

            InitializeComponent();
        }

        /// <summary>
        /// Reached from WM_COPYDATA when another process sends a project folder. The window is
        /// maximized first. If a project is already open, an OK-only message says it will be
        /// replaced, so the user cannot refuse. The import then starts from the given folder.
        /// </summary>
        internal void Import(string projectFolderPath)
        {
            WindowState = WindowState.Maximized;
            if (viewModel.ProjectHistoryViewModel.HasProjectOpened == true)
            {
                MessageBoxDialog.Show(this, "A maps project is opening. The current one will be closed.", "Opening maps project", ShowMessageButtons.OK, ShowMessageImage.Info);
            }
            viewModel.ProjectHistoryViewModel.ImportProjectFolder = projectFolderPath;
            viewModel.ProjectHistoryViewModel.ImportProject(true);
        }


        /// <summary>
        /// Runs each time another window becomes active, including dialogs owned by this window,
        /// and moves focus within this window to the toolbar.
        /// </summary>
        void window_Deactivated(object sender, EventArgs e)
        {
            actionToolBar.Focus();
        }

        /// <summary>
        /// Must run once, before the window loads. The ViewModelBase events are static, so a second
        /// call would add every handler again and show each dialog twice. All handlers are attached
        /// before MainWindowViewModel is built, so any prompt raised while it and its services
        /// start already has a handler. The method then registers the dispatcher and viewer, adds
        /// plugin UI, restores the window position on multi-monitor systems and hooks the plugin
        /// tile-set prompt.
        /// </summary>
        public void Initialize()
        {
            ViewModelBase.DirectoryPrompted += ViewModelBase_DirectoryPrompted;
            ViewModelBase.MessagePrompted += ViewModelBase_MessagePrompted;
            ViewModelBase.CustomDialogPrompted += ViewModelBase_CustomDialogPrompted;
            ViewModelBase.SynchronizeRequested += ViewModelBase_SynchronizeRequested;
            ViewModelBase.SaveFilePrompted += ViewModelBase_SaveFilePrompted;
            ViewModelBase.OpenFilePrompted += ViewModelBase_OpenFilePrompted;
            // Single-file and multi-file prompts share one handler, which branches on
            // e.Multiselect.
            ViewModelBase.OpenMultipleFilesPrompted += ViewModelBase_OpenFilePrompted;
            ViewModelBase.UserInputPrompted += ViewModelBase_UserInputPrompted;
            ViewModelBase.ColorPrompted += new EventHandler<ColorPromptEventArgs>(ViewModelBase_ColorPrompted);
            ViewModelBase.NewTileLayerPrompt += new EventHandler<NewTileLayerPromptEventArgs>(ViewModelBase_NewTileLayerPrompt);
            // Goes through AppClose, so Window_Closing knows the close came from the application
            // and skips the Quit check.
            ViewModelBase.RequestClose += (object sender, EventArgs e) => AppClose();
            // Restart passes along every original argument except the executable path (the first
            // one), adds the requested extra arguments, and starts a new process. Arguments are
            // quoted where needed and joined with spaces, so each arrives as one argument.
            ViewModelBase.RequestRestart += delegate(object o, RestartEventArgs args)
            {
                // When no close is already under way, Window_Closing runs now with
                // appRequestedClose set, saving the position and disposing the view model before
                // the new process is started.
                AppClose();

                string command = "";
                string arguments = "";
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    // The first argument is the executable path. It becomes the command and is
                    // left out of the arguments. For example, original [app.exe, -a] plus extra
                    // [-b] give command app.exe and arguments made of the quoted -a and -b, each
                    // followed by a space.
                    if (command == "")
                    {
                        command = arg;
                        continue;
                    }
                    arguments += CommandLineArgument.Quote(arg);
                    arguments += " ";
                }

                // Extra arguments are optional. A null event or a null list replays only the
                // original arguments.
                if (args != null && args.CommandLineArgs != null)
                    foreach (var arg in args.CommandLineArgs)
                    {
                        arguments += CommandLineArgument.Quote(arg);
                        arguments += " ";
                    }
                Process.Start(command, arguments);
                return;
            };
            ViewModelBase.RequestShowNewProject += delegate(object o, ShowEventArgs e)
            {
                ShowNewProjectDialog(e.RequestingViewModel);
            };
            ViewModelBase.RequestShowImportProject += delegate(object o, EventArgs e)
            {
                ShowImportProjectDialog();
            };
            ViewModelBase.RequestShowProjectHistory += delegate(object o, ShowEventArgs e)
            {
                ShowProjectHistory(e.RequestingViewModel);
            };
            ViewModelBase.RequestProjectProperties += delegate(object o, EventArgs e)
            {
                ShowProjectProperties();
            };
            ViewModelBase.RequestHolderSelection += delegate(object o, EventArgs e)
            {
                ShowHolderSelection();
            };
            ViewModelBase.RequestFiducialList += delegate (object o, EventArgs e)
            {
                ShowFiducialList();
            };
            ViewModelBase.StitchingOptionsPrompted += this.ViewModelBase_StitchingOptionsPrompted;
            ViewModelBase.MipOptionsPrompted += this.ViewModelBase_MipOptionsPrompted;
            ViewModelBase.ZPlaneSelectDialogPrompted += this.ViewModelBase_ZPlaneSelectDialogPrompted;
            ViewModelBase.AlignmentQuestionPrompted += this.ViewModelBase_AlignmentQuestionPrompted;
            ViewModelBase.ImageSelectionOptionsPrompted += this.ViewModelBase_ImageSelectionOptionsPrompted;
            ViewModelBase.FiducialPrompt += ViewModelBase_FiducialPrompt;
            ViewModelBase.RequestShowProgress += delegate(object o, ShowWorkingProgressEventArgs e)
            {
                ShowDialog<ProgressDialog>(e.ViewModel, e.IsModal);
            };
            ViewModelBase.RequestShowWorking += delegate(object o, ShowWorkingProgressEventArgs e)
            {
                ShowDialog<WorkingDialog>(e.ViewModel, e.IsModal);
            };
            ViewModelBase.RequestSelectLayerGroup += ViewModelBase_RequestSelectLayerGroup;
            ViewModelBase.RequestScreenshot += this.ViewModelBase_ScreenshotRequested;
            ViewModelBase.RequestSaveSelection += ViewModelBase_RequestSaveSelection;
            ViewModelBase.ShowTemplates += delegate(object o, EventArgs e)
            {
                // The templates view model is reset to the current template before the editor
                // opens. Clearing DataContext after ShowCustomDialog returns detaches the shared
                // view model from the control.
                viewModel.TileSetTemplatesViewModel.InitializeCurrentTemplate();
                var messageService = viewModel.GetService<IMessageService>();
                TileSetTemplatesEditControl tgec = new TileSetTemplatesEditControl { DataContext = viewModel.TileSetTemplatesViewModel };
                messageService.ShowCustomDialog("Tile set Templates", tgec);
                tgec.DataContext = null;
            };
            ViewModelBase.CreateTemplate += delegate(object o, EventArgs<TileSetTemplate> e)
            {
                // The template arrives in the event data and is placed on the shared view model
                // before the control binds to it.
                viewModel.CreateTileSetTemplateViewModel.Template = e.Data;
                var messageService = viewModel.GetService<IMessageService>();
                CreateTileSetTemplateControl ctgc = new CreateTileSetTemplateControl { DataContext = viewModel.CreateTileSetTemplateViewModel };
                messageService.ShowCustomDialog("New Tile set Template", ctgc);
                ctgc.DataContext = null;
            };
            ViewModelBase.DuplicateProjectPrompt += delegate(Object o, DuplicateProjectEventArgs e)
            {
                // A fresh view model is created for each prompt. After the dialog call returns,
                // its Solution is copied into the event arguments, which is how the raiser learns
                // the user's choice.
                var singleVM = new DuplicateProjectViewModel(e.FromSameLocation);

                var messageService = viewModel.GetService<IMessageService>();
                DuplicateProjectView single = new DuplicateProjectView { DataContext = singleVM };
                messageService.ShowCustomDialog("Duplicate Project", single);

                e.Solution = singleVM.Solution;
            };
            ViewModelBase.RequestShowBugReport += delegate(object o, ShowEventArgs e)
            {
                ShowBugReport(e.RequestingViewModel);
            };
            // Created only after every static handler is attached. The layout initializer receives
            // this window, and the state initializer receives only the application and the view
            // model.
            viewModel = new MainWindowViewModel();
            LayoutsInitializer.Initialize(viewModel.PerseusApplication, viewModel, this);
            StatesInitializer.Initialize(viewModel.PerseusApplication, viewModel);
            // Services that need the UI thread reach it through this Dispatcher. The dispatcher
            // service is read only after it is set.
            viewModel.GetService<IDispatcherContainer>().Dispatcher = base.Dispatcher;
            dispatcherService = viewModel.GetService<IDispatcherService>();

            viewModel.ActionToolBoxViewModel.PropertyChanged += ActionToolBoxViewModel_PropertyChanged;

            // Looked up by its XAML name. If the element is missing or not an IViewer, the as cast
            // passes null to ViewerService.
            IViewer viewer = FindName("ViewerControl") as IViewer;
            ViewerService vs = viewModel.GetService<ViewerService>();
            vs.SetViewer(viewer);

            // Toolbar and status-bar controls are appended in the order the container returns
            // them. The microscope and plugin panels each show only the first control returned.
            IUIPluginContainer uiPlugins = viewModel.GetService<IUIPluginContainer>();
            //iterate over the toolbar Controls
            foreach (Control control in uiPlugins.GetControls<IToolbarControl>())
                actionToolBar.Items.Add(control);
            //and Controls for the statusbar
            foreach (Control control in uiPlugins.GetControls<IStatusBarControl>())
                StatusBarStackPanel.Children.Add(control);
            //And the microscopepanel
            var microscopeControls = uiPlugins.GetControls<IMicroscopeControl>();
            // With two or more controls, the first is still shown and the rest are only logged.
            if (microscopeControls.Count() > 0) {
                if (microscopeControls.Count() > 1) {
                    Log.Write("Multiple MicroscopeControls found; currently only one supported.", "InternalError", "PerseusMainWindow");
                }
                MicroscopeControlsPanel.Content = microscopeControls.ElementAt(0);
            }
            //Any custom pluginpanel
            var pluginPanels = uiPlugins.GetControls<IPluginPanelControl>();
            if (pluginPanels.Count() > 0) {
                if (pluginPanels.Count() > 1) {
                    Log.Write("Multiple PluginPanelControls found; currently only one supported.", "InternalError", "PerseusMainWindow");
                }
                PluginPanel.Content = pluginPanels.ElementAt(0);
            }
            //Plugin - extended menu
            PerseusMenuProcessor.SetMenuPluginContainer(viewModel.GetService<IMenuPluginContainer>());
            // Runs after the plugin menu container has been set just above, so plugin menu entries
            // can be merged into menuBar.
            PerseusMenuProcessor.ProcessMenu(menuBar);

            // With more than one monitor, the saved LastWindowPosition is restored in the Normal
            // state, so the window reopens where it last was. With one monitor, the startup
            // location and window state are left as they were.
            if (System.Windows.Forms.SystemInformation.MonitorCount > 1) {
                WindowStartupLocation = WindowStartupLocation.Manual;
                WindowState = WindowState.Normal;
                Left = viewModel.LastWindowPosition.X;
                Top = viewModel.LastWindowPosition.Y;
            }

            // Plugin requests for a new tile set are answered with the same dialog the view models
            // use.
            var tileService = viewModel.GetService<ITileLayerCreationServiceHandler>();
            tileService.ShowNewTileSetPrompt += ShowNewTileSetPrompt;

            //End - plugin stuff
        }

        /// <summary>
        /// Translates the plugin-facing TileCreationEventArgs into NewTileLayerPromptEventArgs
        /// built from the initial name and manager. It runs the dialog handler synchronously and
        /// copies the outcome back. The template is wrapped by Adapters.CreateAdapter for plugin
        /// use and stays null when the internal arguments carry none.
        /// </summary>
        private void ShowNewTileSetPrompt(object sender, TileCreationEventArgs args)
        {
            var ntlargs = new NewTileLayerPromptEventArgs(args.InitialTileLayerName, args.InitialTileLayerManager);
            ViewModelBase_NewTileLayerPrompt(sender, ntlargs);
            args.TileLayerManager = ntlargs.TileLayerManager;
            args.Ok = ntlargs.Ok;
            args.TileLayerName = ntlargs.TileLayerName;
            args.TileSetTemplate = ntlargs.TileSetTemplate != null ? Adapters.CreateAdapter(ntlargs.TileSetTemplate) : null;
        }

        /// <summary>
        /// Recomputes the override cursor when either busy flag changes. A busy pyramid manager
        /// takes precedence with Wait, a moving stage gives AppStarting, and otherwise Arrow is
        /// used; with both true the cursor is Wait. The assignment is posted through the dispatcher
        /// service, so it runs on the UI thread whichever thread raised PropertyChanged.
        /// </summary>
        private void ActionToolBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsPyramidManagerBusy" || e.PropertyName == "IsStageMoving")
            {
                Cursor targetCursor = Cursors.Arrow;
                if (viewModel.ActionToolBoxViewModel.IsPyramidManagerBusy)
                    targetCursor = Cursors.Wait;
                else if (viewModel.ActionToolBoxViewModel.IsStageMoving)
                    targetCursor = Cursors.AppStarting;

                dispatcherService.BeginInvoke(new Action(() => Mouse.OverrideCursor = targetCursor));
            }
        }

        /// <summary>
        /// Hotkeys bind to viewModel commands, so Initialize must already have run. Setting
        /// DataContext here lets the XAML bindings resolve. OnMainWindowLoaded is queued rather
        /// than called, so it runs after this handler returns. Any exception is shown, logged and
        /// closes the window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs rea)
        {
            try
            {
                ViewModelBase.SetSplashScreenMessage("User interface setup");
                SetupHotkeys();
                DataContext = viewModel;

                // Ensure all UI elements are fully configured
                UpdateLayout();

                // Queue OnMainWindow loaded.
                Dispatcher.BeginInvoke(
                     new VoidDelegate(OnMainWindowLoaded),
                     System.Windows.Threading.DispatcherPriority.Normal);
            }
            catch (Exception e)
            {
                MessageBoxDialog.Show(this, e.Message, "Startup Exception", ShowMessageButtons.OK, ShowMessageImage.Error);
                Log.WriteException("Exception in main window startup.", "InternalError", "PerseusMainWindow", e);
                Close();
            }
        }

        /// <summary>
        /// The native handle exists only from SourceInitialized onward, so the hook is added here.
        /// From then on, every message to the window passes through WindowProc first.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            var src = HwndSource.FromHwnd(handle);
            src.AddHook(this.WindowProc);
        }

        /// <summary>
        /// Handles two messages and leaves handled false for all others, so WPF processes them
        /// normally. WM_COPYDATA is marked handled whether or not text could be read, and only
        /// readable text starts an import. The return value is zero in every case.
        /// </summary>
        private IntPtr WindowProc(
              IntPtr hwnd,
              int msg,
              IntPtr wParam,
              IntPtr lParam,
              ref bool handled)
        {
            switch (msg)
            {
                // Message whose lParam points to a MINMAXINFO that Windows reads back once the
                // hook returns.
                case 0x0024:
                    WmGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                    break;
                case WM_COPYDATA:
                    {
                        var msgText = "";
                        if (WinProc.WindowMessages.TryGetMessageFrom(hwnd, msg, wParam, lParam, ref handled, out msgText))
                            Import(msgText);
                        handled = true;
                    }
                    break;
            }

            return (IntPtr)0;
        }

        /// <summary>
        /// Reads the MINMAXINFO Windows supplied and rewrites the maximized position and size to
        /// fit the work area of the monitor nearest the window. The magnitudes of the incoming
        /// ptMaxPosition (MaximizedLeft and MaximizedTop) are used as a border that extends past
        /// the work area on every side. When the taskbar auto-hides, that border plus two pixels is
        /// taken off the taskbar's edge. The minimum drag size is set even when no monitor is
        /// found.
        /// </summary>
        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

            const int MONITOR_DEFAULTTONEAREST = 0x00000002;
            const int MONITORINFOF_PRIMARY = 0x00000001;

            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {

                MONITORINFO monitorInfo = new MONITORINFO();
                GetMonitorInfo(monitor, monitorInfo);
                RECT rcWorkArea = monitorInfo.rcWork;
                RECT rcMonitorArea = monitorInfo.rcMonitor;
                int MaximizedLeft = Math.Abs(mmi.ptMaxPosition.x);
                int MaximizedTop = Math.Abs(mmi.ptMaxPosition.y);
                int AutoHideLeft = 0;
                int AutoHideTop = 0;
                int AutoHideRight = 0;
                int AutoHideBottom = 0;
                APPBARDATA taskBarData = new APPBARDATA();
                taskBarData.cbSize = Marshal.SizeOf(taskBarData);
                IntPtr taskBar = SHAppBarMessage(ABM_GETSTATE, ref taskBarData);

                // The taskbar edge is looked up only when the returned state equals the auto-hide
                // value. Otherwise all four AutoHide values stay 0 and the window covers the full
                // work area plus border.
                if (taskBar.ToInt32() == ABS_AUTOHIDE)
                {
                    // The same APPBARDATA is reused, and this call fills uEdge. A zero return
                    // leaves every AutoHide value at 0.
                    taskBar = SHAppBarMessage(ABM_GETTASKBARPOS, ref taskBarData);
                    if (taskBar != IntPtr.Zero)
                    {
                        switch (taskBarData.uEdge)
                        {
                            case ABE_LEFT:
                                AutoHideLeft = MaximizedLeft + 2;
                                break;
                            case ABE_TOP:
                                AutoHideTop = MaximizedTop + 2;
                                break;
                            case ABE_RIGHT:
                                AutoHideRight = MaximizedLeft + 2;
                                break;
                            case ABE_BOTTOM:
                                // Example with a bottom taskbar and an 8-pixel border:
                                // AutoHideBottom is 10, so the height is the work area plus 16
                                // minus 10. Starting at -8, the bottom edge then sits 2 pixels
                                // above the work-area bottom. A right taskbar trims the width the
                                // same way.
                                AutoHideBottom = MaximizedTop + 2;
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Example with work area 0,0,1920,1040 on monitor 0,0,1920,1080, incoming position
                // (-8,-8) and no auto-hide: x = 0 - 8 + 0 = -8, y = -8, width = 1920 + 16 = 1936,
                // and height below = 1040 + 16 = 1056. The frame extends 8 pixels past each edge
                // of the work area.
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left) - MaximizedLeft + AutoHideLeft;
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top) - MaximizedTop + AutoHideTop;
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left) + 2 * MaximizedLeft - AutoHideLeft - AutoHideRight;
                // On a non-primary monitor, the width is also reduced by how much narrower the
                // primary monitor is. The primary is the one nearest the point (1,1), because its
                // top-left corner is the desktop origin. For example, a 2560-wide monitor with a
                // 1920-wide primary loses 640; if the primary is as wide or wider, nothing
                // changes.
                if ((monitorInfo.dwFlags & MONITORINFOF_PRIMARY) == 0)
                {
                    RECT windowRect = new RECT(1, 1, 1, 1);
                    IntPtr windowMonitor = MonitorFromRect(ref windowRect, MONITOR_DEFAULTTONEAREST);
                    MONITORINFO windowMonitorInfo = new MONITORINFO();
                    GetMonitorInfo(windowMonitor, windowMonitorInfo);
                    int actualMonitorWidth = windowMonitorInfo.rcMonitor.Width;
                    int monitorWidth = rcMonitorArea.Width;
                    if (actualMonitorWidth < monitorWidth)
                    {
                        mmi.ptMaxSize.x -= (monitorWidth - actualMonitorWidth);
                    }
                }
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top) + 2 * MaximizedTop - AutoHideTop - AutoHideBottom;

            }

            // Applies on every monitor and even when none was found: the window cannot be resized
            // below 200 by 80 pixels.
            mmi.ptMinTrackSize.x = 200;
            mmi.ptMinTrackSize.y = 80;

            // Writes the changed structure back into the buffer Windows reads. This struct holds
            // only ints, so releasing the old contents frees nothing.
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        public static void GetTaskbarPosition()
        {
            APPBARDATA appBarData = new APPBARDATA();
            appBarData.cbSize = Marshal.SizeOf(appBarData);
            IntPtr taskbarhWnd = SHAppBarMessage(ABM_GETTASKBARPOS, ref appBarData);
            bool findpos = (taskbarhWnd != IntPtr.Zero);
        }



        /// <summary>
        /// Reruns itself on the UI thread through a blocking Invoke, so a worker thread that raises
        /// the prompt waits until the modal dialog closes. The dialog works directly on
        /// e.FiducialViewModel, and nothing is copied back into e here.
        /// </summary>
        void ViewModelBase_FiducialPrompt(object sender, FiducialPromptEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new EventHandler<FiducialPromptEventArgs>(ViewModelBase_FiducialPrompt), sender, e);
                return;
            }

            FiducialPrompt fp = new FiducialPrompt(e.RetryPrompt, e.InfoText);
            fp.DataContext = e.FiducialViewModel;
            fp.Owner = this;
            fp.ShowDialog();
        }

        /// <summary>
        /// Runs from the dispatcher queue after Window_Loaded has returned. A failure in the loaded
        /// command is treated like a startup failure: it is shown, logged and closes the window.
        /// </summary>
        private void OnMainWindowLoaded()
        {
            try
            {
                viewModel.MainWindowLoadedCommand.Execute(null);
            }
            catch (Exception e)
            {
                MessageBoxDialog.Show(this, e.Message, "Startup Exception", ShowMessageButtons.OK, ShowMessageImage.Error);
                Log.WriteException("Exception in OnMainWindowLoaded.", "InternalError", "PerseusMainWindow", e);
                Close();
            }
        }

        /// <summary>
        /// Binds window-wide keys: Ctrl+L opens the log viewer, Ctrl+Shift+C centers the view,
        /// Ctrl+Shift+X rotates, Ctrl+G toggles grid lines, Ctrl+O opens a project folder, F1 shows
        /// help, F2 saves a screenshot and Ctrl+H hides annotations. Each command object is read
        /// once here, so replacing one on the view model later leaves the old one bound.
        /// </summary>
        void SetupHotkeys()
        {
            InputBinding binding;

            binding =
                new InputBinding(
                    viewModel.ActionToolBoxViewModel.LaunchLogViewerCommand,
                    new KeyGesture(Key.L, ModifierKeys.Control)
                    );
            InputBindings.Add(binding);
            binding = new InputBinding(viewModel.ActionToolBoxViewModel.CenterViewCommand, new KeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
            InputBindings.Add(binding);
            binding = new InputBinding(viewModel.ActionToolBoxViewModel.RotateToCommand, new KeyGesture(Key.X, ModifierKeys.Control | ModifierKeys.Shift));
            InputBindings.Add(binding);
            binding =
                new InputBinding(
                    viewModel.ActionToolBoxViewModel.ToggleGridLinesCommand,
                    new KeyGesture(Key.G, ModifierKeys.Control)
                    );
            InputBindings.Add(binding);
            binding =
                new InputBinding(
                    viewModel.FileMenuViewModel.OpenProjectFolderCommand,
                    new KeyGesture(Key.O, ModifierKeys.Control)
                    );
            InputBindings.Add(binding);
            binding =
                new InputBinding(
                    viewModel.ShowHelpCommand,
                    new KeyGesture(Key.F1)
                    );
            InputBindings.Add(binding);
            binding =
                new InputBinding(
                    viewModel.FileMenuViewModel.SaveScreenshotCommand,
                    new KeyGesture(Key.F2)
                    );
            InputBindings.Add(binding);
            binding =
                new InputBinding(
                    viewModel.ActionToolBoxViewModel.ToggleHideAllAnnotationsCommand,
                    new KeyGesture(Key.H, ModifierKeys.Control)
                    );
            InputBindings.Add(binding);
        }

        /// <summary>
        /// Modal. The answer is read from the view model's Result after the dialog closes, however
        /// it was closed.
        /// </summary>
        void ViewModelBase_AlignmentQuestionPrompted(object sender, ViewModelBase.ShowAlignmentQuestionEventArgs e)
        {
            var aoDialog = new AlignmentQuestionDialog();
            aoDialog.DataContext = e.ViewModel;
            aoDialog.Owner = this;
            aoDialog.ShowDialog();
            e.QuestionResult = e.ViewModel.Result;
        }

        /// <summary>
        /// Any close other than DialogResult true, including the title-bar close button, counts as
        /// Cancel. The settings themselves are edited directly on e.ViewModel.
        /// </summary>
        void ViewModelBase_StitchingOptionsPrompted(object sender, ViewModelBase.ShowStitchingOptionsEventArgs e)
        {
            var stitchingOptionsDialog = new StitchingOptionsDialog();
            stitchingOptionsDialog.DataContext = e.ViewModel;
            stitchingOptionsDialog.Owner = this;
            var result = stitchingOptionsDialog.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                e.PromptResult = PromptResult.Ok;
            }
            else
            {
                e.PromptResult = PromptResult.Cancel;
            }
        }
        /// <summary>
        /// Same Ok and Cancel mapping as the stitching prompt. The dialog edits the MIP settings on
        /// e.ViewModel in place.
        /// </summary>
        void ViewModelBase_MipOptionsPrompted(object sender, ViewModelBase.MipOptionsEventArgs e)
        {
            var mipOptionsDialog = new MipOptionsDialog();
            mipOptionsDialog.DataContext = e.ViewModel;
            mipOptionsDialog.Owner = this;
            var result = mipOptionsDialog.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                e.PromptResult = PromptResult.Ok;
            }
            else
            {
                e.PromptResult = PromptResult.Cancel;
            }
        }

        /// <summary>
        /// Same Ok and Cancel mapping. The chosen planes stay on e.ViewModel for the raiser to
        /// read.
        /// </summary>
        void ViewModelBase_ZPlaneSelectDialogPrompted(object sender, ViewModelBase.ZPlaneSelectEventArgs e)
        {
            var zPlaneSelectDialog = new ZPlaneSelectDialog();
            zPlaneSelectDialog.DataContext = e.ViewModel;
            zPlaneSelectDialog.Owner = this;
            var result = zPlaneSelectDialog.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                e.PromptResult = PromptResult.Ok;
            }
            else
            {
                e.PromptResult = PromptResult.Cancel;
            }
        }

        /// <summary>
        /// Same Ok and Cancel mapping. On Cancel, any edits already made to e.ViewModel are not
        /// undone here.
        /// </summary>
        void ViewModelBase_ImageSelectionOptionsPrompted(object sender, ViewModelBase.ImageSelectionOptionsEventArgs e)
        {
            var saveImageSelectionDialog = new SaveImageSelectionDialog();
            saveImageSelectionDialog.DataContext = e.ViewModel;
            saveImageSelectionDialog.Owner = this;
            var result = saveImageSelectionDialog.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                e.PromptResult = PromptResult.Ok;
            }
            else
            {
                e.PromptResult = PromptResult.Cancel;
            }
        }

        /// <summary>
        /// Makes the mini viewer a square whose side is 40% of the viewer row's current height; a
        /// 900-pixel row gives 360 by 360. ActualHeight comes from the last layout pass and is 0
        /// before the first one. UpdateLayout applies the new size immediately.
        /// </summary>
        public void UpdateTileAlignmentViewerSize()
        {
            MiniViewer.Width = 0.4 * ViewerRow.ActualHeight;
            MiniViewer.Height = MiniViewer.Width;
            UpdateLayout();
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it reruns itself synchronously through the
        /// Dispatcher. It restores the width saved by CloseAlignmentPanel, or 500 if the panel has
        /// not been closed yet.
        /// </summary>
        public void OpenAlignmentWindow()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new VoidDelegate(OpenAlignmentWindow),
                     System.Windows.Threading.DispatcherPriority.Normal);
                return;
            }
            CollapsableImageAlignmentColumn.Width = alignmentPanelWidth;
            UpdateLayout();
        }

        /// <summary>
        /// Saves the current width before collapsing the column to Auto, so it sizes to its
        /// content. Closing twice in a row stores Auto, and a later open then keeps the Auto width.
        /// </summary>
        public void CloseAlignmentPanel()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new VoidDelegate(CloseAlignmentPanel),
                     System.Windows.Threading.DispatcherPriority.Normal);
                return;
            }
            alignmentPanelWidth = CollapsableImageAlignmentColumn.Width;
            CollapsableImageAlignmentColumn.Width = System.Windows.GridLength.Auto;
            UpdateLayout();
        }

        /// <summary>
        /// Static, so the dialog has no owner window. e.Value is written only on OK; on Cancel it
        /// keeps its previous contents.
        /// </summary>
        static void ViewModelBase_UserInputPrompted(object sender, StringPromptEventArgs e)
        {
            SimplePromptDialogViewModel vm = new SimplePromptDialogViewModel();
            vm.EnteredText = e.InitialValue;

            SimplePromptDialog viewer = new SimplePromptDialog();

            viewer.Title = e.Title;
            viewer.PromptText = e.Prompt;
            viewer.DataContext = vm;

            bool? result = viewer.ShowDialog();

            if (result.HasValue && result.Value == true)
            {
                e.Value = vm.EnteredText;
                e.PromptResult = PromptResult.Ok;
            }
            else
                e.PromptResult = PromptResult.Cancel;
        }

        /// <summary>
        /// With Multiselect on, only SelectedFilenames is set; otherwise only SelectedFilename is
        /// set. RestoreDirectory puts the process's current directory back after the dialog closes.
        /// A null title keeps the dialog's default.
        /// </summary>
        static void ViewModelBase_OpenFilePrompted(object sender, OpenFilePromptEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();

            openFileDialog.InitialDirectory = e.InitialDirectory;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = e.Filter;
            openFileDialog.DefaultExt = e.DefaultExt;
            openFileDialog.FileName = e.DefaultFilename;
            openFileDialog.Multiselect = e.Multiselect;
            if (e.Title != null)
                openFileDialog.Title = e.Title;

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (openFileDialog.Multiselect)
                {
                    e.SelectedFilenames = openFileDialog.FileNames;
                }
                else
                {
                    e.SelectedFilename = openFileDialog.FileName;
                }
                e.Result = PromptResult.Ok;
            }
            else
                e.Result = PromptResult.Cancel;
        }

        /// <summary>
        /// FilterIndex is passed in and read back, so the caller learns which filter the user
        /// picked; Windows Forms counts filters from 1. On Cancel, the file name and index in e are
        /// unchanged.
        /// </summary>
        static void ViewModelBase_SaveFilePrompted(object sender, SaveFilePromptEventArgs e)
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog();

            saveFileDialog.InitialDirectory = e.InitialDirectory;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = e.Filter;
            saveFileDialog.AddExtension = e.AddExtension;
            saveFileDialog.DefaultExt = e.DefaultExt;
            saveFileDialog.FileName = e.DefaultFilename;
            saveFileDialog.FilterIndex = e.FilterIndex;
            if (e.Title != null)
                saveFileDialog.Title = e.Title;

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                e.SelectedFilename = saveFileDialog.FileName;
                e.FilterIndex = saveFileDialog.FilterIndex;
                e.Result = PromptResult.Ok;
            }
            else
                e.Result = PromptResult.Cancel;
        }

        /// <summary>
        /// From another thread it runs synchronously on the UI thread, so the raiser blocks until
        /// the box closes and then reads e.Result. Before the window is loaded, the box is shown
        /// without an owner. NotAgain goes through a local because a property cannot be passed by
        /// ref, and the checkbox state is copied back afterwards.
        /// </summary>
        private void ViewModelBase_MessagePrompted(object sender, ShowMessageEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ViewModelBase_MessagePrompted(sender, e));
                return;
            }

            var notAgain = e.NotAgain;

            if (IsLoaded)
                e.Result = MessageBoxDialog.Show(this, e.Message, e.Caption, e.Buttons, e.Image, e.CustomImageSource, e.TimeSpan, e.ShowNotAgain, ref notAgain, e.CustomButtons);
            else
                e.Result = MessageBoxDialog.Show(null, e.Message, e.Caption, e.Buttons, e.Image, e.CustomImageSource, e.TimeSpan, e.ShowNotAgain, ref notAgain, e.CustomButtons);

            e.NotAgain = notAgain;
        }

        /// <summary>
        /// A modeless window is returned in e.Window so the raiser can keep and close it, and it
        /// gets minimize, restore and resizing. Position is relative to this window: Position
        /// (50,30) with this window at (100,200) places the dialog at (150,230). A Size switches
        /// off SizeToContent so the given size sticks.
        /// </summary>
        private void ViewModelBase_CustomDialogPrompted(object sender, ShowCustomDialogEventArgs e)
        {
            if (e.Modeless)
            {
                WindowBase window = CustomDialog.ShowModeless(this, e.Caption, e.View);
                window.RestoreButtonVisibility = Visibility.Visible;
                window.MinimizeButtonVisibility = Visibility.Visible;
                window.ResizeMode = ResizeMode.CanResize;
                if (e.Position.HasValue)
                {
                    window.Left = e.Position.Value.X + this.Left;
                    window.Top = e.Position.Value.Y + this.Top;
                }
                if (e.Size.HasValue)
                {
                    window.SizeToContent = System.Windows.SizeToContent.Manual;
                    window.Width = e.Size.Value.Width;
                    window.Height = e.Size.Value.Height;
                }
                e.Window = window;
            }
            else
            {
                CustomDialog.Show(this, e.Caption, e.View);
            }
        }

        /// <summary>
        /// Runs e.Method with e.Args on the UI thread. From another thread it is either queued
        /// (Async) or run while the caller waits. On the UI thread it runs immediately, whatever
        /// Async says.
        /// </summary>
        private void ViewModelBase_SynchronizeRequested(object sender, ViewModelBase.SynchronizeEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (e.Async)
                    Dispatcher.BeginInvoke(e.Method, System.Windows.Threading.DispatcherPriority.Normal, e.Args);
                else
                    Dispatcher.Invoke(e.Method, System.Windows.Threading.DispatcherPriority.Normal, e.Args);
                return;
            }

            e.Method.DynamicInvoke(e.Args);
        }

        /// <summary>
        /// Runs method with args on the UI thread. A caller on another thread waits until the
        /// method finishes.
        /// </summary>
        void Synchronize(Delegate method, params object[] args)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(method, System.Windows.Threading.DispatcherPriority.Normal, args);
                return;
            }

            method.DynamicInvoke(args);
        }

        /// <summary>
        /// The dialog opens at e.SelectedPath within e.RootFolder. SelectedPath is replaced only on
        /// OK.
        /// </summary>
        static void ViewModelBase_DirectoryPrompted(object sender, DirectoryPromptEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();

            folderDialog.RootFolder = e.RootFolder;
            folderDialog.SelectedPath = e.SelectedPath;
            folderDialog.ShowNewFolderButton = e.ShowNewFolderButton;
            if (e.Description != null)
                folderDialog.Description = e.Description;

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                e.SelectedPath = folderDialog.SelectedPath;
                e.Result = PromptResult.Ok;
            }
            else
                e.Result = PromptResult.Cancel;
        }
        /// <summary>
        /// Converts the color component by component, alpha included, between the WPF and
        /// System.Drawing types in both directions. On Cancel, e.Color is left as it was.
        /// </summary>
        static void ViewModelBase_ColorPrompted(object sender, ColorPromptEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();

            colorDialog.Color = System.Drawing.Color.FromArgb(e.Color.A, e.Color.R, e.Color.G, e.Color.B);

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                e.Color = System.Windows.Media.Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
                e.Result = PromptResult.Ok;
            }
            else
                e.Result = PromptResult.Cancel;
        }

        /// <summary>
        /// DialogResult is preset to false, so any close the dialog does not mark as accepted
        /// counts as Cancel. In that case the name, manager and template in e are left unchanged.
        /// </summary>
        private void ViewModelBase_NewTileLayerPrompt(object sender, NewTileLayerPromptEventArgs e)
        {
            TileSetCreateViewModel vm = new TileSetCreateViewModel(viewModel.PerseusApplication, e.InitialTileLayerManager, e.InitialTileLayerName);
            vm.DialogResult = false;

            TileLayerCreateDialog m = new TileLayerCreateDialog();
            m.DataContext = vm;
            m.Owner = this;
            m.ShowDialog();

            if (vm.DialogResult)
            {
                e.Ok = true;
                e.TileLayerName = vm.TileLayerName;
                e.TileLayerManager = vm.SelectedTileLayerManager;
                e.TileSetTemplate = vm.SelectedTileSetTemplate;
            }
            else
            {
                e.Ok = false;
            }
        }

        /// <summary>The main viewer, or the tile-alignment viewer where a layout (manual stitch, Z stack) shows it instead.</summary>
        private Rendario.Applications.Perseus.Views.ViewerControl ShownViewer => ViewerControl.IsVisible ? ViewerControl : MiniViewerControl;

        /// <summary>
        /// A viewer with zero size shows a message and leaves e.Bitmap untouched, so the raiser
        /// must handle the case where no bitmap was supplied. Otherwise the bitmap comes from
        /// whichever viewer ShownViewer picks.
        /// </summary>
        private void ViewModelBase_ScreenshotRequested(object sender, ScreenshotRequestEventArgs e)
        {
            if (ShownViewer.ActualWidth <= 0 || ShownViewer.ActualHeight <= 0)
            {
                MessageBoxDialog.Show(this, "The canvas is not viewable so no screenshot will be taken.", "No Screenshot", ShowMessageButtons.OK, ShowMessageImage.Info);
                return;
            }

            // this will fail if called when window is closing
            if (ShownViewer.IsVisible)
                e.Bitmap = ShownViewer.TakeScreenshot();
        }

        /// <summary>
        /// Chooses between two save paths by format. Tiff renders the whole selection into one
        /// bitmap and saves it in the format given by the file extension. Every other format
        /// streams the selection in tiles through a background saver that shows a cancellable
        /// progress dialog. The scale bar is left out when AddScaleBar is false.
        /// </summary>
        private void ViewModelBase_RequestSaveSelection(object sender, SaveSelectionRequestEventArgs args)
        {
            // this will fail if called when window is closing
            if (ShownViewer.IsVisible)
            {
                if (args.FileFormat == Rendario.Applications.Perseus.Project.ImageFormat.Tiff)
                {
                    using (Bitmap selection = ShownViewer.GetSelection(args.Area, args.TargetSize, !args.AddScaleBar))
                    {
                        string filename = args.Filename;
                        filename = filename.Trim();
                        // A name that is blank after trimming skips the save.
                        if (filename.Length > 0)
                        {
                            // Extensions are matched after ToLower, so "scan.TIF" is saved as
                            // TIFF. An unrecognized extension falls back to the bitmap's own Save
                            // with no format argument.
                            string ext = System.IO.Path.GetExtension(filename).ToLower();
                            switch (ext)
                            {
                                case ".png":
                                    selection.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
                                    break;
                                case ".tif":
                                case ".tiff":
                                    selection.Save(filename, System.Drawing.Imaging.ImageFormat.Tiff);
                                    break;
                                case ".bmp":
                                    selection.Save(filename, System.Drawing.Imaging.ImageFormat.Bmp);
                                    break;
                                case ".jpg":
                                case ".jpeg":
                                    selection.Save(filename, System.Drawing.Imaging.ImageFormat.Jpeg);
                                    break;
                                default:
                                    selection.Save(filename);
                                    break;
                            }
                        }
                        // The confirmation has no buttons and closes on its own after three
                        // seconds.
                        MessageBoxDialog.Show(this, "Saved as " + filename, "Saving selection", ShowMessageButtons.None, ShowMessageImage.Info, null, TimeSpan.FromSeconds(3));
                    }
                }
                else
                {
                    // The enumerator and the saver receive the same 512 by 512 cap, so both agree
                    // on the largest tile size.
                    const int largeTileWidth = 512;
                    const int largeTileHeight = 512;
                    BackgroundProcess saver;
                    System.Drawing.Size maxTileSize = new System.Drawing.Size(largeTileWidth, largeTileHeight);
                    var enumerator = ShownViewer.EnumerateSelection(args.Area, args.Filename, args.TargetSize, maxTileSize, !args.AddScaleBar);
                    string ext = System.IO.Path.GetExtension(args.Filename).ToLower();
                    if (args.FileFormat == Rendario.Applications.Perseus.Project.ImageFormat.HdView) {
                        // HdView uses its own saver; every other non-Tiff format goes through the
                        // tiled TIFF saver.
                        saver = new Rendario.Applications.Perseus.Views.Utilities.AreaSelectionHDViewSaver(enumerator, maxTileSize, args.TargetSize, args.Filename);
                    } else {
                        saver = new Rendario.Applications.Perseus.Views.Utilities.AreaSelectionTiffSaver(enumerator, maxTileSize, args.TargetSize, args.Filename);
                    }
                    // The progress dialog's cancel action stops the background saver.
                    EventHandler cancelHandler = delegate(object s, EventArgs cancelArgs) {
                        saver.Cancel();
                    };
                    IProgressDialog pd = null;
                    // pd is created in Started and used by ProgressChanged and Finished, so those
                    // two handlers depend on Started having fired first.
                    saver.Started += delegate(object s, EventArgs e) {
                        pd = viewModel.MessageService.ShowProgressDialog(string.Format("Saving to {0}", System.IO.Path.GetFileName(args.Filename)), "Remaining time: estimating...", true, true, cancelHandler);
                    };
                    saver.ProgressChanged += delegate(object s, BackgroundProcessProgressChangedEventArgs e) {
                        pd.UpdateProgress(e.ProgressPercentage);
                        // The remaining time prints as days.hours:minutes:seconds, for example
                        // 0.01:02:03.
                        pd.UpdateText("Remaining time: " + e.EstimatedTimeLeft.ToString("d\\.hh\\:mm\\:ss"));
                    };
                    // Closes the progress dialog and shows any error from the background run.
                    saver.Finished += delegate(object s, BackgroundProcessFinishedEventArgs e) {
                        pd.Close();
                        if (e.Error != null)
                            MessageBoxDialog.Show(this, e.Error.Message, "Saving selection", ShowMessageButtons.OK, ShowMessageImage.Error);
                    };
                    // Starts the save. Progress and the result arrive only through the events
                    // attached above.
                    saver.Run();
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Note: This event can be quite late, resulting in common language runtime termination 
            if (e.ExceptionObject is Exception)
            {
                // Objects that are not Exceptions are logged and shown as text instead.
                HandleUnhandledException((Exception)e.ExceptionObject);
            }
            else
            {
                Log.Write("CurrentDomain_UnhandledException caught, non-CLR Exception: " + e.ExceptionObject);
                ShowUnhandledException("Unhandled exception: " + e.ExceptionObject);
            }
        }

        /// <summary>
        /// Marking the exception handled keeps the application running after the message box is
        /// dismissed.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            HandleUnhandledException(e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// Logs and shows the exception on the UI thread. A call from another thread waits for that
        /// through Invoke.
        /// </summary>
        private void HandleUnhandledException(Exception ex)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new VoidDelegate(delegate { HandleUnhandledException(ex); }), System.Windows.Threading.DispatcherPriority.Normal, null);
                return;
            }

            Log.WriteException("Unhandled Exception.", "InternalError", "PerseusMainWindow", ex);
            ShowUnhandledException(ex.Message);
        }

        /// <summary>
        /// If the window is loaded and visible, the box is owned by it and the application keeps
        /// running. Otherwise the box has no owner, and the application then shuts down with exit
        /// code 1.
        /// </summary>
        void ShowUnhandledException(string message)
        {
            Window owner = null;
            if (IsLoaded && IsVisible)
                owner = this;

            MessageBoxDialog.Show(owner, message, "Unhandled Exception", ShowMessageButtons.OK, ShowMessageImage.Error);
            if (owner == null)
                System.Windows.Application.Current.Shutdown(1);
        }

        /// <summary>
        /// appRequestedClose marks a close started by AppClose, which makes Window_Closing skip the
        /// Quit check. windowClosing marks that Quit is running from Window_Closing, so a
        /// RequestClose raised during Quit does not call Close again.
        /// </summary>
        private bool appRequestedClose = false;
        private bool windowClosing = false;
        /// <summary>
        /// Does nothing while Window_Closing is already quitting.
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
        /// Saves the window position on every attempt. A close from the user runs
        /// FileMenuViewModel.Quit when quitting is enabled and is cancelled otherwise; a close from
        /// AppClose skips that check. When the close goes ahead, the microscope controls window is
        /// closed and the view model disposed, so nothing may use the view model afterwards.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (viewModel != null)
            {
                viewModel.LastWindowPosition = new System.Windows.Point(this.Left, this.Top);
                if (!appRequestedClose)
                {
                    if (viewModel.FileMenuViewModel.QuitEnabled)
                    {
                        windowClosing = true;
                        viewModel.FileMenuViewModel.Quit();
                    }
                    else
                    {
                        // While QuitEnabled is false, a close from the user is refused and the
                        // window stays open.
                        e.Cancel = true;
                    }
                }
            }

            if (!e.Cancel)
            {
                if (microscopeControls != null)
                {
                    microscopeControls.Close();
                    microscopeControls = null;
                }
                if (viewModel != null)
                    viewModel.Dispose();
            }
        }

        private void aboutMenu_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog aboutDialog = new AboutDialog();
            aboutDialog.DataContext = viewModel.AboutViewModel;
            aboutDialog.Owner = this;
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// Bound to whichever view model raised the request, not to a fixed one.
        /// </summary>
        public void ShowProjectHistory(object requestingViewModel)
        {
            ProjectHistoryWindow ph = new ProjectHistoryWindow();
            ph.DataContext = requestingViewModel;
            ph.Owner = this;
            ph.ShowDialog();
        }

        /// <summary>
        /// Defaults are refreshed on the project history view model before the dialog opens, even
        /// though the dialog's DataContext is the object passed in.
        /// </summary>
        public void ShowNewProjectDialog(object datacontext)
        {
            viewModel.ProjectHistoryViewModel.RefreshDefaults();
            NewProjectWindow ph = new NewProjectWindow();
            ph.DataContext = datacontext;
            ph.Owner = this;
            ph.ShowDialog();
        }

        /// <summary>
        /// Clears the name, so each import dialog starts with an empty name field.
        /// </summary>
        public void ShowImportProjectDialog()
        {
            viewModel.ProjectHistoryViewModel.NewProjectName = string.Empty;
            ImportProjectDialog ipd = new ImportProjectDialog();
            ipd.DataContext = viewModel.ProjectHistoryViewModel;
            ipd.Owner = this;
            ipd.ShowDialog();
        }

        public void ShowProjectProperties()
        {
            ProjectPropertiesWindow pph = new ProjectPropertiesWindow();
            pph.DataContext = viewModel.ProjectPropertiesViewModel;
            pph.Owner = this;
            pph.ShowDialog();
        }

        /// <summary>
        /// Shares ProjectPropertiesViewModel with the project properties window, so choices made
        /// here are visible there.
        /// </summary>
        public void ShowHolderSelection()
        {
            HolderSelectWindow pph = new HolderSelectWindow();
            pph.DataContext = viewModel.ProjectPropertiesViewModel;
            pph.Owner = this;
            pph.ShowDialog();
        }

        /// <summary>
        /// Modeless, bound to the main view model.
        /// </summary>
        public void ShowFiducialList()
        {
            CustomDialog.ShowModeless(this, "Fiducials", new FiducialListView { DataContext = viewModel });
        }

        /// <summary>
        /// The owner is set only when this window is loaded and visible, so a bug report can still
        /// appear during startup or while the window is hidden.
        /// </summary>
        public void ShowBugReport(object requestingViewModel)
        {
            Window owner = null;
            if (IsLoaded && IsVisible)
                owner = this;

            BugReportWindow bugReportWindow = new BugReportWindow();
            bugReportWindow.DataContext = requestingViewModel;
            bugReportWindow.Owner = owner;
            bugReportWindow.ShowDialog();
        }

        /// <summary>
        /// Number of open dialogs shown as modal by ShowDialog&lt;DIALOG&gt;. The owner is
        /// re-enabled only when this count drops below 1.
        /// </summary>
        int modalDialogCount = 0;
        /// <summary>
        /// Shows a dialog of type DIALOG bound to viewModel. Modal dialogs open with Show rather
        /// than ShowDialog, so the caller is not blocked; modality is imitated by disabling the
        /// owner's native window. The Owner is set only when the owner has a presentation source.
        /// Modal dialogs are always queued on the Dispatcher. Modeless ones are queued only from
        /// other threads; on the UI thread they open immediately, then a Background-priority Invoke
        /// lets pending higher-priority work run before returning.
        /// </summary>
        public void ShowDialog<DIALOG>(object viewModel, bool isModal, Window owner = null) where DIALOG : Window, new()
        {
            Action dialogAction;
            if (isModal)
            {
                dialogAction = new Action(delegate
                {
                    var dialog = new DIALOG();
                    // Hooked to Closing, so the count drops and the owner is re-enabled while the
                    // dialog is still closing.
                    dialog.Closing += ModalDialog_Closed;
                    if (PresentationSource.FromVisual(owner ?? this) != null)
                        dialog.Owner = owner ?? this;
                    dialog.DataContext = viewModel;
            
                    // The owner, or this window, is disabled even when it could not be set as the
                    // WPF Owner.
                    var parentHandle = new WindowInteropHelper(owner ?? this).Handle;
                    EnableWindow(parentHandle, false);
                    ++modalDialogCount;
                    dialog.Show();
                    dialog.Activate();
                });
            }
            else
            {
                dialogAction = new Action(delegate
                {
                    var dialog = new DIALOG();
                    dialog.Closed += Dialog_Closed;
                    if (PresentationSource.FromVisual(owner ?? this) != null)
                        dialog.Owner = owner ?? this;
                    dialog.DataContext = viewModel;
                    dialog.Show();
                });
            }

            if (isModal || !IsUIThread())
            {
                Dispatcher.BeginInvoke(dialogAction);
            }
            else
            {
                dialogAction();
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
            }
        }

        /// <summary>
        /// Unsubscribes, lowers the count and, once no modal dialog remains, re-enables the
        /// dialog's Owner. This window is activated afterwards when the call is on the thread
        /// treated as the UI thread.
        /// </summary>
        void ModalDialog_Closed(object sender, EventArgs e)
        {
            Window window = (Window)sender;
            window.Closing -= ModalDialog_Closed;
            --modalDialogCount;
            if (modalDialogCount < 1)
            {
                var thisHandle = new WindowInteropHelper(window).Handle;
                EnableWindow(thisHandle, false);
                if (window.Owner != null)
                {
                    var ownerHandle = new WindowInteropHelper(window.Owner).Handle;
                    EnableWindow(ownerHandle, true);
                }
            }
            if (IsUIThread())
                this.Activate();
        }

        /// <summary>
        /// Reactivates this window after a modeless dialog closes, but only on the thread treated
        /// as the UI thread.
        /// </summary>
        void Dialog_Closed(object sender, EventArgs e)
        {
            if (IsUIThread())
                this.Activate();
        }

        /// <summary>
        /// Refreshes the shared list before showing it. The result is a layer group only if the
        /// dialog was accepted with a row selected; otherwise it is null.
        /// </summary>
        private void ViewModelBase_RequestSelectLayerGroup(object sender, SelectLayerGroupEventArgs args)
        {
            viewModel.LayerGroupsViewModel.Refresh();

            LayerGroupsDialog viewer = new LayerGroupsDialog(viewModel.LayerGroupsViewModel);
            viewer.Owner = this;
            viewer.Title = args.Title;
            viewer.ShowDialog();

            if (viewModel.LayerGroupsViewModel.Accepted && viewModel.LayerGroupsViewModel.SelectedItem != null)
                args.SelectedLayerGroup = viewModel.LayerGroupsViewModel.SelectedItem.LayerGroup;
            else
                args.SelectedLayerGroup = null;
        }

        /// <summary>
        /// Treats managed thread 1 as the UI thread. Throwing and catching immediately gives the
        /// logged exception a stack trace without interrupting the caller.
        /// </summary>
        void CheckUIThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != 1)
            {
                try
                {
                    throw new InvalidOperationException("UI method called from worker thread");
                }
                catch (Exception exc)
                {
                    Log.Write(exc);
                }
            }
        }

        /// <summary>
        /// Same thread-1 test as CheckUIThread. The dialog code uses it to decide between running
        /// directly and going through the Dispatcher.
        /// </summary>
        bool IsUIThread()
        {
            return Thread.CurrentThread.ManagedThreadId == 1;
        }

        private void importProjectMenu_Click(object sender, RoutedEventArgs e) {
            ShowImportProjectDialog();
        }

        /// <summary>
        /// Toggles the expander only when the click landed on a direct child of the element that
        /// raised the event. Clicks on controls nested deeper inside that child leave it alone.
        /// </summary>
        private void OnPreviewMouseDown(object sender, MouseEventArgs e) {
            System.Windows.FrameworkElement element = e.OriginalSource as System.Windows.FrameworkElement;
            if (element != null && object.Equals(element.Parent, sender))
                this.OnMouseDown(sender, e);
        }
        
        /// <summary>
        /// Marks the event handled, so the click that toggled the expander goes no further.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e) {
            MicroscopePanelExpander.IsExpanded = !MicroscopePanelExpander.IsExpanded;
            e.Handled = true;
        }
    }
}
