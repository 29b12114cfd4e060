using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Views.Services.DialogService
{
    /// <summary>Messages, errors and dialogs around content views found by their view model; callable from any thread.</summary>
    public class DialogService : IDialogService
    {
        public Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            // Messages can always be closed, have right-aligned buttons and are not topmost.
            return Show(title, () => new MessageView(message, icon, null), null, true, buttons, HorizontalAlignment.Right, false);
        }

        public void ShowUnexpectedError(string message, Exception exception, bool topmost)
        {
            // "Save failed" with an exception reading "Disk full" shows "Save failed", a blank
            // line, then "Disk full"; the full exception goes in the expander.
            var text = exception == null ? message : message + Environment.NewLine + Environment.NewLine + exception.Message;
            // Only OK is offered, so the result is not returned.
            Show("Unexpected Error", () => new MessageView(text, DialogIcon.Error, exception), null, true, ButtonPreset.OkOnly, HorizontalAlignment.Right, topmost);
        }

        /// <summary>A content that can close itself (IViewAware) gets no buttons; any other gets OK and Cancel.</summary>
        public Result ShowCustomContentDialog(string title, object contentViewModel, bool canClose)
        {
            // With no buttons, such content closes through CloseView; closing the window instead
            // gives Cancel.
            var buttons = contentViewModel is IViewAware ? ButtonPreset.None : ButtonPreset.OkCancel;
            return Show(title, () => ContentView(contentViewModel), contentViewModel, canClose, buttons, HorizontalAlignment.Right, false);
        }

        public Result ShowCustomContentDialog(string title, object contentViewModel, ButtonPreset buttons, HorizontalAlignment buttonAlignment)
        {
            return Show(title, () => ContentView(contentViewModel), contentViewModel, true, buttons, buttonAlignment, false);
        }

        /// <summary>Shows a dialog made by the dialog factory service.</summary>
        public void ShowCustomDialog(ICustomContentDialog dialog)
        {
            // Only a CustomContentDialog, as made by DialogFactoryService, can be shown here; any
            // other ICustomContentDialog fails the cast.
            DialogHost.OnUiThread(((CustomContentDialog)dialog).Show);
        }

        // The content is built inside, on the UI thread.
        private static Result Show(string title, Func<object> content, object viewModel, bool canClose, ButtonPreset buttons, HorizontalAlignment alignment, bool topmost)
        {
            return DialogHost.OnUiThread(() =>
            {
                // content() is called here, on the UI thread, because WPF controls belong to the
                // thread that creates them.
                var host = new DialogHost(title, content(), viewModel, canClose) { ButtonAlignment = alignment };
                host.AddPresetButtons(buttons);
                return host.ShowModal(topmost);
            });
        }

        /// <summary>The view registered for the view model; without one, the view model itself (rendered by a DataTemplate).</summary>
        internal static object ContentView(object viewModel)
        {
            // When no lookup service is registered, there is no view either.
            var view = MapsServices.GetService<IViewLookupService>()?.CreateView(viewModel);
            if (view == null)
            {
                Log.Warning("No view registered for " + viewModel.GetType().FullName + ".");
            }

            return view ?? viewModel;
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService
{
    public class DialogFactoryService : IDialogFactoryService
    {
        public ICustomContentDialog CreateCustomContentDialog(string title, object contentViewModel, ButtonPreset buttons, HorizontalAlignment buttonAlignment)
        {
            return new CustomContentDialog(title, contentViewModel, buttons, buttonAlignment);
        }

        public IProgressDialog CreateProgressDialog(string title, string message)
        {
            return new ProgressDialog(title, message);
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    /// <summary>A content dialog whose buttons are the preset's, or the custom ones when any were added.</summary>
    public class CustomContentDialog : ICustomContentDialog
    {
        /// <summary>
        /// Buttons are stored as actions because a host exists only while Show runs.
        /// </summary>
        private readonly List<Action<DialogHost>> customButtons = new List<Action<DialogHost>>();
        private DialogHost host;

        public CustomContentDialog(string title, object contentViewModel, ButtonPreset buttons, HorizontalAlignment buttonAlignment)
        {
            Title = title;
            ContentViewModel = contentViewModel;
            Buttons = buttons;
            ButtonAlignment = buttonAlignment;
            // These commands are for the content to bind; they set the result and close the host
            // if it is shown.
            OkCommand = new UiRelayCommand(() => Finish(Result.Ok));
            CancelCommand = new UiRelayCommand(() => Finish(Result.Cancel));
        }

        public string Title { get; }
        public object ContentViewModel { get; }
        public ButtonPreset Buttons { get; }
        public HorizontalAlignment ButtonAlignment { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        public Result Result { get; private set; } = Result.Cancel;

        public void AddCustomButton(string text, ICommand command, bool isDefault, bool isCancel, bool closesDialog, string toolTip, string automationId)
        {
            // A null result means a custom button does not change the result; only OkCommand,
            // CancelCommand or the content's own close do.
            customButtons.Add(h => h.AddButton(text, command, null, isDefault, isCancel, closesDialog, toolTip, automationId));
        }

        internal Result Show()
        {
            host = new DialogHost(Title, DialogService.DialogService.ContentView(ContentViewModel), ContentViewModel, true) { ButtonAlignment = ButtonAlignment };
            // Custom buttons replace the preset's buttons entirely.
            if (customButtons.Count > 0)
            {
                customButtons.ForEach(add => add(host));
            }
            else
            {
                host.AddPresetButtons(Buttons);
            }

            // The host's result is taken as final; Finish has already passed its result to the
            // host.
            Result = host.ShowModal(false);
            // Cleared so that a Finish after closing only sets Result. Each Show builds a new host
            // and adds the buttons again.
            host = null;
            return Result;
        }

        private void Finish(Result result)
        {
            Result = result;
            host?.CloseWithResult(result);
        }
    }

    public class ProgressDialogContent : Notifier, IProgressDialogContent
    {
        private int progress;

        public int Progress
        {
            get { return progress; }
            set { Set(ref progress, value); }
        }
    }

    /// <summary>A message and a 0–100 progress bar; Cancel (or closing the window) cancels the token.</summary>
    public class ProgressDialog : IProgressDialog
    {
        /// <summary>
        /// Cancelled only when the window closes without Close having been called.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly ProgressDialogContent content = new ProgressDialogContent();
        private readonly string title;
        private readonly string message;
        private DialogHost host;
        private bool closed;

        public ProgressDialog(string title, string message)
        {
            this.title = title;
            this.message = message;
        }

        public CancellationToken CancellationToken => cancellation.Token;
        public IProgressDialogContent Content => content;

        public void ShowDialog()
        {
            // On the UI thread this runs inline and blocks until the window closes; from any other
            // thread it returns at once.
            DialogHost.Post(Show);
        }

        // Both run on the UI thread, so a Close that comes first keeps the dialog from opening.
        public void Close()
        {
            DialogHost.Post(() =>
            {
                closed = true;
                // The result is Ok so that this close is not reported as a user cancel.
                host?.CloseWithResult(Result.Ok);
            });
        }

        private void Show()
        {
            // closed stops a dialog from showing after Close; host stays set after closing, so
            // each dialog is shown at most once.
            if (closed || host != null)
            {
                return;
            }

            host = new DialogHost(title, new ProgressView(message, content), null, true) { ButtonAlignment = HorizontalAlignment.Right };
            // Not the default button, so Enter does not cancel the operation; Esc does.
            host.AddButton("Cancel", null, Result.Cancel, false, true, true, null, "MapsUIMapsUIIdentifiersDialogCancelButton");
            // Closed fires for every close; the closed flag tells Close apart from the user's
            // Cancel or the window's close button.
            host.Closed += (s, e) =>
            {
                if (!closed)
                {
                    cancellation.Cancel();
                }
            };
            // The result is not needed; the token carries the cancellation.
            host.ShowModal(false);
        }
    }

    /// <summary>A message beside the icon's image, with the exception's details in an expander when there is one.</summary>
    internal partial class MessageView : UserControl
    {
        public MessageView(string message, DialogIcon icon, Exception details)
        {
            InitializeComponent();
            Message.Text = message;
            if (details != null)
            {
                DetailsText.Text = details.ToString();
            }
            else
            {
                Details.Visibility = Visibility.Collapsed;
            }

            // None and unlisted icons give no image, and the image is collapsed.
            var systemIcon = icon == DialogIcon.Error ? SystemIcons.Error : icon == DialogIcon.Warning ? SystemIcons.Warning
                : icon == DialogIcon.Question ? SystemIcons.Question : icon == DialogIcon.Information ? SystemIcons.Information : null;
            if (systemIcon != null)
            {
                // Int32Rect.Empty takes the whole icon.
                IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            else
            {
                IconImage.Visibility = Visibility.Collapsed;
            }
        }
    }

    internal partial class ProgressView : UserControl
    {
        public ProgressView(string message, ProgressDialogContent content)
        {
            InitializeComponent();
            Message.Text = message;
            // The progress bar binds to Progress through this DataContext.
            DataContext = content;
        }
    }
}
