using System.Windows;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.MainWindow
{
  /// <summary>
  /// Defines the HolderSelectWindow object.
  /// </summary>
  public partial class HolderSelectWindow : WindowBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="HolderSelectWindow"/> class.
    /// </summary>
    public HolderSelectWindow()
    {
      // The shared top-most setting is applied before the view is created.
      this.Topmost = ViewModelBase.UseTopMostDialogs;
      this.InitializeComponent();
    }

    /// <summary>
    /// The window closes when the view reports that it is done.
    /// </summary>
    private void HolderSelectWindow_ViewDone(object sender, System.EventArgs e)
    {
      this.Close();
    }

    /// <summary>
    /// Escape closes the window without going through the view.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        this.Close();
      }
    }
  }
}
