/*
 * Shows an image-save selection dialog whose OK button ends it with a true DialogResult.
 */
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for SaveImageSelectionDialog.xaml
    /// </summary>
    public partial class SaveImageSelectionDialog
    {
        #region Constructors
        public SaveImageSelectionDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }
        #endregion

        #region Events
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this true value; closing the window any other way makes
            // ShowDialog return false.
            this.DialogResult = true;
            this.Close();
        }
        #endregion
    }
}
