using System.Windows;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
  /// <summary>
  /// Prompt for fiducial retry before starting a job or project
  /// </summary>
  public partial class FiducialPrompt : WindowBase
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="retryPrompt">if this is a second chance prompt after a failed fiducial</param>
    /// <param name="infoText">information text to show in the dialog</param>
    public FiducialPrompt(bool retryPrompt, string infoText)
    {
      // All properties are set before InitializeComponent, so the element-name bindings to
      // InfoText and DialogTitle see their final values on first load.
      this.Topmost = ViewModelBase.UseTopMostDialogs;
      // RetryVisible and PrepareVisible are always opposite, so exactly one of the two prompts is
      // visible.
      this.RetryVisible = retryPrompt ? Visibility.Visible : Visibility.Collapsed;
      this.PrepareVisible = ! retryPrompt ? Visibility.Visible : Visibility.Collapsed;

      // A null or empty text falls back to a default hint about adjusting microscope settings.
      this.InfoText = string.IsNullOrEmpty(infoText) ? "You may need to adjust microscope settings and optimize the image to find the fiducial." : infoText;
      // The title depends only on the retry flag, not on the info text.
      this.DialogTitle = retryPrompt ? "Fiducial could not be found" : "Microscope settings";

      this.InitializeComponent();
    }

    #region Properties
    /// <summary>
    /// Gets the visibility of the retry prompt
    /// </summary>
    public Visibility RetryVisible { get; private set; }

    /// <summary>
    /// Gets the visibility of the prepare prompt
    /// </summary>
    public Visibility PrepareVisible { get; private set; }

    /// <summary>
    /// Gets or sets text to show in the dialog
    /// </summary>
    public string InfoText { get; set; }

    /// <summary>
    /// Gets or sets the title of the dialog
    /// </summary>
    public string DialogTitle { get; set; }
    #endregion // Properties

    #region Event Handlers

    #region Button Clicks
    /// <summary>
    /// Close the task dialog
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // Closing is the only result, and no choice is reported back to the caller.
      this.Close();
    }
    #endregion // Button Clicks

    #endregion // Event Handlers
  }
}
