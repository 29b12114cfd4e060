/*
 * Sets up the main window's panels for the default layout and carries two expansion states across
 * layout switches. Begin hides the auxiliary panels and shows the main controls, job control and
 * main viewer, with project changes and the site panel allowed. Begin saves whether the main
 * controls are expanded and reapplies the microscope panel expansion that the last Finish saved.
 * Finish does the reverse. The constructor arguments are not kept.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;

namespace Maps.Layouts
{
    public class DefaultLayout : ILayout
    {
        #region private data members
        /// <summary>
        /// Microscope panel expansion saved by the last Finish and reapplied by the next Begin; it
        /// stays false until Finish first runs.
        /// </summary>
        private bool microscopePanelPreviouslyExpanded;
        /// <summary>
        /// Main controls expansion saved at Begin and restored at Finish, so expanding or
        /// collapsing them while this layout is active is undone when it ends.
        /// </summary>
        private bool mainControlsPreviouslyExpanded;
        #endregion

        #region constructors
        public DefaultLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, MainWindowView mainWindow)
        {
            microscopePanelPreviouslyExpanded = false;
            mainControlsPreviouslyExpanded = false;
        }
        #endregion

        #region ILayout interface member implementation

        public void Begin(ILayoutPanelsSwitcher panelSwitcher)
        {
            mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
            panelSwitcher.MicroscopePanelIsExpanded = microscopePanelPreviouslyExpanded;

            // the following line of code should always precede the CanChangeProject setting so as to prevent an
            //  extra CanChangeProject evaluation by binding mechanism
            panelSwitcher.ManualStitchAlignmentIsVisible = false;
            panelSwitcher.MicroscopePanelIsVisible = false;
            panelSwitcher.RangeEditPanelIsVisible = false;
            panelSwitcher.ZStackViewerIsVisible = false;
            panelSwitcher.PluginPanelIsVisible = false;
            panelSwitcher.LiveImagingIsVisible = false;
            panelSwitcher.MiniViewerIsVisible = false;
            panelSwitcher.RightPanelIsVisible = false;

            panelSwitcher.MainControlsIsVisible = true;
            panelSwitcher.JobControlIsVisible = true;
            panelSwitcher.MainViewerIsVisible = true;
            panelSwitcher.WorkflowPanelAvailable = true;
            panelSwitcher.MainControlsAvailable = true;
            panelSwitcher.CanChangeProject = true;
            panelSwitcher.SitePanelAllowed = true;
        }

        public void Finish(ILayoutPanelsSwitcher panelSwitcher)
        {
            panelSwitcher.MainControlsIsExpanded = mainControlsPreviouslyExpanded;
            // Saved after the main controls are restored; the next Begin reads it.
            microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
        }

        public string Name => "DefaultLayout";
        #endregion
    }
}
