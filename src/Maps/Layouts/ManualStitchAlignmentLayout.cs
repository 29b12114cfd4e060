/*
 * Shows the manual tile stitch alignment view: the action toolbox, viewer toolbox and main menu
 * are pointed at the tile alignment viewer, and most panels are hidden, leaving the alignment
 * panel, mini viewer and job control. Begin does all of this inside the dispatcher service's
 * Invoke and saves whether the microscope panel and main controls were expanded before collapsing
 * them. Finish, which runs on the calling thread, restores those two expansion states and points
 * the three view models back at the main viewer.
 */
using System;

using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

namespace Maps.Layouts
{
    public class ManualStitchAlignmentLayout : ILayout
    {
        /// <summary>
        /// Taken from the application's service container once, in the constructor.
        /// </summary>
        private IDispatcherService dispatcherService;
        private MainWindowView mainWindow;
        private MainWindowViewModel mainWindowViewModel;
        /// <summary>
        /// Expansion states captured in Begin and restored in Finish; both start false, so Finish
        /// without an earlier Begin collapses both panels.
        /// </summary>
        private bool microscopePanelPreviouslyExpanded;
        private bool mainControlsPreviouslyExpanded;

        public ManualStitchAlignmentLayout(IPerseusApplication application,
            MainWindowViewModel mainWindowViewModel,
            MainWindowView mainWindow)
        {
            dispatcherService = application.ServiceContainer.GetService<IDispatcherService>();
            this.mainWindow = mainWindow;
            this.mainWindowViewModel = mainWindowViewModel;
            microscopePanelPreviouslyExpanded = false;
            mainControlsPreviouslyExpanded = false;
        }

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            // The whole block, including the saving of expansion states, runs through the
            // dispatcher service rather than directly on the caller's thread.
            dispatcherService.Invoke(new Action(() =>
            {
                mainWindow.UpdateTileAlignmentViewerSize();
                // All three view models are switched together so the toolboxes and menu act on the
                // same alignment viewer.
                mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
                mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
                mainWindowViewModel.MainMenuViewModel.ViewerControlViewModel = mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
                // Read before the flags below collapse both panels; reading afterwards would save
                // false and Finish would leave them collapsed.
                microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
                mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
                panelSwitcher.MicroscopePanelIsVisible = false;
                panelSwitcher.RangeEditPanelIsVisible = false;
                panelSwitcher.ZStackViewerIsVisible = false;
                panelSwitcher.MainControlsIsVisible = false;
                panelSwitcher.LiveImagingIsVisible = false;
                panelSwitcher.PluginPanelIsVisible = false;
                panelSwitcher.MainViewerIsVisible = false;
                panelSwitcher.RightPanelIsVisible = false;
                panelSwitcher.ManualStitchAlignmentIsVisible = true;
                panelSwitcher.MiniViewerIsVisible = true;
                panelSwitcher.JobControlIsVisible = true;
                panelSwitcher.MicroscopePanelIsExpanded = false;
                panelSwitcher.MainControlsIsExpanded = false;
                // Main controls, project changes, the site panel and the workflow panel stay
                // unavailable until another layout's Begin turns them back on.
                panelSwitcher.MainControlsAvailable = false;
                panelSwitcher.CanChangeProject = false;
                panelSwitcher.SitePanelAllowed = false;
                panelSwitcher.WorkflowPanelAvailable = false;
            }));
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
            get { return "ManualStitchAlignmentLayout"; }
        }
    }
}
