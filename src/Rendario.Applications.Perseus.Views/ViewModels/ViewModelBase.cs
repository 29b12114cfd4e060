/*
 * A static request bus between view models and the main window. A view model names an event, and
 * Raise finds that event's delegate by reflection, runs it on the UI thread and returns the same
 * arguments, which the window's handler fills with its answer. The prompt helpers build on Raise
 * and turn any answer other than Ok into null or false. Because the option arguments start out as
 * Cancel, a prompt with no handler reads as cancelled. RunWithNotice shows a notice through the
 * same bus, runs the work on a worker task and delivers the outcome back on the UI thread.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Rendario.Common;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>Base of the view models and the static bus through which they ask the main window for UI (on the UI thread).</summary>
    public abstract class ViewModelBase : Maps.Plugins.ViewModels.Notifier
    {
        public static SplashScreenViewModel SplashScreen { get; set; }

        public static bool UseTopMostDialogs => Maps.UI.ViewModels.ViewModelBase.UseTopMostDialogs;

        public static void SetSplashScreenMessage(string message)
        {
            // The property is read once, so a reset to null between the check and the write cannot
            // be hit.
            var splash = SplashScreen;
            if (splash != null)
            {
                splash.Message = message;
            }
        }

        /// <summary>
        /// Raise looks these events up by name as private static fields, so every request string
        /// must name one of them. Callers pass it with nameof.
        /// </summary>
        public static event EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;
        public static event EventHandler<ShowMessageEventArgs> MessagePrompted;
        public static event EventHandler<ShowCustomDialogEventArgs> CustomDialogPrompted;
        public static event EventHandler<SynchronizeEventArgs> SynchronizeRequested;
        public static event EventHandler<SaveFilePromptEventArgs> SaveFilePrompted;
        public static event EventHandler<OpenFilePromptEventArgs> OpenFilePrompted;
        public static event EventHandler<OpenFilePromptEventArgs> OpenMultipleFilesPrompted;
        public static event EventHandler<StringPromptEventArgs> UserInputPrompted;
        public static event EventHandler<ColorPromptEventArgs> ColorPrompted;
        public static event EventHandler<NewTileLayerPromptEventArgs> NewTileLayerPrompt;
        public static event EventHandler RequestClose;
        public static event EventHandler<RestartEventArgs> RequestRestart;
        public static event EventHandler<ShowEventArgs> RequestShowNewProject;
        public static event EventHandler RequestShowImportProject;
        public static event EventHandler<ShowEventArgs> RequestShowProjectHistory;
        public static event EventHandler RequestProjectProperties;
        public static event EventHandler RequestHolderSelection;
        public static event EventHandler RequestFiducialList;
        public static event EventHandler<ShowStitchingOptionsEventArgs> StitchingOptionsPrompted;
        public static event EventHandler<MipOptionsEventArgs> MipOptionsPrompted;
        public static event EventHandler<ZPlaneSelectEventArgs> ZPlaneSelectDialogPrompted;
        public static event EventHandler<ShowAlignmentQuestionEventArgs> AlignmentQuestionPrompted;
        public static event EventHandler<ImageSelectionOptionsEventArgs> ImageSelectionOptionsPrompted;
        public static event EventHandler<FiducialPromptEventArgs> FiducialPrompt;
        public static event EventHandler<ShowWorkingProgressEventArgs> RequestShowProgress;
        public static event EventHandler<ShowWorkingProgressEventArgs> RequestShowWorking;
        public static event EventHandler<SelectLayerGroupEventArgs> RequestSelectLayerGroup;
        public static event EventHandler<ScreenshotRequestEventArgs> RequestScreenshot;
        public static event EventHandler<SaveSelectionRequestEventArgs> RequestSaveSelection;
        public static event EventHandler ShowTemplates;
        public static event EventHandler<EventArgs<TileSetTemplate>> CreateTemplate;
        public static event EventHandler<DuplicateProjectEventArgs> DuplicateProjectPrompt;
        public static event EventHandler<ShowEventArgs> RequestShowBugReport;
        public static event EventHandler<GlobalAlignmentEventArgs> RequestFineAlignment;
        public static event EventHandler<GlobalAlignmentEventArgs> RequestGlobalAlignment;
        public static event EventHandler ShowHolderAlignment;
        public static event EventHandler<AlignTilesEventArgs> RequestAlignTiles;
        public static event EventHandler RequestShowZStackBrowser;
        public static event EventHandler<AlignLayerEventArgs> RequestAlignLayer;

        public static void OnUIThread(Action action)
        {
            // With no WPF Application, or when already on the UI thread, the action runs inline.
            // Otherwise Invoke blocks the caller until the action has run.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>Raises the named request on the UI thread and hands back its arguments with the window's answer.</summary>
        internal static T Raise<T>(string request, object sender, T args) where T : EventArgs
        {
            // Reads the delegate behind the named event. It is null when nothing has subscribed,
            // and the arguments then come back with their defaults.
            var handler = typeof(ViewModelBase).GetField(request, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The delegate is tried as both handler shapes, because the events are declared with
            // either EventHandler<T> or plain EventHandler; only the matching cast is non-null.
            OnUIThread(() =>
            {
                (handler as EventHandler<T>)?.Invoke(sender, args);
                (handler as EventHandler)?.Invoke(sender, args);
            });
            // The same object is returned, so a handler's writes, such as a selected file name or
            // a PromptResult, reach the caller.
            return args;
        }

        /// <summary>Runs work on a worker thread behind a working or progress notice, then on the UI thread shows its error or hands its result on.</summary>
        internal static void RunWithNotice<T>(WorkingAndProgressViewModel notice, Func<T> work, Action<T> done, Action<Exception> failed = null)
        {
            // The notice is shown before the work starts. A notice with ShowsProgress goes to the
            // progress window, any other to the working one.
            Raise(notice.ShowsProgress ? nameof(RequestShowProgress) : nameof(RequestShowWorking), null, new ShowWorkingProgressEventArgs { ViewModel = notice });
            // The continuation runs on a pool thread and hops to the UI thread. The notice is
            // closed before either done or the error handler runs, whether the work succeeded or
            // failed.
            System.Threading.Tasks.Task.Run(work).ContinueWith(t => OnUIThread(() =>
            {
                notice.Close();
                // A faulted task has a non-null Exception, and GetBaseException unwraps it to the
                // underlying error. Without a failed callback, that error is logged and shown
                // under the notice's caption.
                if (t.Exception == null)
                {
                    done(t.Result);
                }
                else
                {
                    (failed ?? (ex => ShowError(notice.Caption, ex)))(t.Exception.GetBaseException());
                }
            }));
        }

        internal static ICommand Command(Action execute, Func<bool> canExecute = null) => new Maps.Plugins.ViewModels.UiRelayCommand(execute, canExecute);

        /// <summary>
        /// The seconds become the message's TimeSpan, so the default of 0 gives TimeSpan.Zero.
        /// </summary>
        internal static void ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, double seconds = 0) =>
            Raise(nameof(MessagePrompted), null, new ShowMessageEventArgs { Message = message, Caption = caption, Buttons = buttons, Image = image, TimeSpan = TimeSpan.FromSeconds(seconds) });

        internal static void ShowError(string caption, Exception ex)
        {
            // The full exception is written to the log, while the user sees only its Message.
            Logging.Log.WriteException(caption, "Error", "ViewModel", ex);
            ShowMessage(ex.Message, caption, ShowMessageButtons.OK, ShowMessageImage.Error);
        }

        internal static string PromptSaveFile(string title, string filter, string defaultFilename)
        {
            // FilterIndex 1 selects the first entry of the filter list, since file dialog filter
            // indexes count from 1.
            var args = Raise(nameof(SaveFilePrompted), null, new SaveFilePromptEventArgs { Title = title, Filter = filter, DefaultFilename = defaultFilename, FilterIndex = 1 });
            return args.Result == PromptResult.Ok ? args.SelectedFilename : null;
        }

        internal static string[] PromptOpenFiles(string title, string filter, bool multiselect)
        {
            var args = Raise(multiselect ? nameof(OpenMultipleFilesPrompted) : nameof(OpenFilePrompted), null, new OpenFilePromptEventArgs { Title = title, Filter = filter, Multiselect = multiselect });
            // Any answer other than Ok gives null. A single-file choice is still returned as a
            // one-element array, so callers handle both modes alike.
            return args.Result != PromptResult.Ok ? null : multiselect ? args.SelectedFilenames : new[] { args.SelectedFilename };
        }

        internal static string PromptUserInput(string title, string prompt, string initialValue)
        {
            var args = Raise(nameof(UserInputPrompted), null, new StringPromptEventArgs { Title = title, Prompt = prompt, InitialValue = initialValue });
            // Returns null unless the user confirmed. The text is passed on as entered.
            return args.PromptResult == PromptResult.Ok ? args.Value : null;
        }

        /// <remarks>Generic: Raise needs the handler's exact EventHandler type.</remarks>
        internal static bool PromptOptions<T>(string request, T args) where T : OptionsPromptEventArgs => Raise(request, null, args).PromptResult == PromptResult.Ok;

        /// <summary>Hosts a view in a modeless window at a position relative to the main window.</summary>
        internal static void ShowModelessDialog(string caption, System.Windows.Controls.Control view, Point position) =>
            Raise(nameof(CustomDialogPrompted), null, new ShowCustomDialogEventArgs { Caption = caption, View = view, Modeless = true, Position = position });

        /// <summary>
        /// With no subscriber, the delegate runs at once on the calling thread and async is
        /// ignored. Otherwise the subscriber receives the delegate, its arguments and the async
        /// flag.
        /// </summary>
        public static void Synchronize(bool async, Delegate method, params object[] args)
        {
            if (SynchronizeRequested == null)
            {
                method.DynamicInvoke(args);
            }
            else
            {
                SynchronizeRequested(null, new SynchronizeEventArgs { Async = async, Method = method, Args = args });
            }
        }

        public class SynchronizeEventArgs : EventArgs
        {
            public bool Async { get; set; }
            public Delegate Method { get; set; }
            public object[] Args { get; set; }
        }

        /// <summary>
        /// PromptResult starts as Cancel, so an option prompt nobody answers counts as cancelled.
        /// ViewModel is the options object the dialog edits.
        /// </summary>
        public class OptionsPromptEventArgs : EventArgs
        {
            public object ViewModel { get; set; }
            public PromptResult PromptResult { get; set; } = PromptResult.Cancel;
        }

        public class ShowStitchingOptionsEventArgs : OptionsPromptEventArgs { }

        public class MipOptionsEventArgs : OptionsPromptEventArgs { }

        public class ZPlaneSelectEventArgs : OptionsPromptEventArgs { }

        public class ImageSelectionOptionsEventArgs : OptionsPromptEventArgs { }

        public class ShowAlignmentQuestionEventArgs : EventArgs
        {
            public AlignmentQuestionViewModel ViewModel { get; set; }
            /// <summary>
            /// Starts as Cancel, like the option prompts, so an unanswered question reads as
            /// cancelled.
            /// </summary>
            public AlignmentQuestionResult QuestionResult { get; set; } = AlignmentQuestionResult.Cancel;
        }
    }
}
