/*
 * Hosts the project properties view in a window that closes when the view raises ViewDone or the
 * user presses Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for ProjectPropertiesWindow.xaml
    /// </summary>
    public partial class ProjectPropertiesWindow
    {
        #region Constructors
        public ProjectPropertiesWindow()
        {
            // Topmost follows the shared ViewModelBase.UseTopMostDialogs flag as it stands when
            // the window is constructed.
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }
        #endregion

        private void ProjectPropertiesView_ViewDone(object sender, EventArgs e)
        {
            Close();
        }

        #region Override Events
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
