using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
  /// <summary>
  /// Layout for global alignment
  /// </summary>
  public class GlobalAlignmentLayout : ILayout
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
    /// Main window pane manager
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
    public GlobalAlignmentLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
    {
      // The window reference is used to open the alignment pane in Begin and close it in Finish.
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
      // Both states are saved, though only the main controls are forced to collapse below.
      this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;

      panelSwitcher.PluginPanelVisibility = Visibility.Collapsed;
      panelSwitcher.ZStackViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MiniViewerVisibility = Visibility.Collapsed;
      panelSwitcher.MainViewerVisibility = Visibility.Visible;
      // The global alignment viewer replaces the alignment viewer and shares the splitter.
      panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Visible;
      panelSwitcher.AlignmentViewerVisibility = Visibility.Collapsed;
      panelSwitcher.AlignmentSplitterVisibility = Visibility.Visible;
      panelSwitcher.FineAlignmentControlsVisibility = Visibility.Collapsed;
      panelSwitcher.LiveImagingVisibility = Visibility.Collapsed;
      panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Collapsed;
      panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Collapsed;
      panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
      panelSwitcher.MainControlsVisibility = Visibility.Visible;
      panelSwitcher.JobControlVisibility = Visibility.Visible;
      panelSwitcher.RangeEditPanelVisibility = Visibility.Collapsed;
      // Unlike AlignmentLayout, the microscope panel keeps its current expanded state.
      panelSwitcher.MainControlsIsExpanded = false;
      panelSwitcher.CanChangeProject = false;
    }

    /// <summary>
    /// Ends the alignment layout
    /// </summary>
    /// <param name="panelSwitcher"></param>
    public void Finish(ILayoutPanelsSwitcher panelSwitcher)
    {
      // Restoring the microscope state here matches the value saved in Begin, since this layout
      // never changes it.
      panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;
      panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;

      // The pane opened in Begin is closed after the panel states are restored.
      this.mainWindow.CloseAlignmentPanel();
    }

    /// <summary>
    /// Name of the layout
    /// </summary>
    public string Name
    {
      get { return "GlobalAlignmentLayout"; }
    }
    #endregion // ILayout
  }
}
