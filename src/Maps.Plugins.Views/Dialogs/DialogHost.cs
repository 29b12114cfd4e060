/*
 * DialogHost is a modal window whose buttons each run an optional command, record an optional
 * result and may close the window. All closing by code goes through CloseWithResult, which moves
 * to the window's thread, sets closingAllowed so OnClosing lets the close through even when the
 * user may not close, and uses isClosed to skip repeat closes. ShowModal picks an owner and a
 * topmost setting, hands itself to the content's view model as a closeable view, and then blocks
 * in ShowDialog. The static helpers run work on the application's dispatcher, and PresetButtons
 * gives each preset its results and labels.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using WpfTranslationLibrary;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    /// <summary>
    /// The one modal window behind every dialog of the dialog services: a content above a row of buttons.
    /// The result is the pressed button's; closing the window gives Cancel; a content that closes the dialog
    /// itself gives its IDialogResultAware.DialogResult (Ok without it).
    /// </summary>
    internal partial class DialogHost : TranslationModal, ICloseableView
    {
        /// <summary>
        /// Automation ids are this prefix, then "Ok" or the button's text, then "Button"; for
        /// example, a Yes button ends in "YesButton".
        /// </summary>
        private const string AutomationPrefix = "MapsUIMapsUIIdentifiersDialog";
        /// <summary>
        /// When canClose is false, the window's close button is hidden and closes started by the
        /// user are cancelled.
        /// </summary>
        private readonly bool canClose;
        /// <summary>
        /// closingAllowed is set just before a close made by code, so OnClosing lets that close
        /// through.
        /// </summary>
        private bool closingAllowed;
        /// <summary>
        /// isClosed is set by OnClosed, so a later CloseWithResult only updates Result.
        /// </summary>
        private bool isClosed;

        public DialogHost(string title, object content, object contentViewModel, bool canClose)
        {
            InitializeComponent();
            this.canClose = canClose;
            ContentViewModel = contentViewModel;
            // The title argument is a translation key, not display text.
            Title = TitleText.FromKey(title);
            Body.Content = content;
        }

        public object ContentViewModel { get; }
        /// <summary>
        /// Result stays Cancel when the window closes without a button or the content setting
        /// another result.
        /// </summary>
        public Result Result { get; private set; } = Result.Cancel;

        public HorizontalAlignment ButtonAlignment
        {
            get { return ButtonRow.HorizontalAlignment; }
            set { ButtonRow.HorizontalAlignment = value; }
        }

        /// <summary>
        /// A null result leaves Result unchanged, and closes=false keeps the dialog open after the
        /// button runs. The button can be pressed when it has no command or when its command can
        /// execute.
        /// </summary>
        public void AddButton(string text, ICommand command, Result? result, bool isDefault, bool isCancel, bool closes, string toolTip, string automationId)
        {
            ButtonRow.Items.Add(new DialogButton
            {
                Text = text,
                IsDefault = isDefault,
                IsCancel = isCancel,
                ToolTip = toolTip,
                AutomationId = automationId,
                Command = new UiRelayCommand(
                    p =>
                    {
                        // The command runs before the result is recorded and before the window
                        // closes.
                        command?.Execute(p);
                        if (result.HasValue)
                        {
                            Result = result.Value;
                        }

                        if (closes)
                        {
                            // Passing null keeps the result this button just set. This close works
                            // even when canClose is false.
                            CloseWithResult(null);
                        }
                    },
                    p => command == null || command.CanExecute(p)),
            });
        }

        public void AddPresetButtons(ButtonPreset preset)
        {
            var results = PresetButtons.Of(preset);
            for (var i = 0; i < results.Length; i++)
            {
                var text = PresetButtons.Text(results[i]);
                // The first button is the default and the last is the cancel button, so a lone OK
                // is both. For YesNoCancel, Yes is the default and Cancel the cancel button. OK's
                // automation id uses "Ok" rather than its text "OK".
                AddButton(text, null, results[i], i == 0, i == results.Length - 1, true, null,
                    AutomationPrefix + (results[i] == Result.Ok ? "Ok" : text) + "Button");
            }
        }

        public void CloseView()
        {
            // Content closes the dialog through ICloseableView. The result comes from
            // IDialogResultAware if the view model implements it, and is Ok otherwise.
            CloseWithResult(ContentViewModel is IDialogResultAware aware ? aware.DialogResult : Result.Ok);
        }

        /// <summary>Closes with the given result (null keeps the current one); allowed even when the user may not close.</summary>
        public void CloseWithResult(Result? result)
        {
            if (!CheckAccess())
            {
                // From another thread, the call is queued again on the window's dispatcher and
                // returns at once without waiting for the close.
                Dispatcher.BeginInvoke((Action)(() => CloseWithResult(result)));
                return;
            }

            if (result.HasValue)
            {
                Result = result.Value;
            }

            if (!isClosed)
            {
                closingAllowed = true;
                Close();
            }
        }

        /// <summary>Shows the dialog modally over the active window and returns its result.</summary>
        public Result ShowModal(bool topmost)
        {
            // The owner is the active visible window, or failing that the visible main window.
            // With neither, the dialog is centred on the screen.
            var owner = ActiveWindow();
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The dialog is topmost when asked, when it has no owner, or when its owner is
            // topmost.
            Topmost = topmost || owner == null || owner.Topmost;
            (ContentViewModel as IViewAware)?.RegisterCloseableView(this);
            // ShowDialog blocks until the window closes, so the returned Result is the final one.
            ShowDialog();
            return Result;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no PART_WindowClose element, nothing is hidden.
            if (!canClose && GetTemplateChild("PART_WindowClose") is UIElement closeButton)
            {
                closeButton.Visibility = Visibility.Collapsed;
            }
        }

        internal static Window ActiveWindow()
        {
            var app = Application.Current;
            if (app == null)
            {
                return null;
            }

            var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
            // The main window is used only when no window is both active and visible; null means
            // no visible candidate.
            return active ?? (app.MainWindow != null && app.MainWindow.IsVisible ? app.MainWindow : null);
        }

        internal static void Post(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // The action runs inline when there is no application or when already on its UI
            // thread; otherwise it is queued without waiting.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>Runs a dialog on the application's UI thread, waiting for it from any other thread.</summary>
        internal static T OnUiThread<T>(Func<T> show)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Invoke blocks the calling thread until show returns and passes its result back.
            // Without an application, show runs on the caller's thread.
            return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Only closes started by the user are cancelled; CloseWithResult sets closingAllowed
            // first.
            if (!canClose && !closingAllowed)
            {
                e.Cancel = true;
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            isClosed = true;
        }
    }

    /// <summary>A button of the DialogHost's button row.</summary>
    internal class DialogButton
    {
        public string Text { get; set; }
        public ICommand Command { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
        public string ToolTip { get; set; }
        public string AutomationId { get; set; }
    }

    /// <summary>A preset's buttons from left to right: the first is the default button, the last the cancel button.</summary>
    public static class PresetButtons
    {
        public static Result[] Of(ButtonPreset preset)
        {
            switch (preset)
            {
                case ButtonPreset.OkCancel:
                    return new[] { Result.Ok, Result.Cancel };
                case ButtonPreset.DecisionButtons:
                case ButtonPreset.YesNo:
                    return new[] { Result.Yes, Result.No };
                case ButtonPreset.YesNoCancel:
                    return new[] { Result.Yes, Result.No, Result.Cancel };
                case ButtonPreset.None:
                case ButtonPreset.Custom:
                    // These presets give no buttons; the caller adds its own with AddButton.
                    return new Result[0];
                default:
                    // OkOnly, and any value not listed above, gives a single OK button.
                    return new[] { Result.Ok };
            }
        }

        /// <summary>
        /// Ok and OK share a value, so OK is given its label here explicitly. Other results use
        /// their enum name, for example "Cancel" or "Yes".
        /// </summary>
        public static string Text(Result result) => result == Result.Ok ? "OK" : result.ToString();
    }
}
