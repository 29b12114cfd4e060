/*
 * Closes the window when its WorkingAndProgressViewModel raises CloseRequested, or when it loads
 * with that view model already marked Closed.
 */
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for WorkingDialog.xaml
    /// </summary>
    public partial class WorkingDialog
    {
        #region Constructors
        public WorkingDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
            // Every DataContext change attaches the close handler to the new view model; the
            // previous one keeps its handler until it raises CloseRequested.
            DataContextChanged += (o, e) => HookToDataContext();
            this.Loaded += WorkingDialog_Loaded;
        }
        #endregion

        private void WorkingDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as WorkingAndProgressViewModel;

            // Covers a view model marked Closed before the window loaded, whose close request may
            // have come before this window was listening.
            if (viewModel != null && viewModel.Closed)
            {
                Close();
            }
        }

        private void HookToDataContext()
        {
            var viewModel = this.DataContext as WorkingAndProgressViewModel;

            if (viewModel != null)
            {
                viewModel.CloseRequested += viewModel_Close;
            }
        }

        private void viewModel_Close(object sender, System.EventArgs e)
        {
            var viewModel = sender as WorkingAndProgressViewModel;
            viewModel.CloseRequested -= viewModel_Close;
            Close();
        }
    }
}
