/*
 * Shows the z-stack viewer next to the mini viewer, with the microscope panel, main controls and
 * job control visible but collapsed, and allows project changes. Begin sizes the tile alignment
 * viewer and routes the action toolbox, the viewer toolbox and the file menu to its view model. It
 * also remembers whether the microscope panel and main controls were expanded. Finish restores
 * both expanded states and routes the three consumers back to the main ViewerControlViewModel, so
 * Begin and Finish pair on the same instance.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
	public class ZStackViewerLayout : ILayout
	{
		private PerseusMainWindow mainWindow;
		private MainWindowViewModel mainWindowViewModel;
		/// <summary>
		/// False until Begin records the real states; if Finish runs first, it collapses both
		/// panels.
		/// </summary>
		private bool microscopePanelPreviouslyExpanded;
		private bool mainControlsPreviouslyExpanded;

		public ZStackViewerLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
		{
			this.mainWindow = mainWindow;
			this.mainWindowViewModel = mainWindowViewModel;
			this.microscopePanelPreviouslyExpanded = false;
			this.mainControlsPreviouslyExpanded = false;
		}

		public void Begin(ILayoutPanelsSwitcher panelSwitcher)
		{
			this.mainWindow.UpdateTileAlignmentViewerSize();
			this.mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
			this.mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
			this.mainWindowViewModel.FileMenuViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
			// Read before the collapse below so that Finish can restore what the user had. For
			// example, with the microscope panel expanded, it is collapsed here and expanded again
			// on Finish.
			this.microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
			this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
			panelSwitcher.PluginPanelVisibility = Visibility.Hidden;
			panelSwitcher.ZStackViewerVisibility = Visibility.Visible;
			panelSwitcher.MiniViewerVisibility = Visibility.Visible;
			panelSwitcher.MainViewerVisibility = Visibility.Hidden;
			panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentSplitterVisibility = Visibility.Hidden;
			panelSwitcher.FineAlignmentControlsVisibility = Visibility.Hidden;
			panelSwitcher.LiveImagingVisibility = Visibility.Hidden;
			panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Hidden;
			panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Hidden;
			// Unlike the manual stitch layout, these two panels stay visible and are only
			// collapsed.
			panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
			panelSwitcher.MainControlsVisibility = Visibility.Visible;
			panelSwitcher.JobControlVisibility = Visibility.Visible;
			panelSwitcher.RangeEditPanelVisibility = Visibility.Hidden;
			panelSwitcher.MainControlsIsExpanded = false;
			panelSwitcher.MicroscopePanelIsExpanded = false;
			// Unlike the alignment layouts, this one allows changing the project.
			panelSwitcher.CanChangeProject = true;
		}

		public void Finish(ILayoutPanelsSwitcher panelSwitcher)
		{
			// Only the expanded states and the viewer routing are restored; visibilities are left
			// to the next layout's Begin.
			panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;
			panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;
			this.mainWindowViewModel.FileMenuViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
			this.mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
			this.mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
		}

		public string Name
		{
			get
			{
				return "ZStackViewerLayout";
			}
		}
	}
}
