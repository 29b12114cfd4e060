/*
 * A dialog window, on top when ViewModelBase.UseTopMostDialogs is set, that closes on Escape or
 * when its view signals done. Neither path sets DialogResult.
 */
using System;
using System.Windows.Input;
using Rendario.Applications.Perseus.Common.Views;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Views;

namespace Rendario.Applications.Perseus.MainWindow
{
	public partial class TileLayerCreateDialog : WindowBase
	{
		public TileLayerCreateDialog()
		{
			base.Topmost = ViewModelBase.UseTopMostDialogs;
			this.InitializeComponent();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Only Escape closes the dialog; other keys are ignored here.
			if (e.Key == Key.Escape)
			{
				base.Close();
			}
		}

		private void TileLayerCreateDialog_ViewDone(object sender, EventArgs e)
		{
			base.Close();
		}
	}
}
