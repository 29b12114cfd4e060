using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.App
{
    public static class PerseusApplicationVersionHelper
    {
        public static Version GetVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }
    }

    public class PerseusApplicationInfo
    {
        public PerseusApplicationInfo(bool isOfflineViewer)
        {
            IsOfflineViewer = isOfflineViewer;
        }

        public bool IsOfflineViewer { get; }
    }

    /// <summary>
    /// The application root: registers the plain services it owns (project manager, registration
    /// service, application service, itself) in the program's one container and loads the plug-ins
    /// from the Plugins folder beside the exe.
    /// </summary>
    public class PerseusApplication : IPerseusApplication
    {
        public PerseusApplication(ServiceContainer serviceContainer, bool isOfflineViewer)
        {
            ServiceContainer = serviceContainer;
            PerseusApplicationInfo = new PerseusApplicationInfo(isOfflineViewer);
            var registrationService = new RegistrationService();
            StitchManager = new StitchManager(registrationService);
            serviceContainer.AddService(new ProjectManager());
            serviceContainer.AddService(registrationService);
            serviceContainer.AddService(new ApplicationService());
            serviceContainer.AddService(this);
            PluginContainer = new PluginContainer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"), this);
        }

        public ServiceContainer ServiceContainer { get; }
        public PluginContainer PluginContainer { get; }
        public PerseusApplicationInfo PerseusApplicationInfo { get; }
        public StitchManager StitchManager { get; }
    }

    /// <summary>
    /// Loads every assembly of a folder and creates each public concrete IPlugin type, through a
    /// constructor taking the application when it has one. A missing or empty folder means no
    /// plug-ins; a plug-in that fails to load, or whose name is taken, is logged and skipped.
    /// </summary>
    public class PluginContainer
    {
        public PluginContainer(string folder, IPerseusApplication application)
        {
            Plugins = new Dictionary<string, IPlugin>();
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
            {
                IEnumerable<Type> types;
                try
                {
                    types = Assembly.LoadFrom(file).GetExportedTypes()
                        .Where(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t)).ToList();
                }
                catch (Exception ex)
                {
                    Log.WriteException("Plug-in assembly " + file + " could not be loaded.", "Plugins", "PluginContainer", ex);
                    continue;
                }

                foreach (var type in types)
                {
                    try
                    {
                        var plugin = (IPlugin)(type.GetConstructor(new[] { typeof(IPerseusApplication) }) != null
                            ? Activator.CreateInstance(type, application)
                            : Activator.CreateInstance(type));
                        Plugins.Add(plugin.Name, plugin);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Plug-in " + type.FullName + " could not be created.", "Plugins", "PluginContainer", ex);
                    }
                }
            }
        }

        public IDictionary<string, IPlugin> Plugins { get; }
    }
}
