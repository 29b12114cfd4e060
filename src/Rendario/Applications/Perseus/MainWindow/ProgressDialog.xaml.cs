/*
 * Closes the window when its WorkingAndProgressViewModel raises CloseRequested, or when it loads
 * with that view model already marked Closed.
 */
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog
    {
        #region Constructors
        public ProgressDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
            // The handler moves to the new view model on every DataContext change, so an earlier
            // view model's close request no longer closes the dialog.
            DataContextChanged += (o, e) =>
            {
                if (e.OldValue is WorkingAndProgressViewModel oldViewModel)
                {
                    oldViewModel.CloseRequested -= viewModel_Close;
                }
                HookToDataContext();
            };
            this.Loaded += ProgressDialog_Loaded;
        }
        #endregion

        private void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as WorkingAndProgressViewModel;

            // Covers a view model marked Closed before the window loaded, whose close request may
            // have come before this window was listening.
            if (viewModel != null && viewModel.Closed)
            {
                Close();
            }
        }

        /// <summary>
        /// Does nothing for a null DataContext or one of another type, so such a dialog gets no
        /// close hook from its view model.
        /// </summary>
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
            // Detaching before Close stops a later request from the same view model from calling
            // Close on this window again.
            viewModel.CloseRequested -= viewModel_Close;
            Close();
        }
    }
}
