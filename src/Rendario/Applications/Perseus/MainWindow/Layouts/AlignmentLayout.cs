using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
  /// <summary>
  /// Layout for manual alignment and review of alignment
  /// </summary>
  public class AlignmentLayout : ILayout
  {
    #region Fields
    /// <summary>
    /// Indicates if the microscope panel was previously expanded
    /// </summary>
    private bool microscopePanelPreviouslyExpanded;

    /// <summary>
    /// Indicates if the main controls was previously expanded.
    /// </summary>
    private bool mainControlsPreviouslyExpanded;

    /// <summary>
    /// Main window
    /// </summary>
    private PerseusMainWindow mainWindow;
    #endregion // Fields

    #region Constructor
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    /// <param name="mainWindow"></param>
    public AlignmentLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
    {
      // The window reference is kept so Begin and Finish can open and close the alignment pane.
      this.mainWindow = mainWindow;
      this.microscopePanelPreviouslyExpanded = false;
      this.mainControlsPreviouslyExpanded = false;
    }
    #endregion // Constructor

    #region ILayout
    /// <summary>
    /// Begins the alignment layout
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Begin(ILayoutPanelsSwitcher panelSwitcher)
    {
      // open the alignment window
      this.mainWindow.OpenAlignmentWindow();

      // Collapse the microscope, plugins, zstack viewer, 
      this.microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
      // Both expanded states are saved before the forced collapse below, so Finish can restore
      // them.
      this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;

      panelSwitcher.PluginPanelVisibility = Visibility.Collapsed;
      panelSwitcher.ZStackViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MiniViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MainViewerVisibility = Visibility.Visible;
      panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Collapsed;
      // Only the alignment viewer and its splitter are shown here, not the global alignment
      // viewer.
      panelSwitcher.AlignmentViewerVisibility = Visibility.Visible;
      panelSwitcher.AlignmentSplitterVisibility = Visibility.Visible;
      panelSwitcher.FineAlignmentControlsVisibility = Visibility.Collapsed;
      panelSwitcher.LiveImagingVisibility = Visibility.Collapsed;
      panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Collapsed;
      panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Collapsed;
      panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
      panelSwitcher.MainControlsVisibility = Visibility.Visible;
      panelSwitcher.JobControlVisibility = Visibility.Visible;
      panelSwitcher.RangeEditPanelVisibility = Visibility.Collapsed;
      // Both panels are forced to collapse here, and Finish undoes this.
      panelSwitcher.MainControlsIsExpanded = false;
      panelSwitcher.MicroscopePanelIsExpanded = false;
      // Projects cannot be changed while aligning.
      panelSwitcher.CanChangeProject = false;
    }

    /// <summary>
    /// Ends the alignment layout
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Finish(ILayoutPanelsSwitcher panelSwitcher)
    {
      // The saved expanded states are restored before the alignment pane closes.
      panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;
      panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;

      // closePane
      this.mainWindow.CloseAlignmentPanel();
    }

    /// <summary>
    /// Name of the layout
    /// </summary>
    public string Name
    {
      get { return "AlignmentLayout"; }
    }
    #endregion // ILayout
  }
}
