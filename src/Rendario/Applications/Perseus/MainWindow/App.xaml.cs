using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
        const int SW_SHOWMAXIMIZED = 3;
        private ViewModels.SplashScreenViewModel splashScreenViewModel;
        private Window splashScreen;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #region App_Startup

        private void App_Startup(object sender, StartupEventArgs e)
        {
            bool shouldNotShowSplash = false;
            bool shouldWait = false;
            bool shouldWaitForOtherProcess = false;
            bool findProject = false;
            string projectFolderPath = string.Empty;

            // The first argument is the executable path. Flags are matched case-insensitively.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string lowerArg = arg.ToLower();
                if (lowerArg == "-nosplash")
                {
                    shouldNotShowSplash = true;
                }
                if ( lowerArg == "-wait" )
                {
                    shouldWait = true;
                }
                if ( lowerArg == "-waitforotherprocess" )
                {
                    shouldWaitForOtherProcess = true;
                }
                // After "-project", the arguments are searched for the first existing file, and
                // its folder is used. Arguments that are not files are skipped.
                if ( lowerArg == "-project" )
                {
                    findProject = true;
                } 
                else if ( findProject && TryGetProjectFolder( arg, out projectFolderPath ) )
                {
                    findProject = false;
                }
            }


            // Closing the startup dialog, the only window so far, must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Process otherProcess = FindOtherInstance();

            if (otherProcess != null)
            {
                if ( shouldWaitForOtherProcess )
                {
                    // Waits up to 20 seconds for the other instance, then kills it.
                    otherProcess.WaitForExit( 20000 );
                    if ( !otherProcess.HasExited )
                    {
                        otherProcess.Kill();
                    }
                }
                else
                {
                    if ( !string.IsNullOrEmpty( projectFolderPath ) )
                    {
                        // The running instance takes the project, and this one exits without
                        // showing a window.
                        Rendario.Applications.Perseus.MainWindow.WinProc.WindowMessages.TrySendProjectFolderPath( otherProcess.MainWindowHandle, projectFolderPath );
                        Shutdown();
                        return;   // Exit this method execution pass.
                    }
                    else                
                    {
                        ViewModels.MessageBoxViewModel messageBoxSelectionViewModel = new ViewModels.MessageBoxViewModel();
                        messageBoxSelectionViewModel.Text = "Another instance of Maps is already running. What would you like to do?";
                        messageBoxSelectionViewModel.Buttons = ViewModels.ShowMessageButtons.YesNoCancel;
                        messageBoxSelectionViewModel.AddCustomButton( "Switch To", ViewModels.ShowMessageResult.Yes, true,  false );
                        messageBoxSelectionViewModel.AddCustomButton( "End Other Process", ViewModels.ShowMessageResult.No, false, false );
                        messageBoxSelectionViewModel.AddCustomButton( "Cancel", ViewModels.ShowMessageResult.Cancel, false, true );
                        messageBoxSelectionViewModel.Image = ViewModels.ShowMessageImage.Question;

                        MessageBoxDialog selectDialog = new MessageBoxDialog {
                            DataContext = messageBoxSelectionViewModel, Owner = null, Title = "Startup"
                        };
                        selectDialog.ShowDialog();

                        switch ( messageBoxSelectionViewModel.Result )
                        {
                            case ViewModels.ShowMessageResult.Yes :   // Switch To
                                BringOtherInstanceToFront( otherProcess );
                                Shutdown();
                                return;   // Exit this method execution pass.

                            case ViewModels.ShowMessageResult.No:  // Continue this instance and close the other instances of Maps.
                                // Each other instance in turn gets its main window closed, 10
                                // seconds to exit, then is killed; the loop ends when none is
                                // found.
                                otherProcess = FindOtherInstance();
                                while ( otherProcess != null )
                                {
                                    otherProcess.CloseMainWindow();
                                    otherProcess.WaitForExit( 10000 );
                                    if ( !otherProcess.HasExited )
                                    {
                                        otherProcess.Kill();
                                    }
                                    otherProcess = FindOtherInstance();
                                }
                                break;

                            case ViewModels.ShowMessageResult.Cancel:  // End execution.
                                Shutdown();
                                return;   // Exit this method execution pass.
                        }
                    }
                }
            }

            // From here on, closing the main window ends the program.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            if (shouldWait)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));
            }

            if (!shouldNotShowSplash)
            {
                splashScreenViewModel = new ViewModels.SplashScreenViewModel();
                ShowSplashScreen(splashScreenViewModel);
            }

            PerseusMainWindow window = null;
            try
            {
                window = new PerseusMainWindow();

                // Stays null when -nosplash was given.
                ViewModels.ViewModelBase.SplashScreen = this.splashScreenViewModel;
                window.Initialize();
                window.Show();
                window.Activate();

                window.WindowState = System.Windows.WindowState.Maximized;

                // The splash closes 500 ms later, on its own thread; startup does not wait for it.
                CloseSplashScreen(500);

                Views.Utilities.MouseHookSingleton.MouseHook.SetHook();

                if (!string.IsNullOrEmpty(projectFolderPath))
                {
                    window.Import(projectFolderPath);
                }
            }
            catch (Exception ex)
            {
                if (splashScreen != null)
                {
                    // The splash lives on another thread, so it is changed through its Dispatcher;
                    // dropping Topmost keeps the error box visible.
                    splashScreen.Dispatcher.Invoke(new Action(() => splashScreen.Topmost = false));
                }
                Log.WriteException("Initialization Exception.", "InternalError", "App startup", ex);
                ShowErrorMessage(ex.Message);

                // Also ends the splash thread, which would otherwise keep the process alive.
                Environment.Exit(1);
            }
        }

        #endregion // App_Startup


        bool TryGetProjectFolder( string arg, out string projectFolderPath ) 
        {
            if ( System.IO.File.Exists( arg ) )
            {
                // The project file's folder is taken, e.g. "C:\P\Proj\Proj.rproj" gives
                // "C:\P\Proj".
                projectFolderPath = System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( arg ) );
                return !string.IsNullOrEmpty( projectFolderPath );
            }
            else
            {
                projectFolderPath = null;
                return false;
            }
        }

        #region ShowSplashScreen

        private void ShowSplashScreen(ViewModels.SplashScreenViewModel splashScreenViewModel)
        {
            // Startup waits until the splash thread has set the field, so CloseSplashScreen finds it.
            var splashScreenSet = new System.Threading.ManualResetEventSlim();
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    Views.SplashScreen splashScreen = new Views.SplashScreen();
                    splashScreen.DataContext = splashScreenViewModel;
                    this.splashScreen = splashScreen;
                    splashScreenSet.Set();
                    splashScreen.ShowDialog();
                }));
            // WPF windows need an STA thread with their own dispatcher.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            splashScreenSet.Wait();
        }

        #endregion // ShowSplashScreen

        #region CloseSplashScreen

        private void CloseSplashScreen( int postponeTime = 0 )
        {
            if (splashScreen != null)
            {
                Window bckSplashScreen = splashScreen;

                // Send closing operation to UI thread.
                splashScreen.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        bckSplashScreen.Topmost = false;

                        // Sleeps on the splash thread, so the main window stays responsive.
                        System.Threading.Thread.Sleep( postponeTime );

                        bckSplashScreen.Close();

                        if (bckSplashScreen is IDisposable)
                        {
                            (bckSplashScreen as IDisposable).Dispose();
                        }
                    }));

                // Cleared at once so a second call does nothing; the queued close uses the copy.
                splashScreen = null;
            }
        }

        #endregion CloseSplashScreen 

        private void ShowErrorMessage(string message)
        {
            CloseSplashScreen();
            MessageBoxDialog.Show( null, message, "Initialization Error", ViewModels.ShowMessageButtons.OK, ViewModels.ShowMessageImage.Error );
        }

        #region AppStartup
        public static int CallMain(string arg)
        {
            System.Reflection.MethodInfo methodInfo = typeof(App).Assembly.EntryPoint;

            // Set before Main runs, so WPF resolves resources from this assembly rather than from
            // the process entry assembly.
            ResourceAssembly = typeof(App).Assembly;

            // Passes no arguments, so it only fits an entry point with no parameters.
            methodInfo.Invoke(null, System.Reflection.BindingFlags.Static, null, new object[] { }, null);
            return 0;
        }
        #endregion AppStartup

        /// <summary>
        /// Find another instance of Perseus.MainWindow that is already running.
        /// </summary>
        /// <returns>A Process object referring to another running application.  Or null.</returns>
        private Process FindOtherInstance()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Any other process with the same process name counts, compared ordinally; the first
            // one found is returned.
            Process otherProcess = Process.GetProcesses().Where(process => (process.Id != currentProcess.Id) && (process.ProcessName.Equals(currentProcess.ProcessName, StringComparison.Ordinal))).FirstOrDefault();

            return otherProcess;
        }

        private void BringOtherInstanceToFront(Process otherProcess)
        {
            // MainWindowHandle is zero when the other instance has no main window.
            ShowWindow(otherProcess.MainWindowHandle, SW_SHOWMAXIMIZED);
            SetForegroundWindow(otherProcess.MainWindowHandle);
        }
    }
}
