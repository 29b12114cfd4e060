/*
 * Builds each of the six layouts with the same application, view model and window, stores them on
 * the layout service, and then switches to the default layout. The service is looked up as
 * ILayoutService and cast to LayoutService, so an implementation of another type makes the cast
 * throw InvalidCastException.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Layouts
{
    public static class LayoutsInitializer
    {
        public static void Initialize(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, MainWindowView mainWindow)
        {
            var layoutService = (LayoutService)application.ServiceContainer.GetService<ILayoutService>();

            layoutService.DefaultLayout = new DefaultLayout(application, mainWindowViewModel, mainWindow);
            layoutService.RightPanelLayout = new RightPanelLayout(application, mainWindowViewModel, mainWindow);
            layoutService.ManualStitchAlignmentLayout = new ManualStitchAlignmentLayout(application, mainWindowViewModel, mainWindow);
            layoutService.LiveImagingLayout = new LiveImagingLayout(application, mainWindowViewModel, mainWindow);
            layoutService.ZStackViewerLayout = new ZStackViewerLayout(application, mainWindowViewModel, mainWindow);
            layoutService.VolumeScopeLayout = new VolumeScopeLayout(application, mainWindowViewModel, mainWindow);

            // The switch comes last, after every layout property has been assigned.
            layoutService.SwitchToLayout(layoutService.DefaultLayout);
        }
    }
}
