using System.Reflection;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads parts the way the example host does, in a data folder of its own.</summary>
public static class TestHost
{
	public static string NewDataDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	public static PluginHost Load(Assembly part, string? dataDir = null, object? settings = null) =>
		new(dataDir ?? NewDataDir(), [part],
			settings == null ? null : JObject.FromObject(settings).Properties().ToDictionary(p => p.Name, p => p.Value));

	public static ApplicationInfo Window(string processName, string title, int? processId = null, int? majorVersion = null) =>
		new() { ProcessName = processName, WindowTitle = title, ProcessId = processId, ProductMajorPart = majorVersion };

	public static DocumentInfo? Ask(this PluginHost host, ApplicationInfo window) =>
		host.DocumentRetreivers.Select(r => r.GetDocument(window)).FirstOrDefault(d => d != null);

	/// <summary>Asks again for up to five seconds, for answers that another thread (a server, a file watcher) brings.</summary>
	public static T Eventually<T>(Func<T> ask)
	{
		var deadline = DateTime.UtcNow.AddSeconds(5);
		var answer = ask();
		while (answer == null && DateTime.UtcNow < deadline)
		{
			Thread.Sleep(50);
			answer = ask();
		}
		return answer;
	}
}
