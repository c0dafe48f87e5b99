// Stand-in for the host program's own services that the parts ask the container for.
using Finkit.ManicTime.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Host
{
	public static class HostServices
	{
		public static void Add(IServiceCollection services)
		{
			services.AddSingleton<ITranslator, Translator>();
		}
	}
}
