/*
 * Switches the window to manual stitch alignment. Begin points the action toolbox, the viewer
 * toolbox and the file menu at the tile alignment viewer view model. It shows the mini viewer, the
 * stitch alignment pane and job control, hides and collapses the microscope panel and main
 * controls, and blocks project changes. The expanded state of those two panels is saved in Begin
 * and restored in Finish, so the restore is only meaningful when Finish follows Begin on the same
 * instance. Finish also points the three consumers back at the main ViewerControlViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
	public class ManualStitchAlignmentLayout : ILayout
	{
		/// <summary>
		/// Fetched once from the application's service container; Begin runs all of its work
		/// through this service's Invoke.
		/// </summary>
		private IDispatcherService dispatcherService;
		private PerseusMainWindow mainWindow;
		private MainWindowViewModel mainWindowViewModel;
		/// <summary>
		/// Hold the expanded states captured in Begin. They are false until Begin runs, so calling
		/// Finish without Begin collapses both panels.
		/// </summary>
		private bool microscopePanelPreviouslyExpanded;
		private bool mainControlsPreviouslyExpanded;

		public ManualStitchAlignmentLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
		{
			this.dispatcherService = ((IServiceFactory)application.ServiceContainer).GetService<IDispatcherService>();
			this.mainWindow = mainWindow;
			this.mainWindowViewModel = mainWindowViewModel;
			this.microscopePanelPreviouslyExpanded = false;
			this.mainControlsPreviouslyExpanded = false;
		}

		public void Begin(ILayoutPanelsSwitcher panelSwitcher)
		{
			// Everything in Begin, including reading the expanded states, runs inside this one
			// Invoke call. ZStackViewerLayout.Begin does the same kind of work directly.
			this.dispatcherService.Invoke(new Action(delegate()
				{
					// The tile alignment viewer is sized before its view model is handed to the
					// toolboxes and the file menu.
					this.mainWindow.UpdateTileAlignmentViewerSize();
					this.mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
					this.mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
					this.mainWindowViewModel.FileMenuViewModel.ViewerControlViewModel = this.mainWindowViewModel.TileAlignmentViewModel.ViewerViewModel;
					// These reads must come before the expanded flags are forced to false below;
					// in the other order, Finish would always restore false.
					this.microscopePanelPreviouslyExpanded = panelSwitcher.MicroscopePanelIsExpanded;
					this.mainControlsPreviouslyExpanded = panelSwitcher.MainControlsIsExpanded;
					panelSwitcher.PluginPanelVisibility = Visibility.Hidden;
					panelSwitcher.ZStackViewerVisibility = Visibility.Hidden;
					panelSwitcher.MiniViewerVisibility = Visibility.Visible;
					panelSwitcher.MainViewerVisibility = Visibility.Hidden;
					panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Hidden;
					panelSwitcher.AlignmentViewerVisibility = Visibility.Hidden;
					panelSwitcher.AlignmentSplitterVisibility = Visibility.Hidden;
					panelSwitcher.FineAlignmentControlsVisibility = Visibility.Hidden;
					panelSwitcher.LiveImagingVisibility = Visibility.Hidden;
					panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Visible;
					panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Hidden;
					panelSwitcher.MicroscopePanelVisibility = Visibility.Hidden;
					panelSwitcher.MainControlsVisibility = Visibility.Hidden;
					panelSwitcher.JobControlVisibility = Visibility.Visible;
					panelSwitcher.RangeEditPanelVisibility = Visibility.Hidden;
					// Both panels are collapsed as well as hidden. Finish puts back the saved
					// expanded values but does not touch their visibility.
					panelSwitcher.MainControlsIsExpanded = false;
					panelSwitcher.MicroscopePanelIsExpanded = false;
					panelSwitcher.CanChangeProject = false;
				}));
		}

		public void Finish(ILayoutPanelsSwitcher panelSwitcher)
		{
			// No visibility is changed here; the next layout's Begin is left to set the panels.
			panelSwitcher.MicroscopePanelIsExpanded = this.microscopePanelPreviouslyExpanded;
			panelSwitcher.MainControlsIsExpanded = this.mainControlsPreviouslyExpanded;
			// Undoes the three viewer assignments from Begin in reverse order, returning each
			// consumer to the main ViewerControlViewModel.
			this.mainWindowViewModel.FileMenuViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
			this.mainWindowViewModel.ViewerToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
			this.mainWindowViewModel.ActionToolBoxViewModel.ViewerControlViewModel = this.mainWindowViewModel.ViewerControlViewModel;
		}

		public string Name
		{
			get
			{
				return "ManualStitchAlignmentLayout";
			}
		}
	}
}
