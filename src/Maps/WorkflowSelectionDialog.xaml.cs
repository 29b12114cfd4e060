/*
 * Dialog listing workflows, where double-clicking an item whose data context is an IWorkflow runs
 * the start button's command with a null parameter.
 */
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Maps
{
	/// <summary>
	/// Interaction logic for WorkflowSelectionDialog.xaml
	/// </summary>
	public partial class WorkflowSelectionDialog
	{
		public WorkflowSelectionDialog()
		{
			InitializeComponent();
		}

		private void WorkflowListBoxOnDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double click that does not land in a content control bound to a workflow does
			// nothing.
			if (((DependencyObject)e.OriginalSource).GetVisualAncestor<Control>() is ContentControl control && control.DataContext is IWorkflow)
			{
				StartWorkflowButton.Command.Execute(null);
			}
		}
	}
}
