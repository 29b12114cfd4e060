using System;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
  /// <summary>
  /// Object to display an arbitrary Window with a control view as its content
  /// </summary>
  public partial class CustomDialog : WindowBase
  {
    /// <summary>
    /// Constructor for CustomDialog
    /// </summary>
    public CustomDialog()
    {
      // Topmost follows the shared dialog setting and is read once, when the window is built.
      this.Topmost = ViewModelBase.UseTopMostDialogs;
      this.InitializeComponent();
    }

    /// <summary>
    /// Display the window modally
    /// </summary>
    /// <param name="owner">owner Window</param>
    /// <param name="caption">window title caption</param>
    /// <param name="view">control view to be displayed</param>
    public static void Show(Window owner, string caption, Control view)
    {
      // Both display methods build the dialog the same way; only the blocking behavior differs.
      CustomDialog dialog = new CustomDialog { Owner = owner, Title = caption };
      // The handler clears the panel on close so the view is detached from this window and can be
      // hosted again.
      dialog.Closed += new EventHandler(dialog_Closed);

      dialog.MainPanel.Children.Add(view);
      // ShowDialog blocks until the window closes, so the panel is already cleared when this
      // returns.
      dialog.ShowDialog();
    }

    /// <summary>
    /// Display the window without blocking the rest of the application.
    /// This method returns immediately.
    /// </summary>
    /// <param name="owner">owner Window</param>
    /// <param name="caption">window title caption</param>
    /// <param name="view">control view to be displayed</param>
    /// <returns>the CustomDialog</returns>
    public static WindowBase ShowModeless(Window owner, string caption, Control view)
    {
      CustomDialog dialog = new CustomDialog { Owner = owner, Title = caption };
      dialog.Closed += new EventHandler(dialog_Closed);

      dialog.MainPanel.Children.Add(view);
      // Show returns at once; the caller receives the window so it can close it later.
      dialog.Show();
      return dialog;
    }

    /// <summary>
    /// Remove the control from the window's UI
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private static void dialog_Closed(object sender, EventArgs e)
    {
      // The cast holds because this handler is only attached to CustomDialog instances.
      CustomDialog dialog = (CustomDialog)sender;
      dialog.MainPanel.Children.Clear();
    }
  }
}
