/*
 * Shows the main viewer with the plugin, microscope and job control panels; main controls and the
 * right panel are shown only when the workflow panel is not visible at the moment Begin runs.
 * Begin also resets the viewer's current field of view to its actual value. Finish does nothing,
 * so panel state is left for the next layout to set.
 */
using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

using System.Windows;

namespace Maps.Layouts
{
    public class VolumeScopeLayout : ILayout
    {
        private readonly MainWindowViewModel mainWindowViewModel;

        public VolumeScopeLayout(IPerseusApplication application,
            MainWindowViewModel mainWindowViewModel,
            MainWindowView mainWindow)
        {
            this.mainWindowViewModel = mainWindowViewModel;
        }

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            // Skipped when either view model is null; the panel flags below are set regardless.
            if (mainWindowViewModel != null && mainWindowViewModel.ViewerControlViewModel != null)
            {
                mainWindowViewModel.ViewerControlViewModel.CurrentFieldOfView = mainWindowViewModel.ViewerControlViewModel.ActualFieldOfView;
            }

            // A null view model counts as no workflow panel. Example: workflow panel Visible gives
            // true, hiding main controls and the right panel; Collapsed or Hidden gives false,
            // showing both.
            bool isWorkflowPanelVisible = (mainWindowViewModel != null) && (mainWindowViewModel.WindowVisibilityViewModel.WorkflowPanelVisibility == Visibility.Visible);

            panelSwitcher.ManualStitchAlignmentIsVisible = false;
            panelSwitcher.RangeEditPanelIsVisible = false;
            panelSwitcher.ZStackViewerIsVisible = false;
            panelSwitcher.LiveImagingIsVisible = false;
            panelSwitcher.MiniViewerIsVisible = false;
            panelSwitcher.MicroscopePanelIsVisible = true;
            panelSwitcher.MainControlsIsVisible = !isWorkflowPanelVisible;
            panelSwitcher.PluginPanelIsVisible = true;
            panelSwitcher.MainViewerIsVisible = true;
            panelSwitcher.JobControlIsVisible = true;
            panelSwitcher.RightPanelIsVisible = !isWorkflowPanelVisible;
            panelSwitcher.MainControlsAvailable = true;
            panelSwitcher.CanChangeProject = true;
            panelSwitcher.WorkflowPanelAvailable = true;
            panelSwitcher.MicroscopePanelIsExpanded = true;
            panelSwitcher.SitePanelAllowed = true;
        }

        public void Finish(ILayoutPanelsSwitcher panelSwitcher)
        {
        }

        public string Name
        {
            get { return "VolumeScopeLayout"; }
        }
    }
}
