using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IServiceFactory
    {
        T GetService<T>(params object[] args) where T : class;
    }
}

namespace Rendario.Applications.Perseus.Plugin.Services
{
    using Rendario.Applications.Perseus.Plugin.Interfaces;

    /// <summary>
    /// The one service container of a program: an instance is found by its own class and by every
    /// interface it implements; a service nobody registered gives null.
    /// </summary>
    public class ServiceContainer : IServiceFactory
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(object service)
        {
            lock (services)
            {
                services[service.GetType()] = service;
                foreach (var serviceInterface in service.GetType().GetInterfaces())
                {
                    services[serviceInterface] = service;
                }
            }
        }

        public T GetService<T>() where T : class
        {
            lock (services)
            {
                services.TryGetValue(typeof(T), out var service);
                return service as T;
            }
        }

        T IServiceFactory.GetService<T>(params object[] args)
        {
            return GetService<T>();
        }
    }
}
