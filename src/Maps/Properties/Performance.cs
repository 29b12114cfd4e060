/*
 * Starts a performance log entry marked as coming from the view, looking up the logging service
 * from MapsServices on every call.
 */
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Maps.Properties
{
	internal static class Performance
	{
		private static IPerformanceLoggingService PerformanceLoggingService => MapsServices.GetService<IPerformanceLoggingService>();

		public static IPerformanceLog Log(string tag, params string[] param)
		{
			return PerformanceLoggingService.Log(tag, Originator.View, param);
		}
	}
}
