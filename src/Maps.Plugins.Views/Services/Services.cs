using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Bitmap = System.Drawing.Bitmap;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.App;

namespace Maps.Plugins.Views.Services
{
    /// <summary>Runs work on the dispatcher the main window hands over (the application's until then).</summary>
    public class DispatcherService : IDispatcherService, IDispatcherContainer
    {
        private Dispatcher dispatcher;

        public Dispatcher Dispatcher
        {
            get { return dispatcher ?? Application.Current?.Dispatcher; }
            set { dispatcher = value; }
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            Dispatcher.BeginInvoke(method, args);
        }

        // On the dispatcher's own thread this runs the method at once.
        public void Invoke(Delegate method, params object[] args)
        {
            Dispatcher.Invoke(method, args);
        }
    }

    /// <summary>A short notice at the bottom right of the screen's work area (beside the maximized main window's status bar), gone after 4 s or a click.</summary>
    public class NotificationPopupService : INotificationPopupService
    {
        public void ShowNotification(string message)
        {
            DialogHost.Post(() => Show(message));
        }

        private static void Show(string message)
        {
            var popup = new NotificationPopup(message);
            if (Application.Current?.MainWindow?.IsVisible == true)
            {
                popup.Owner = Application.Current.MainWindow;
            }

            popup.Show();
            popup.Timer.Start();
        }
    }

    internal partial class NotificationPopup : Window
    {
        public NotificationPopup(string message)
        {
            InitializeComponent();
            Message.Text = message;
            Timer.Tick += (s, e) => Close();
        }

        public DispatcherTimer Timer { get; } = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth - 24;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 48;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Timer.Stop();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }

    public class ApplicationHotKeysService : IApplicationHotKeysService
    {
        public event EventHandler<KeyEventArgs> ApplicationKeyDown;
        public event EventHandler<KeyEventArgs> ApplicationKeyUp;

        public void NotifyApplicationKeyDown(KeyEventArgs e)
        {
            ApplicationKeyDown?.Invoke(this, e);
        }

        public void NotifyApplicationKeyUp(KeyEventArgs e)
        {
            ApplicationKeyUp?.Invoke(this, e);
        }
    }

    /// <summary>Collects the settings tabs (Maps' own and the plug-ins') that the settings view shows.</summary>
    public class UIPopulationService : IUIPopulationService
    {
        public ObservableCollection<SettingsTabControlPlugin> SettingsTabs { get; } = new ObservableCollection<SettingsTabControlPlugin>();

        public void AddControl(SettingsTabControlPlugin control)
        {
            SettingsTabs.Add(control);
        }
    }

    /// <summary>Carries plug-ins' image requests to the main window's viewer and area selections back to the plug-ins.</summary>
    public class ViewerInteractionService : IViewerInteractionService
    {
        // The main window answers a request within its handler, on the requesting thread, so each
        // thread's request is the one its NotifyImageCreationComplete completes.
        [ThreadStatic]
        private static TaskCompletionSource<Bitmap> pending;

        public event EventHandler<ViewerImageCreationEventArgs> CreateImageFromViewerRegionRequested;
        public event EventHandler<AreaSelectionDetails> AreaSelectionCompleted;

        public Task<Bitmap> CreateImageFromViewerRegionAsync(ViewerImageCreationEventArgs request)
        {
            var completion = pending = new TaskCompletionSource<Bitmap>();
            try
            {
                CreateImageFromViewerRegionRequested?.Invoke(this, request);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                pending = null;
            }

            // No window (or one that did not answer) gives no image.
            completion.TrySetResult(null);
            return completion.Task;
        }

        public void NotifyImageCreationComplete(Bitmap image)
        {
            pending?.TrySetResult(image);
        }

        public void NotifyAreaSelectionComplete(AreaSelectionDetails details)
        {
            AreaSelectionCompleted?.Invoke(this, details);
        }
    }

    /// <summary>The controls of the active plug-ins, picked by marker interface.</summary>
    public class UIPluginContainer : IUIPluginContainer
    {
        private readonly PluginContainer plugins;

        public UIPluginContainer(PluginContainer plugins)
        {
            this.plugins = plugins;
        }

        public IEnumerable<Control> GetControls<TMarker>()
        {
            return plugins.Plugins.Values.Where(p => p.Active)
                .SelectMany(p => p.Controls).OfType<Control>().Where(c => c is TMarker).ToList();
        }
    }

    /// <summary>The menu items of the active plug-ins, for PerseusMenuProcessor.</summary>
    public class MenuPluginContainer : IMenuPluginContainer
    {
        private readonly PluginContainer plugins;

        public MenuPluginContainer(PluginContainer plugins)
        {
            this.plugins = plugins;
        }

        public IEnumerable<MenuItem> GetMenuItems()
        {
            return plugins.Plugins.Values.Where(p => p.Active)
                .SelectMany(p => p.MenuItems).OfType<MenuItem>().ToList();
        }
    }
}
