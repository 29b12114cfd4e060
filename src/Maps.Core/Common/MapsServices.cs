using Rendario.Applications.Perseus.Plugin.Services;

namespace Maps.Common.Services
{
    /// <summary>
    /// The program's one service container; IPerseusApplication.ServiceContainer is this same object.
    /// </summary>
    public static class MapsServices
    {
        public static ServiceContainer Current { get; } = new ServiceContainer();

        public static T GetService<T>() where T : class
        {
            return Current.GetService<T>();
        }
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        View
    }
}
