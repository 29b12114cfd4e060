/*
 * Hosts the import view in a window that closes when the view raises ViewDone or Escape is
 * pressed, and keeps itself open while disabled.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for ImportProjectDialog.xaml
    /// </summary>
    public partial class ImportProjectDialog
    {
        #region Constructors
        public ImportProjectDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }
        #endregion

        #region Event Handlers
        private void ImportProjectView_ViewDone(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A disabled window cancels every close, whether from Escape, ViewDone or the title
            // bar, so it cannot be closed while IsEnabled is false.
            if (!this.IsEnabled)
            {
                e.Cancel = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
        #endregion
    }
}
