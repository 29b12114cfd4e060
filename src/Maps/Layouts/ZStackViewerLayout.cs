/*
 * Shows the Z stack viewer with the mini viewer and job control, hiding the other panels. Like the
 * manual stitch alignment layout it points the action toolbox, viewer toolbox and main menu at the
 * tile alignment viewer and saves the microscope panel and main controls expansion states before
 * collapsing them. Unlike that layout it runs directly on the calling thread and keeps project
 * changes allowed. Finish restores both expansion states and points the three view models back at
 * the main viewer.
 */
using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

using WpfTranslationLibrary;

namespace Maps.Layouts
{
    public class ZStackViewerLayout : ILayout
    {
        private MainWindowView mainWindow;
        private MainWindowViewModel mainWindowViewModel;
        /// <summary>
        /// Expansion states captured in Begin and restored in Finish; both start false, so Finish
        /// without an earlier Begin collapses both panels.
        /// </summary>
        private bool microscopePanelPreviouslyExpanded;
        private bool mainControlsPreviouslyExpanded;

        public ZStackViewerLayout(IPerseusApplication application,
            MainWindowViewModel mainWindowViewModel,
            MainWindowView mainWindow)
        {
            this.mainWindow = mainWindow;
            this.mainWindowViewModel = mainWindowViewModel;
            microscopePanelPreviouslyExpanded = false;
            mainControlsPreviouslyExpanded = false;
        }

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            // The Z stack view reuses the tile alignment viewer, so its size is updated and all
            // three view models are pointed at it together.
            mainWindow.UpdateTileAlignmentViewerSize();
            mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
            mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
            mainWindowViewModel.MainMenuViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
            // Read before the flags below collapse both panels; reading afterwards would save
            // false and Finish would leave them collapsed.
            microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
            mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
            panelSwitcher.ManualStitchAlignmentIsVisible = false;
            panelSwitcher.MicroscopePanelIsVisible = false;
            panelSwitcher.RangeEditPanelIsVisible = false;
            panelSwitcher.MainControlsIsVisible = false;
            panelSwitcher.PluginPanelIsVisible = false;
            panelSwitcher.LiveImagingIsVisible = false;
            panelSwitcher.RightPanelIsVisible = false;
            panelSwitcher.MainViewerIsVisible = false;
            panelSwitcher.ZStackViewerIsVisible = true;
            panelSwitcher.MiniViewerIsVisible = true;
            panelSwitcher.JobControlIsVisible = true;
            panelSwitcher.MicroscopePanelIsExpanded = false;
            panelSwitcher.WorkflowPanelAvailable = false;
            panelSwitcher.MainControlsIsExpanded = false;
            panelSwitcher.MainControlsAvailable = false;
            panelSwitcher.SitePanelAllowed = false;
            // The one flag that differs from the manual stitch alignment layout: project changes
            // stay allowed while the Z stack is shown.
            panelSwitcher.CanChangeProject = true;
        }

        public void Finish(ILayoutPanelsSwitcher panelSwitcher)
        {
            panelSwitcher.MicroscopePanelIsExpanded = microscopePanelPreviouslyExpanded;
            panelSwitcher.MainControlsIsExpanded = mainControlsPreviouslyExpanded;
            // Pointing back at the main window's own viewer undoes the three assignments made in
            // Begin.
            mainWindowViewModel.MainMenuViewModel.ViewerControlViewModel = mainWindowViewModel.ViewerControlViewModel;
            mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.ViewerControlViewModel;
            mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.ViewerControlViewModel;
        }

        public string Name
        {
            get { return "ZStackViewerLayout"; }
        }
    }
}
