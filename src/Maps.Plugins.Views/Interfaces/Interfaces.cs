using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.Plugins.Views;

namespace Maps.Plugins.Interfaces.Controls
{
    public interface IToolbarControl { }
    public interface IStatusBarControl { }
    public interface IStatusBarMicroscopeConnectionControl { }
    public interface IMicroscopeControl { }
    public interface IPluginPanelControl { }
    public interface IIndependentRightSideViewControl { }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>The UI elements of the loaded, active plug-ins that implement the marker TMarker.</summary>
    public interface IUIPluginContainer
    {
        IEnumerable<Control> GetControls<TMarker>();
    }

    /// <summary>Menu items of the active plug-ins; each item's Tag names the Separator it follows.</summary>
    public interface IMenuPluginContainer
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public interface IUIPopulationService
    {
        ObservableCollection<SettingsTabControlPlugin> SettingsTabs { get; }
        void AddControl(SettingsTabControlPlugin control);
    }

    public interface IApplicationHotKeysService
    {
        event EventHandler<KeyEventArgs> ApplicationKeyDown;
        event EventHandler<KeyEventArgs> ApplicationKeyUp;
        void NotifyApplicationKeyDown(KeyEventArgs e);
        void NotifyApplicationKeyUp(KeyEventArgs e);
    }

    public interface IDispatcherContainer
    {
        Dispatcher Dispatcher { get; set; }
    }

    public interface INotificationPopupService
    {
        void ShowNotification(string message);
    }

    public interface IViewerInteractionService
    {
        event EventHandler<ViewerImageCreationEventArgs> CreateImageFromViewerRegionRequested;
        event EventHandler<AreaSelectionDetails> AreaSelectionCompleted;

        /// <summary>Asks the main window for an image of a viewer region; its handler answers through NotifyImageCreationComplete.</summary>
        Task<Bitmap> CreateImageFromViewerRegionAsync(ViewerImageCreationEventArgs request);
        void NotifyImageCreationComplete(Bitmap image);
        void NotifyAreaSelectionComplete(AreaSelectionDetails details);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
        void ShowUnexpectedError(string message, Exception exception, bool topmost);

        /// <summary>Content only: the view closes itself (IViewAware); canClose false keeps the window's own close off.</summary>
        Result ShowCustomContentDialog(string title, object contentViewModel, bool canClose);
        Result ShowCustomContentDialog(string title, object contentViewModel, ButtonPreset buttons, HorizontalAlignment buttonAlignment);
        void ShowCustomDialog(ICustomContentDialog dialog);
    }

    public interface ICoreDialogService
    {
        void PromptToChangeProjectHolder(Func<IHolderInfo, bool> holderFilter = null);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
        ICustomContentDialog CreateCustomContentDialog(string title, object contentViewModel, ButtonPreset buttons, HorizontalAlignment buttonAlignment);
        IProgressDialog CreateProgressDialog(string title, string message);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public interface ICustomContentDialog
    {
        ICommand OkCommand { get; }
        ICommand CancelCommand { get; }
        Result Result { get; }

        /// <summary>Custom buttons replace the preset's buttons.</summary>
        void AddCustomButton(string text, ICommand command, bool isDefault, bool isCancel, bool closesDialog, string toolTip, string automationId);
    }

    public interface IProgressDialogContent
    {
        int Progress { get; set; }
    }

    public interface IProgressDialog
    {
        CancellationToken CancellationToken { get; }
        IProgressDialogContent Content { get; }

        /// <summary>Modal on the UI thread; from another thread it is opened there without waiting.</summary>
        void ShowDialog();
        void Close();
    }
}

namespace Maps.Plugins.Interfaces.Services.ViewLookupService
{
    public interface IViewLookupService
    {
        void RegisterView<TViewModel>(Func<FrameworkElement> factory);
        void RegisterDialogView<TViewModel>(Func<Window> factory);

        /// <summary>The view registered for the view model's class, DataContext set; null if none.</summary>
        FrameworkElement CreateView(object viewModel);
        Window CreateDialogView(object viewModel);
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    public interface ICloseableView
    {
        void CloseView();
    }

    public interface IViewAware
    {
        void RegisterCloseableView(ICloseableView view);
    }

    /// <summary>A dialog content view model that decides the dialog's result itself (read when its dialog closes).</summary>
    public interface IDialogResultAware
    {
        Result DialogResult { get; }
    }
}
