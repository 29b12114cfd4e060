// Stands in for the microscope hardware plug-in: the plug-in the programs load, registering the simulated microscope and its controls.
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Microscope.Simulator
{
    /// <summary>Registers a simulated microscope as the program's IMicroscopeService and supplies its panel and connection light; it offers no workflow.</summary>
    public class MicroscopeSimulatorPlugin : IPlugin, IWorkflowFactory
    {
        private readonly SimulatedMicroscope microscope = new SimulatedMicroscope();
        private List<object> controls;

        public MicroscopeSimulatorPlugin(IPerseusApplication application)
        {
            application.ServiceContainer.AddService(microscope);
        }

        public string Name => "Microscope Simulator";
        public bool Active => true;
        public IApplicationState DefaultState => null;

        // Made on first enumeration, which the windows do on the UI thread.
        public IEnumerable<object> Controls => controls ?? (controls = new List<object> { new MicroscopePanel(microscope), new MicroscopeConnectionControl() });

        public IEnumerable<object> MenuItems => Enumerable.Empty<object>();

        public IEnumerable<IWorkflow> GetWorkflows() => Enumerable.Empty<IWorkflow>();
    }
}
