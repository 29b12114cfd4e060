/*
 * Plug-in services that marshal work onto the UI thread and open the program's windows there.
 * DispatcherService uses the window's dispatcher once it has been set and the application's until
 * then; TileLayerCreationService and MessageService each create their own private
 * DispatcherService, which nothing can hand a window dispatcher, so they always use the
 * application's. LayoutService keeps one current layout and finishes it before the next begins.
 * MessageService builds each ProgressWindow on the UI thread, and the window's update and close
 * methods then queue their work on its own dispatcher, so a worker thread can call them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Marshals calls to the UI thread. Until the window hands over its dispatcher, the
    /// application's dispatcher is used, since layouts and states fetch this service earlier.
    /// </summary>
    public class DispatcherService : IDispatcherService, IDispatcherContainer
    {
        private Dispatcher dispatcher;

        public Dispatcher Dispatcher
        {
            // The fallback is resolved on every call, so a dispatcher set later applies to the
            // next call, and setting null goes back to the application's dispatcher.
            get { return dispatcher ?? Application.Current.Dispatcher; }
            set { dispatcher = value; }
        }

        public object Invoke(Delegate method, params object[] args)
        {
            // Invoke blocks the caller until the delegate has run on the UI thread and hands back
            // its return value; called from the UI thread, the delegate runs at once.
            return Dispatcher.Invoke(method, args);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            // The caller does not wait, and the delegate's return value is dropped.
            Dispatcher.BeginInvoke(method, args);
        }
    }

    /// <summary>Holds the layouts and switches between them against the window's panel switcher.</summary>
    public class LayoutService : ILayoutService
    {
        private readonly ILayoutPanelsSwitcher panelSwitcher;
        private ILayout currentLayout;

        public LayoutService(ILayoutPanelsSwitcher panelSwitcher)
        {
            this.panelSwitcher = panelSwitcher;
        }

        public ILayout DefaultLayout { get; set; }
        public ILayout AlignmentLayout { get; set; }
        public ILayout GlobalAlignmentLayout { get; set; }
        public ILayout FineAlignmentLayout { get; set; }
        public ILayout ManualStitchAlignmentLayout { get; set; }
        public ILayout LiveImagingLayout { get; set; }
        public ILayout HolderAlignmentLayout { get; set; }
        public ILayout ZStackViewerLayout { get; set; }

        public void SwitchToLayout(ILayout layout)
        {
            // Switching to the current layout again does nothing, so an active layout never gets a
            // second Begin without a Finish in between.
            if (layout == currentLayout)
            {
                return;
            }

            // The old layout finishes before the new one begins, both against the same switcher;
            // switching to null finishes the current layout and leaves none active.
            currentLayout?.Finish(panelSwitcher);
            currentLayout = layout;
            layout?.Begin(panelSwitcher);
        }
    }

    /// <summary>Holds the main viewer for plug-ins.</summary>
    public class ViewerService : Maps.Plugins.Services.ViewerService
    {
    }

    /// <summary>The controls of the active plug-ins, picked by marker interface.</summary>
    public class UIPluginContainer : Maps.Plugins.Views.Services.UIPluginContainer, IUIPluginContainer
    {
        public UIPluginContainer(PluginContainer pluginContainer) : base(pluginContainer)
        {
        }
    }

    /// <summary>The menu items of the active plug-ins, for PerseusMenuProcessor.</summary>
    public class MenuPluginContainer : Maps.Plugins.Views.Services.MenuPluginContainer, IMenuPluginContainer
    {
        public MenuPluginContainer(PluginContainer pluginContainer) : base(pluginContainer)
        {
        }
    }

    /// <summary>Raises the new-tile-set prompt on the UI thread for a plug-in and hands back the answer.</summary>
    public class TileLayerCreationService : ITileLayerCreationServiceHandler
    {
        private readonly IDispatcherService dispatcherService = new DispatcherService();

        public event EventHandler<TileCreationEventArgs> ShowNewTileSetPrompt;

        public TileCreationEventArgs RequestNewTileSet(string initialTileLayerName, object initialTileLayerManager)
        {
            var args = new TileCreationEventArgs(initialTileLayerName, initialTileLayerManager);
            // Invoke waits for every handler, so handlers fill in args synchronously and the
            // caller reads their answer from the returned object; with no handler, args comes back
            // as it was constructed.
            dispatcherService.Invoke(new Action(() => ShowNewTileSetPrompt?.Invoke(this, args)));
            return args;
        }
    }

    /// <summary>Modal custom dialogs and modeless progress windows, each opened on the UI thread.</summary>
    public class MessageService : IMessageService
    {
        private readonly IDispatcherService dispatcherService = new DispatcherService();

        /// <summary>The window closes through its close button or when the view raises an EventHandler event named ViewDone.</summary>
        public void ShowCustomDialog(string caption, Control view)
        {
            dispatcherService.Invoke(new Action(() =>
            {
                var window = new CustomDialogWindow { Title = caption, Content = view };
                window.PlaceOver(WindowBase.MainWindowIfShown());
                // The event is found by reflection, so any control can be shown; a view without
                // ViewDone closes only through the close button.
                var viewDone = view.GetType().GetEvent("ViewDone");
                EventHandler close = (s, e) => window.Close();
                viewDone?.AddEventHandler(view, close);
                // ShowDialog blocks inside the UI-thread delegate, so Invoke, and with it the
                // caller, waits until the dialog has closed.
                window.ShowDialog();
                // Removing the handler stops the view from keeping the closed window reachable
                // through the closure.
                viewDone?.RemoveEventHandler(view, close);
                // A WPF element has one parent at a time, so detaching the view lets it be shown
                // again in another window.
                window.Content = null;
            }));
        }

        public IProgressDialog ShowProgressDialog(string caption, string text, EventHandler cancelled)
        {
            return ShowProgressDialog(caption, text, true, true, cancelled);
        }

        public IProgressDialog ShowProgressDialog(string caption, string text, bool cancellable, bool showProgress, EventHandler cancelled)
        {
            // The constructor shows the window, so it is created and shown on the UI thread; the
            // cast is needed because Invoke returns object.
            return (IProgressDialog)dispatcherService.Invoke(new Func<IProgressDialog>(() =>
                new ProgressWindow(caption, text, cancellable, showProgress, cancelled)));
        }
    }

    internal partial class CustomDialogWindow : WindowBase
    {
        public CustomDialogWindow()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Stays open until its owner calls Close. Cancel (or the close button) calls the cancel
    /// handler once; the work it cancels then closes the window.
    /// </summary>
    internal sealed partial class ProgressWindow : WindowBase, IProgressDialog
    {
        private readonly EventHandler cancelled;
        /// <summary>
        /// Set only by IProgressDialog.Close; while it is false, every attempt to close the window
        /// becomes a cancel request.
        /// </summary>
        private bool closedByOwner;

        public ProgressWindow(string caption, string text, bool cancellable, bool showProgress, EventHandler cancelled)
        {
            InitializeComponent();
            this.cancelled = cancelled;
            Title = caption;
            message.Text = text;
            progressBar.IsIndeterminate = !showProgress;
            cancelButton.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
            PlaceOver(MainWindowIfShown());
            Show();
        }

        public void UpdateProgress(int percent)
        {
            // BeginInvoke lets a worker report without waiting; updates are applied in the order
            // they were queued.
            Dispatcher.BeginInvoke(new Action(() => progressBar.Value = percent));
        }

        public void UpdateText(string text)
        {
            Dispatcher.BeginInvoke(new Action(() => message.Text = text));
        }

        void IProgressDialog.Close()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A second Close finds the flag already set and does nothing.
                if (!closedByOwner)
                {
                    closedByOwner = true;
                    Close();
                }
            }));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The close button or Alt+F4 arrives here with the flag still false, so the close is
            // cancelled and a cancel is requested instead.
            if (!closedByOwner)
            {
                e.Cancel = true;
                RequestCancel();
            }

            base.OnClosing(e);
        }

        private void RequestCancel()
        {
            // The button is disabled after the first request, so repeated clicks or close attempts
            // invoke the handler once at most; when the button is collapsed, the handler is never
            // called and the user cannot close the window.
            if (cancelButton.Visibility == Visibility.Visible && cancelButton.IsEnabled)
            {
                cancelButton.IsEnabled = false;
                cancelled?.Invoke(this, EventArgs.Empty);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RequestCancel();
        }
    }
}
