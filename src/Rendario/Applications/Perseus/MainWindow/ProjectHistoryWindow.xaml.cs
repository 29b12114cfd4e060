/*
 * Hosts the project history view in a window that closes when the view raises ViewDone or the user
 * presses Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for ProjectHistoryWindow.xaml
    /// </summary>
    public partial class ProjectHistoryWindow
    {
        #region Constructors
        public ProjectHistoryWindow()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }
        #endregion

        private void ProjectHistoryView_ViewDone(object sender, EventArgs e)
        {
            Close();
        }

        #region Override Events
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape closes the window here; other keys pass on unhandled, since e.Handled is
            // not set.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
        #endregion
    }
}
