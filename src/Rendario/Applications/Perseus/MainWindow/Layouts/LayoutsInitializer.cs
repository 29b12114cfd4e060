/*
 * Builds one instance of each layout, stores it in the layout service and then switches to the
 * default layout. Every layout gets the same application, view model and main window, and the
 * switch comes last so all layout slots are filled before the first switch.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.MainWindow.ApplicationStates;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.Layouts
{
  /// <summary>
  /// Initialize layouts in the layout service
  /// </summary>
  public static class LayoutsInitializer
  {
    /// <summary>
    /// Main window is initialized, initialize the layouts
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    /// <param name="mainWindow"></param>
    public static void Initialize(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, PerseusMainWindow mainWindow)
    {
      // The service container is cast to IServiceFactory to fetch the concrete LayoutService whose
      // layout properties are assigned below.
      var layoutService = ((IServiceFactory)application.ServiceContainer).GetService<LayoutService>();

      // Each property holds one instance, so state a layout keeps in its fields, such as the
      // default layout's expansion flags, lasts as long as that instance stays assigned.
      layoutService.DefaultLayout = new DefaultLayout(application, mainWindowViewModel, mainWindow);
      layoutService.AlignmentLayout = new AlignmentLayout(application, mainWindowViewModel, mainWindow);
      layoutService.GlobalAlignmentLayout = new GlobalAlignmentLayout(application, mainWindowViewModel, mainWindow);
      layoutService.FineAlignmentLayout = new FineAlignmentLayout(application, mainWindowViewModel, mainWindow);
      layoutService.ManualStitchAlignmentLayout = new ManualStitchAlignmentLayout(application, mainWindowViewModel, mainWindow);
      layoutService.LiveImagingLayout = new LiveImagingLayout(application, mainWindowViewModel, mainWindow);
      layoutService.HolderAlignmentLayout = new HolderAlignmentLayout(application, mainWindowViewModel, mainWindow);
      layoutService.ZStackViewerLayout = new ZStackViewerLayout(application, mainWindowViewModel, mainWindow);

      // Runs after every assignment so all layouts are in place before the first switch.
      layoutService.SwitchToLayout(layoutService.DefaultLayout);
    }    
  }
}
