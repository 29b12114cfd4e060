/*
 * A dialog window that stays on top when ViewModelBase.UseTopMostDialogs is set, and closes with a
 * DialogResult of true when OK is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
	public partial class ZPlaneSelectDialog : WindowBase
	{
		public ZPlaneSelectDialog()
		{
			base.Topmost = ViewModelBase.UseTopMostDialogs;
			this.InitializeComponent();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = true;
			base.Close();
		}
	}
}
