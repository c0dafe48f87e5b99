// Stand-in for the host program's plug-in loading types that the parts call.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
	/// <summary>Adds a part's services to the host's container.</summary>
	public interface IServiceConfigurator
	{
		void ConfigureServices(IServiceCollection services);
	}
}

namespace Finkit.ManicTime.Shared.Plugins
{
	/// <summary>Marks a class that the host builds from its container once the services are configured.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginAttribute : Attribute
	{
	}
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
	public class PluginContext
	{
		public PluginContext(string spec, string assemblyDir, string contentDir)
		{
			Spec = spec;
			AssemblyDir = assemblyDir;
			ContentDir = contentDir;
		}

		public string Spec { get; }
		public string AssemblyDir { get; }
		public string ContentDir { get; }
	}
}
