using System.Windows;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.MainWindow
{
  /// <summary>
  /// Defines the BugReportWindow object.
  /// </summary>
  public partial class BugReportWindow : WindowBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="BugReportWindow"/> class.
    /// </summary>
    public BugReportWindow()
    {
      // Topmost is set before InitializeComponent so the shared dialog setting applies from the
      // first display.
      this.Topmost = ViewModelBase.UseTopMostDialogs;
      this.InitializeComponent();
    }

    #region Event Handlers
    /// <summary>
    /// Close the window when there is a request to close the bug report view
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BugReportView_ViewDone(object sender, System.EventArgs e)
    {
      this.Close();
    }

    /// <summary>
    /// Escape closes the window the same way the view's done event does.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        this.Close();
      }
    }
    #endregion // Event Handlers
  }
}
