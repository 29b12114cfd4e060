/*
 * Checks that ServiceContainer resolves a registered instance by an interface it implements and by
 * its concrete class. The same object should also come back through the IServiceFactory interface,
 * and null for a type nothing was registered for.
 */
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class ServiceContainerTests
    {
        [Fact]
        public void ServiceIsFoundByInterfaceAndClassAndAbsentOneIsNull()
        {
            var container = new ServiceContainer();
            var service = new RegistrationService();
            container.AddService(service);

            Assert.Same(service, container.GetService<IRegistrationService>());
            Assert.Same(service, container.GetService<RegistrationService>());
            Assert.Same(service, ((IServiceFactory)container).GetService<IRegistrationService>());
            Assert.Null(container.GetService<ApplicationService>());
        }
    }
}
