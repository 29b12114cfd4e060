/*
 * Arranges the default panels: the main viewer, microscope panel, main controls and job control
 * are shown, and the alignment, plugin, z-stack, mini viewer, live imaging, holder and range edit
 * panels are collapsed. Begin and Finish swap the two saved expansion flags in opposite
 * directions. The microscope panel's expansion therefore carries from one use of this layout to
 * the next, while the main controls return to the state they had before this layout began.
 */
using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
  /// <summary>
  /// Default layout, initially shows the microscope panel.  
  /// </summary>
  public class DefaultLayout : ILayout
  {
    /// <summary>
    /// Is the microscope panel expanded
    /// </summary>
    private bool microscopePanelPreviouslyExpanded;

    /// <summary>
    /// Is the main controls panel expanded
    /// </summary>
    private bool mainControlsPreviouslyExpanded;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    /// <param name="mainWindow"></param>
    public DefaultLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, MainWindow.PerseusMainWindow mainWindow)
    {
      // Starts true, so the first Begin expands the microscope panel; later calls to Begin reuse
      // the value Finish recorded.
      microscopePanelPreviouslyExpanded = true;
      // Overwritten by Begin before Finish reads it.
      mainControlsPreviouslyExpanded = false;
    }

    #region ILayout
    /// <summary>
    /// Layout begins
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Begin(ILayoutPanelsSwitcher panelSwitcher)
    {
      // Captured before anything changes so Finish can put the main controls back as they were.
      this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;

      // Applies the remembered expansion; if the user collapsed the microscope panel before the
      // last Finish, it opens collapsed now.
      panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;

      // Every visibility flag is set, so the result does not depend on which layout ran before.
      panelSwitcher.PluginPanelVisibility = Visibility.Collapsed;
      panelSwitcher.ZStackViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MiniViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MainViewerVisibility = Visibility.Visible;
      panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Collapsed;
      panelSwitcher.AlignmentViewerVisibility = Visibility.Collapsed;
      panelSwitcher.AlignmentSplitterVisibility = Visibility.Collapsed;
      panelSwitcher.FineAlignmentControlsVisibility = Visibility.Collapsed;
      panelSwitcher.LiveImagingVisibility = Visibility.Collapsed;
      panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Collapsed;
      panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Collapsed;
      panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
      panelSwitcher.MainControlsVisibility = Visibility.Visible;
      panelSwitcher.JobControlVisibility = Visibility.Visible;
      panelSwitcher.RangeEditPanelVisibility = Visibility.Collapsed;
      // Unlike the alignment layouts, which set this false, the default layout lets the user
      // change project.
      panelSwitcher.CanChangeProject = true;
    }

    /// <summary>
    /// Layout ends
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Finish(ILayoutPanelsSwitcher panelSwitcher)
    {
      // Restores the main controls to their state at Begin, then records the microscope expansion
      // for the next Begin.
      panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;    
      this.microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
    }

    /// <summary>
    /// Name of the layout
    /// </summary>
    public string Name
    {
      get { return "DefaultLayout"; }
    }
    #endregion
  }
}
