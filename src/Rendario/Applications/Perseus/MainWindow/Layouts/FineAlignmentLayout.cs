using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
  /// <summary>
  /// Layout for fine alignment
  /// </summary>
  public class FineAlignmentLayout : ILayout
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
    #endregion // Fields

    #region Constructor
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    /// <param name="mainWindow"></param>
    public FineAlignmentLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
    {
      // The main window is not stored, because this layout does not open the alignment pane.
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
      // Collapse the microscope, plugins, zstack viewer, 
      this.microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
      // Both states are saved so Finish can restore them after the forced expansion.
      this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;

      panelSwitcher.PluginPanelVisibility = Visibility.Collapsed;
      panelSwitcher.ZStackViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MiniViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MainViewerVisibility = Visibility.Visible;
      panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Collapsed;
      panelSwitcher.AlignmentViewerVisibility = Visibility.Collapsed;
      panelSwitcher.AlignmentSplitterVisibility = Visibility.Collapsed;
      // Only the fine alignment controls are shown; job control is hidden as well.
      panelSwitcher.FineAlignmentControlsVisibility = Visibility.Visible;
      panelSwitcher.LiveImagingVisibility = Visibility.Collapsed;
      panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Collapsed;
      panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Collapsed;
      panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
      panelSwitcher.MainControlsVisibility = Visibility.Visible;
      panelSwitcher.JobControlVisibility = Visibility.Collapsed;
      panelSwitcher.RangeEditPanelVisibility = Visibility.Collapsed;
      // The main controls are forced open here, unlike the other alignment layouts, which collapse
      // them.
      panelSwitcher.MainControlsIsExpanded = true;
      panelSwitcher.CanChangeProject = false;
    }

    /// <summary>
    /// Ends the alignment layout
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Finish(ILayoutPanelsSwitcher panelSwitcher)
    {
      // Finish restores the saved states but does not close any pane, since Begin opened none.
      panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;
      panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;
    }

    /// <summary>
    /// Name of the layout
    /// </summary>
    public string Name
    {
      get { return "FineAlignmentLayout"; }
    }
    #endregion // ILayout
  }
}
