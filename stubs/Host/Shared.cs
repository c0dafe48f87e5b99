// Stand-in for the host program's shared helpers, logging and settings that the parts call.
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
	/// <summary>Writes the log to standard error.</summary>
	public static class ApplicationLog
	{
		public static void WriteInfo(string message, params object[] args) =>
			Console.Error.WriteLine("info: " + (args.Length == 0 ? message : string.Format(message, args)));

		public static void WriteError(string message) => Console.Error.WriteLine("error: " + message);

		public static void WriteError(Exception ex) => Console.Error.WriteLine("error: " + FirstLine(ex));

		public static void WriteError(string message, Exception ex) => Console.Error.WriteLine("error: " + message + " " + FirstLine(ex));

		private static string FirstLine(Exception ex) => ex.GetType().Name + ": " + ex.Message.Split('\n')[0];

		public static void WriteDebug(Exception ex)
		{
		}
	}
}

namespace Finkit.ManicTime.Shared.Helpers
{
	public static class StringExtensions
	{
		public static bool IsAnyOfIgnoringCase(this string value, params string[] values) =>
			values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
	}

	public static class UriParserHelper
	{
		public static Uri? TryParse(string value) =>
			Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
	}

	public static class ThreadHelper
	{
		public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
	}

	public static class IOHelper
	{
		public static void PerformIOActionWithRetry(Action action)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch (IOException) when (attempt < 5)
				{
					Thread.Sleep(100);
				}
			}
		}
	}

	/// <summary>
	/// A cache whose entries are forgotten expireAfter after they were set. The parts give it no
	/// capacity, so the stand-in keeps no limit.
	/// </summary>
	public class LruCache<TKey, TValue>
	{
		private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime SetAt)> entries = new();
		private readonly TimeSpan? expireAfter;

		public LruCache(int? capacity, TimeSpan? expireAfter)
		{
			this.expireAfter = expireAfter;
		}

		public TValue this[TKey key]
		{
			set => entries[key] = (value, DateTime.UtcNow);
		}

		public TValue GetValueOrDefault(TKey key)
		{
			if (key == null || !entries.TryGetValue(key, out var entry))
				return default;
			if (expireAfter is { } expire && DateTime.UtcNow - entry.SetAt > expire)
			{
				entries.TryRemove(key, out _);
				return default;
			}
			return entry.Value;
		}
	}
}

namespace Finkit.ManicTime.Shared.AppSettings
{
	public interface IGlobalAppSettingsSnapshot
	{
		T Get<T>(string key);

		string DataDir();

		Finkit.ManicTime.Shared.DayStartShifting.DayStartShift GetDayStartShift(bool ignoreSnapshotErrors = false);
	}

	/// <summary>The host's settings: a data folder and the values that the host sets.</summary>
	public class GlobalAppSettings
	{
		/// <summary>The setting that holds the day start shift, as "hh:mm".</summary>
		public const string DayStartShiftKey = "DayStartShift";

		private readonly string dataDir;
		private readonly Dictionary<string, JToken> values;
		private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();

		public GlobalAppSettings(string dataDir, IDictionary<string, JToken> values)
		{
			this.dataDir = dataDir;
			this.values = new Dictionary<string, JToken>(values);
		}

		public IGlobalAppSettingsSnapshot GetSnapshot(object? context = null, bool ignoreErrors = false)
		{
			lock (values)
				return new Snapshot(dataDir, new Dictionary<string, JToken>(values));
		}

		/// <summary>Sets one value and tells every subscriber.</summary>
		public void Set(string key, object value)
		{
			lock (values)
				values[key] = JToken.FromObject(value);
			var snapshot = GetSnapshot();
			foreach (var subscriber in subscribers.ToArray())
				subscriber(snapshot);
		}

		public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
		{
			subscribers.Add(onChanged);
			return new Subscription(() => subscribers.Remove(onChanged));
		}

		private sealed class Subscription(Action dispose) : IDisposable
		{
			public void Dispose() => dispose();
		}

		private sealed class Snapshot(string dataDir, Dictionary<string, JToken> values) : IGlobalAppSettingsSnapshot
		{
			public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.ToObject<T>() : default;

			public string DataDir() => dataDir;

			public Finkit.ManicTime.Shared.DayStartShifting.DayStartShift GetDayStartShift(bool ignoreSnapshotErrors = false) =>
				new(Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero);
		}
	}
}

namespace Finkit.ManicTime.Shared.Helpers
{
	public static class ColorHelper
	{
		/// <summary>A colour as 0xRRGGBB.</summary>
		public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

		/// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB value.</summary>
		public static int ToArgb(string color)
		{
			var value = Convert.ToUInt32(color.TrimStart('#'), 16);
			return (int)(color.TrimStart('#').Length <= 6 ? value | 0xFF000000 : value);
		}
	}

	public static class RandomColorGenerator
	{
		/// <summary>A colour chosen by the text, the same for the same text.</summary>
		public static int GetRandomColor(string text)
		{
			var hash = text.Aggregate(17, (h, c) => unchecked(h * 31 + c));
			return ColorHelper.RgbValuesToColor((byte)(hash >> 16), (byte)(hash >> 8), (byte)hash);
		}
	}

	public static class SharedDateTimeHelper
	{
		public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
	}
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
	public static class PluginDescriptionExtensions
	{
		public static string GetPluginTooltipDescription(this string displayName, string description) =>
			string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

		public static string GetPluginDetailsDescription(this string displayName, string description) =>
			GetPluginTooltipDescription(displayName, description);
	}
}

namespace Finkit.ManicTime.Shared.Time
{
	/// <summary>A day, as its DateOnly.DayNumber.</summary>
	public readonly struct LocalDateTime(int date)
	{
		public DateTime ToDateTime() => DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue);
	}
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
	/// <summary>
	/// The host's protection of stored secrets. The stand-in keeps them as Base64 of their UTF-8
	/// text: an encoding, not a protection.
	/// </summary>
	public class IPE
	{
		public string Decrypt(string value) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
	}
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
	public class SaveTimelineResult
	{
		public object Timestamp { get; set; }
	}

	/// <summary>Saves timelines to the host's store; the stand-in has none and answers the save's timestamp.</summary>
	public class TimelinesMessageClient
	{
		public Task<SaveTimelineResult> SaveTimeline(Finkit.ManicTime.Plugins.Timelines.Timeline timeline, CancellationToken cancellationToken) =>
			Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
	}
}
