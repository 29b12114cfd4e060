/*
 * Shows the main viewer with the microscope panel, main controls, job control and right panel,
 * hiding the alignment, range edit, Z stack, plugin, live imaging and mini viewer panels. Apart
 * from the panel flags it only saves and restores expansion state; the constructor arguments are
 * not kept.
 */
using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

namespace Maps.Layouts
{
    public class RightPanelLayout : ILayout
    {
        /// <summary>
        /// Hold expansion states across switches to and from this layout; both start false.
        /// </summary>
        private bool microscopePanelPreviouslyExpanded;
        private bool mainControlsPreviouslyExpanded;

        public RightPanelLayout(IPerseusApplication application,
            MainWindowViewModel mainWindowViewModel,
            MainWindowView mainWindow)
        {
            microscopePanelPreviouslyExpanded = false;
            mainControlsPreviouslyExpanded = false;
        }

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            // Begin saves the main controls expansion without changing it, and Finish writes it
            // back, so any expand or collapse made while this layout was active is undone on
            // leaving.
            mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
            panelSwitcher.MicroscopePanelIsExpanded = microscopePanelPreviouslyExpanded;
            panelSwitcher.ManualStitchAlignmentIsVisible = false;
            panelSwitcher.RangeEditPanelIsVisible = false;
            panelSwitcher.ZStackViewerIsVisible = false;
            panelSwitcher.PluginPanelIsVisible = false;
            panelSwitcher.LiveImagingIsVisible = false;
            panelSwitcher.MiniViewerIsVisible = false;
            panelSwitcher.MicroscopePanelIsVisible = true;
            panelSwitcher.MainControlsIsVisible = true;
            panelSwitcher.MainViewerIsVisible = true;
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
            panelSwitcher.MainControlsIsExpanded = mainControlsPreviouslyExpanded;
            // The microscope panel's state is saved on leaving this layout, the reverse of main
            // controls, which are saved on entering.
            microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
        }

        public string Name
        {
            get { return "RightPanelLayout"; }
        }
    }
}
