/*
 * Wires the application's states: it fetches the ApplicationService from the service container,
 * installs the default state and registers six state sequences. Each state and sequence is built
 * with the same application and main-window view model.
 */
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
    public static class StatesInitializer
    {
        public static void Initialize(IPerseusApplication application,
                                      MainWindowViewModel mainWindowViewModel)
        {
            var appService = application.ServiceContainer.GetService<ApplicationService>();
            appService.DefaultState = new DefaultAppState(application, mainWindowViewModel);

            // Building a sequence can subscribe it to events, as AlignmentSequence does to
            // RequestAlignLayer. Calling Initialize twice would therefore leave duplicate
            // listeners.
            appService.AddStateSequence(new AlignmentSequence(application, mainWindowViewModel));
            appService.AddStateSequence(new GlobalAlignmentSequence(application, mainWindowViewModel));
            appService.AddStateSequence(new FineAlignmentSequence(application, mainWindowViewModel));
            appService.AddStateSequence(new ManualStitchAlignmentSequence(application, mainWindowViewModel));
            appService.AddStateSequence(new HolderAlignmentSequence(application, mainWindowViewModel));
            appService.AddStateSequence(new ZStackSequence(application, mainWindowViewModel));
        }
    }
}
