// Stand-in for the host program's part loading: it does the host's part and no more.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Host
{
	/// <summary>
	/// Gives each part a PluginContext, runs every part's IServiceConfigurator into one container
	/// with the host's services, and builds every [Plugin] class from that container.
	/// </summary>
	public sealed class PluginHost : IDisposable
	{
		private readonly ServiceProvider provider;

		public PluginHost(string dataDir, IEnumerable<Assembly> parts, IDictionary<string, JToken>? settings = null)
		{
			Settings = new GlobalAppSettings(dataDir, settings ?? new Dictionary<string, JToken>());
			var services = new ServiceCollection();
			services.AddSingleton(Settings);
			services.AddSingleton(Registry);
			services.AddSingleton<ITimelineTypeRegistry>(Registry);
			services.AddSingleton<ISourceTypeRegistry>(Registry);
			services.AddSingleton<ITimelineFactory>(Registry);
			services.AddSingleton<ITimelineEntityFactory>(Registry);
			HostServices.Add(services);

			var contexts = parts.ToDictionary(part => part, part => new PluginContext(
				part.GetName().Name,
				Path.GetDirectoryName(part.Location),
				Path.Combine(dataDir, part.GetName().Name)));
			foreach (var (part, context) in contexts)
				foreach (var type in LoadableTypes(part).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
					((IServiceConfigurator)Construct(type, context, null)).ConfigureServices(services);

			provider = services.BuildServiceProvider();
			foreach (var (part, context) in contexts)
				foreach (var type in LoadableTypes(part).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
					Plugins.Add(Construct(type, context, provider));
		}

		public GlobalAppSettings Settings { get; }
		public TimelineRegistry Registry { get; } = new();
		public List<object> Plugins { get; } = new();
		public IServiceProvider Services => provider;

		/// <summary>The document retrievers in the order the host asks them.</summary>
		public IEnumerable<IDocumentRetreiver> DocumentRetreivers =>
			provider.GetServices<IDocumentRetreiver>().OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

		public IEnumerable<IApplicationStatusProvider> StatusProviders => provider.GetServices<IApplicationStatusProvider>();

		/// <summary>Creates a timeline of the registered type whose name ends with "/" + shortName.</summary>
		public Timeline CreateTimeline(string shortName, JObject properties)
		{
			var typeName = Registry.TimelineFactories.Keys.Single(name => name.EndsWith("/" + shortName));
			var timeline = Registry.Create(typeName, typeName);
			foreach (var property in properties.Properties())
				if (property.Name == nameof(Timeline.TimelineKey))
					timeline.TimelineKey = (string)property.Value;
				else
					timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
			return timeline;
		}

		/// <summary>
		/// Runs the registered day view loader from the start of one day to the start of the next, or
		/// of the day given, and waits for its result.
		/// </summary>
		public Activity[] LoadDay(Timeline timeline, DateOnly day, DateOnly? until = null)
		{
			TimeSpan shift = Settings.GetSnapshot().GetDayStartShift();
			var from = day.ToDateTime(TimeOnly.MinValue) + shift;
			var to = (until ?? day.AddDays(1)).ToDateTime(TimeOnly.MinValue) + shift;
			var done = new TaskCompletionSource<Activity[]>();
			Registry.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
				(results, error) =>
				{
					if (error != null)
						done.TrySetException(error);
					else
						done.TrySetResult(results.GetValueOrDefault(timeline)?.Activities ?? []);
				});
			return done.Task.WaitAsync(TimeSpan.FromSeconds(100)).GetAwaiter().GetResult();
		}

		/// <summary>Runs the registered activity fetcher over a range of days.</summary>
		public Activity[] Fetch(Timeline timeline, DateOnly from, DateOnly to) =>
			Registry.ActivityFetchers[timeline.TypeName].Enumerate(timeline, from.DayNumber, to.DayNumber, "", DefaultNodeBehavior.Include).ToArray();

		public void Dispose()
		{
			foreach (var plugin in Plugins.OfType<IDisposable>())
				plugin.Dispose();
			provider.Dispose();
		}

		/// <summary>A part's types; WPF views don't load where WPF doesn't run.</summary>
		private static IEnumerable<Type> LoadableTypes(Assembly part)
		{
			try
			{
				return part.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				return ex.Types.Where(type => type != null)!;
			}
		}

		/// <summary>Calls the one public constructor: a PluginContext, services, and a factory for each Func&lt;T&gt;.</summary>
		private static object Construct(Type type, PluginContext context, IServiceProvider? services)
		{
			var constructor = type.GetConstructors().Single();
			var arguments = constructor.GetParameters().Select(parameter =>
			{
				var parameterType = parameter.ParameterType;
				if (parameterType == typeof(PluginContext))
					return context;
				if (parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(Func<>))
					return typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
						.MakeGenericMethod(parameterType.GetGenericArguments()).Invoke(null, [services]);
				return services!.GetRequiredService(parameterType);
			}).ToArray();
			return constructor.Invoke(arguments);
		}

		private static Func<T> Factory<T>(IServiceProvider services) => () => services.GetRequiredService<T>();
	}
}
