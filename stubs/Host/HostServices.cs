// Stand-in for the host program's own services that the parts ask the container for.
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Host
{
	public static class HostServices
	{
		public static void Add(IServiceCollection services)
		{
			services.AddSingleton<ITranslator, Translator>();
			services.AddSingleton<IPE>();
			services.AddSingleton<TimelinesMessageClient>();
		}
	}
}
