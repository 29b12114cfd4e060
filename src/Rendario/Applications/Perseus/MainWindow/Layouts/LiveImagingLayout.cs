/*
 * Shows the live imaging panel together with the microscope panel, main controls and job control,
 * hides the viewers and alignment panels, and allows project changes. Begin first copies the
 * viewer's actual field of view into its current field of view. Finish calls StopLiveImaging, so
 * leaving this layout stops live imaging.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
	public class LiveImagingLayout : ILayout
	{
		/// <summary>
		/// Kept from the constructor and may be null; Begin checks it for null, but Finish does
		/// not.
		/// </summary>
		private MainWindowViewModel mainWindowViewModel;

		public LiveImagingLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
		{
			this.mainWindowViewModel = mainWindowViewModel;
		}

		public void Begin(ILayoutPanelsSwitcher panelSwitcher)
		{
			// When the view model or its viewer view model is null, only the field-of-view copy is
			// skipped; the panel settings below are still applied.
			if (this.mainWindowViewModel != null && this.mainWindowViewModel.ViewerControlViewModel != null)
			{
				this.mainWindowViewModel.ViewerControlViewModel.CurrentFieldOfView = this.mainWindowViewModel.ViewerControlViewModel.ActualFieldOfView;
			}
			panelSwitcher.PluginPanelVisibility = Visibility.Hidden;
			panelSwitcher.ZStackViewerVisibility = Visibility.Hidden;
			panelSwitcher.MiniViewerVisibility = Visibility.Hidden;
			panelSwitcher.MainViewerVisibility = Visibility.Hidden;
			panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentSplitterVisibility = Visibility.Hidden;
			panelSwitcher.FineAlignmentControlsVisibility = Visibility.Hidden;
			panelSwitcher.LiveImagingVisibility = Visibility.Visible;
			panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Hidden;
			panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
			panelSwitcher.MainControlsVisibility = Visibility.Visible;
			panelSwitcher.JobControlVisibility = Visibility.Visible;
			panelSwitcher.RangeEditPanelVisibility = Visibility.Hidden;
			panelSwitcher.CanChangeProject = true;
		}

		public void Finish(ILayoutPanelsSwitcher panelSwitcher)
		{
			// Assumes the view model and its LiveImagingViewModel are non-null; if either is null,
			// this line throws.
			this.mainWindowViewModel.LiveImagingViewModel.StopLiveImaging();
		}

		public string Name
		{
			get
			{
				return "LiveImagingLayout";
			}
		}
	}
}
