/*
 * Defines a screen layout that shows the main viewer, the holder alignment pane, the microscope
 * panel, the main controls and job control, and hides the other panels it sets. It also blocks
 * project changes. Its Finish leaves everything as Begin left it, so the next layout's Begin has
 * to set every visibility it needs.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
	public class HolderAlignmentLayout : ILayout
	{
		/// <summary>
		/// Takes the same arguments as the other layouts but keeps none of them, so this layout
		/// holds no state between Begin and Finish.
		/// </summary>
		public HolderAlignmentLayout(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
		{
		}

		public void Begin(ILayoutPanelsSwitcher panelSwitcher)
		{
			panelSwitcher.PluginPanelVisibility = Visibility.Hidden;
			panelSwitcher.ZStackViewerVisibility = Visibility.Hidden;
			panelSwitcher.MiniViewerVisibility = Visibility.Hidden;
			panelSwitcher.MainViewerVisibility = Visibility.Visible;
			panelSwitcher.GlobalAlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentViewerVisibility = Visibility.Hidden;
			panelSwitcher.AlignmentSplitterVisibility = Visibility.Hidden;
			panelSwitcher.FineAlignmentControlsVisibility = Visibility.Hidden;
			panelSwitcher.LiveImagingVisibility = Visibility.Hidden;
			panelSwitcher.ManualStitchAlignmentVisibility = Visibility.Hidden;
			panelSwitcher.HolderAlignmentPaneVisibility = Visibility.Visible;
			panelSwitcher.MicroscopePanelVisibility = Visibility.Visible;
			panelSwitcher.MainControlsVisibility = Visibility.Visible;
			panelSwitcher.JobControlVisibility = Visibility.Visible;
			panelSwitcher.RangeEditPanelVisibility = Visibility.Hidden;
			// Project changes stay blocked until a later layout's Begin sets this flag again.
			panelSwitcher.CanChangeProject = false;
		}

		/// <summary>
		/// Does nothing: no panel state is saved in Begin, so there is nothing to restore here.
		/// </summary>
		public void Finish(ILayoutPanelsSwitcher panelSwitcher)
		{
		}

		public string Name
		{
			get
			{
				return "HolderAlignmentLayout";
			}
		}
	}
}
