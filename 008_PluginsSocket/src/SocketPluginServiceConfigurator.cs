using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	public class SocketPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
        {
			services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
			services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
		}
	}
}
