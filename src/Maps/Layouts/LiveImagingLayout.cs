/*
 * Shows the live imaging view with the microscope panel, main controls, job control and right
 * panel, and hides the main and mini viewers and the other panels. Begin resets the viewer's
 * current field of view to its actual one and starts live imaging when the view models exist, then
 * sets every panel flag; Finish stops live imaging and leaves panel flags to the next layout. Only
 * the main window view model is kept.
 */
using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

using WpfTranslationLibrary;

namespace Maps.Layouts
{
    public class LiveImagingLayout : ILayout
    {
        private MainWindowViewModel mainWindowViewModel;

        public LiveImagingLayout(IPerseusApplication application,
            MainWindowViewModel mainWindowViewModel,
            MainWindowView mainWindow)
        {
            this.mainWindowViewModel = mainWindowViewModel;
        }

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            if (mainWindowViewModel != null && mainWindowViewModel.ViewerControlViewModel != null)
            {
                // Both steps are skipped when either view model is null, but the panel flags below
                // are still set.
                mainWindowViewModel.ViewerControlViewModel.CurrentFieldOfView = mainWindowViewModel.ViewerControlViewModel.ActualFieldOfView;
                mainWindowViewModel.LiveImagingViewModel.StartLiveImaging();
            }

            panelSwitcher.ManualStitchAlignmentIsVisible = false;
            panelSwitcher.RangeEditPanelIsVisible = false;
            panelSwitcher.ZStackViewerIsVisible = false;
            panelSwitcher.PluginPanelIsVisible = false;
            panelSwitcher.MainViewerIsVisible = false;
            panelSwitcher.MiniViewerIsVisible = false;
            panelSwitcher.MicroscopePanelIsVisible = true;
            panelSwitcher.MainControlsIsVisible = true;
            panelSwitcher.LiveImagingIsVisible = true;
            panelSwitcher.JobControlIsVisible = true;
            panelSwitcher.RightPanelIsVisible = true;
            panelSwitcher.MainControlsAvailable = true;
            panelSwitcher.CanChangeProject = true;
            panelSwitcher.WorkflowPanelAvailable = true;
            panelSwitcher.MicroscopePanelIsExpanded = true;
            panelSwitcher.SitePanelAllowed = true;
        }

        public void Finish(ILayoutPanelsSwitcher panelSwitcher)
        {
            // Unlike Begin there is no null check here, so the main window view model and its live
            // imaging view model must be set.
            mainWindowViewModel.LiveImagingViewModel.StopLiveImaging();
        }

        public string Name
        {
            get { return "LiveImagingLayout"; }
        }
    }
}
