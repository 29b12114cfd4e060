/*
 * Hosts a view in a dialog window and closes the window as soon as the view raises its done event.
 */
using System;
using Rendario.Applications.Perseus.Common.Views;

namespace Rendario.Applications.Perseus.MainWindow
{
	public partial class AlignmentQuestionDialog : WindowBase
	{
		public AlignmentQuestionDialog()
		{
			this.InitializeComponent();
		}

		private void View_ViewDone(object sender, EventArgs e)
		{
			base.Close();
		}
	}
}
