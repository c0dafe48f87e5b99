// Stand-in for the host program's timeline types and registries that the parts call.
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
	public class TimelineType
	{
		private readonly Func<string> getDisplayName;

		public TimelineType(string spec, string typeName, Func<string> getDisplayName)
		{
			Spec = spec;
			TypeName = typeName;
			this.getDisplayName = getDisplayName;
		}

		public string Spec { get; }
		public string TypeName { get; }
		public bool AllowMultipleInstances { get; private set; }

		public TimelineType WithAllowMultipleInstances()
		{
			AllowMultipleInstances = true;
			return this;
		}

		public string GetDefaultDisplayName() => getDisplayName();
	}

	public class Timeline
	{
		private readonly Func<Timeline, string> getDefaultDisplayName;
		private string displayName;

		public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
		{
			TimelineType = timelineType;
			TypeName = typeName;
			GenericTypeName = genericTypeName;
			this.getDefaultDisplayName = getDefaultDisplayName;
		}

		public TimelineType TimelineType { get; }
		public string TypeName { get; }
		public string GenericTypeName { get; }
		public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
		public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
		public string SourceTypeName { get; set; }
		public string SourceAddress { get; set; }
		public TimeSpan UpdateInterval { get; set; }
		public object Timestamp { get; set; }

		public string DisplayName
		{
			get => displayName ?? getDefaultDisplayName(this);
			set => displayName = value;
		}

		/// <summary>A property as T: kept as it was set, or converted from the JSON it was read from.</summary>
		protected T GetPropertyValueOrDefault<T>(string name)
		{
			if (!Properties.TryGetValue(name, out var value) || value == null)
				return default;
			if (value is T typed)
				return typed;
			return (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
		}
	}

	public static class TimelinePluginConstants
	{
		public const int DefaultUpdateIntervalSeconds = 15 * 60;
	}

	public interface ITimelineTypeRegistry
	{
		void RegisterTimeline(TimelineType timelineType);

		void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);

		void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
	}
}

namespace Finkit.ManicTime.Plugins
{
	public interface ITimelineEntityFactory
	{
		T Create<T>(Timeline timeline) where T : class;
	}

	public interface ISourceTypeRegistry
	{
		void RegisterSourceType(SourceType sourceType);

		void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel);

		void RegisterDayViewLoader(string typeName, IDayViewLoader loader);

		void RegisterActivityFetcher(string typeName, Finkit.ManicTime.Client.Plugins.IActivityFetcher fetcher);
	}

	public enum ProcessCategory
	{
		Manual,
		Automatic
	}

	public class SourceType
	{
		public SourceType(string typeName, Func<string> getName, int category)
		{
			TypeName = typeName;
			GetName = getName;
			Category = category;
		}

		public string TypeName { get; }
		public Func<string> GetName { get; }
		public int Category { get; }
		public string HelpTopic { get; private set; }
		public string Icon32Path { get; private set; }
		public Func<string> GetDescription { get; private set; }

		public SourceType WithHelpTopic(string helpTopic)
		{
			HelpTopic = helpTopic;
			return this;
		}

		public SourceType WithIcon32Path(string path)
		{
			Icon32Path = path;
			return this;
		}

		public SourceType WithGetDescription(Func<string> getDescription)
		{
			GetDescription = getDescription;
			return this;
		}
	}

	/// <summary>The host's timeline and source type registries, its timeline factory and its entity factory.</summary>
	public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
	{
		public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
		public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
		public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
		public Dictionary<string, SourceType> SourceTypes { get; } = new();
		public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
		public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
		public Dictionary<string, Finkit.ManicTime.Client.Plugins.IActivityFetcher> ActivityFetchers { get; } = new();

		public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

		public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories[typeName] = createTimeline;

		public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) => EntityFactories[typeName] = createActivity;

		public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

		public void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel) => AddTimelineViewModelFactories[typeName] = createViewModel;

		public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

		public void RegisterActivityFetcher(string typeName, Finkit.ManicTime.Client.Plugins.IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;

		public Timeline Create(string typeName, string genericTypeName) => TimelineFactories[typeName]();

		public T Create<T>(Timeline timeline) where T : class
		{
			if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TypeName, out var createActivity))
				return (T)(object)createActivity();
			return Activator.CreateInstance<T>();
		}
	}
}

namespace Finkit.ManicTime.Plugins.Activities
{
	public class Activity
	{
		public string SourceId { get; set; }
		public string DisplayName { get; set; }
		public string TooltipDescription { get; set; }
		public string DetailsDescription { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public bool IsActive { get; set; } = true;
		public Group Group { get; set; }
	}
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
	/// <summary>An activity of a timeline whose activities each belong to one group.</summary>
	public class SingleGroupActivity : Activity
	{
	}
}

namespace Finkit.ManicTime.Plugins.Groups
{
	public class Group
	{
		public string GroupId { get; } = Guid.NewGuid().ToString("N");
		public string SourceId { get; set; }
		public string DisplayName { get; set; }
		public string DisplayKey { get; set; }
		public int Color { get; set; }
	}
}

namespace Finkit.ManicTime.Plugins.Folders
{
	public class Folder
	{
	}
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
	public enum DefaultNodeBehavior
	{
		Include,
		Exclude
	}
}

namespace Finkit.ManicTime.Client.Plugins
{
	public interface IActivityFetcher
	{
		IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
	}
}

namespace Finkit.ManicTime.Client.Views.DayView
{
	public interface IDayViewLoader
	{
		void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
	}

	public class DayViewLoadResult
	{
		public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestampOrId)
		{
			Activities = activities.ToArray();
			Folders = folders;
			TimestampOrId = timestampOrId;
		}

		public Activity[] Activities { get; }
		public Folder[] Folders { get; }
		public object TimestampOrId { get; }
	}
}
