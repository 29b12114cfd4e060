using System;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// LayerGroupsDialog
    /// </summary>
    public partial class LayerGroupsDialog : Rendario.Applications.Perseus.Common.Views.WindowBase
    {
        public LayerGroupsDialog(LayerGroupsViewModel viewModel)
        {
            Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
            DataContext = viewModel;
            viewModel.Done += new EventHandler(viewModel_Done);
            Closed += new EventHandler(this_Closed);
        }

        private void this_Closed(object sender, EventArgs args)
        {
            LayerGroupsViewModel viewModel = DataContext as LayerGroupsViewModel;
            if (viewModel != null)
            {
                viewModel.Done -= new EventHandler(viewModel_Done);
            }
        }

        private void LayerGroupsView_ViewDone(object sender, EventArgs e)
        {
            Close();
        }

        private void viewModel_Done(object sender, EventArgs args)
        {
            Close();
        }

        private void Dialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
