// The example host: does the host's part for every part and prints what the parts answer.
//   Example DATA_DIR                                  window lines on standard input:
//                                                     process name, title, process id, major version (tab-separated)
//   Example DATA_DIR TYPE PROPERTIES.json FROM [TO]   a timeline's day views and activities, days as yyyy-MM-dd;
//                                                     a TO before FROM loads that range as one
// DATA_DIR/settings.json, if present, holds the host's settings.
using System.Reflection;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

var dataDir = Path.GetFullPath(args[0]);
var settingsFile = Path.Combine(dataDir, "settings.json");
var settings = File.Exists(settingsFile) ? JObject.Parse(File.ReadAllText(settingsFile)) : new JObject();
var parts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").Select(Assembly.LoadFrom);
using var host = new PluginHost(dataDir, parts, settings.Properties().ToDictionary(p => p.Name, p => p.Value));

if (args.Length == 1)
{
	string? line;
	while ((line = Console.ReadLine()) != null)
	{
		var fields = line.Split('\t');
		if (fields.Length < 2)
			continue;
		var application = new ApplicationInfo
		{
			ProcessName = fields[0],
			WindowTitle = fields[1],
			ProcessId = fields.Length > 2 && int.TryParse(fields[2], out var id) ? id : null,
			ProductMajorPart = fields.Length > 3 && int.TryParse(fields[3], out var major) ? major : null,
		};
		foreach (var retreiver in host.DocumentRetreivers)
			Print(retreiver, () => retreiver.GetDocument(application));
		foreach (var provider in host.StatusProviders)
			Print(provider, () => provider.GetApplicationStatus(new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId }, 0));
	}
	return;
}

var timeline = host.CreateTimeline(args[1], JObject.Parse(File.ReadAllText(args[2])));
var from = DateOnly.Parse(args[3]);
var to = args.Length > 4 ? DateOnly.Parse(args[4]) : from;
for (var day = from; day <= to; day = day.AddDays(1))
{
	Console.WriteLine($"day view {day:yyyy-MM-dd}");
	PrintActivities(() => host.LoadDay(timeline, day));
}
if (to < from)
{
	Console.WriteLine($"day view {from:yyyy-MM-dd}..{to:yyyy-MM-dd}");
	PrintActivities(() => host.LoadDay(timeline, from, to));
}
Console.WriteLine($"activities {from:yyyy-MM-dd}..{to:yyyy-MM-dd}");
PrintActivities(() => host.Fetch(timeline, from, to));

static void Print(object part, Func<object?> ask)
{
	try
	{
		Console.WriteLine($"{part.GetType().Name}: {ask()?.ToString() ?? "nothing"}");
	}
	catch (Exception ex)
	{
		Console.WriteLine($"{part.GetType().Name} threw {ex.GetType().Name}: {ex.Message.Split('\n')[0]}");
	}
}

static void PrintActivities(Func<Finkit.ManicTime.Plugins.Activities.Activity[]> load)
{
	try
	{
		foreach (var a in load())
			Console.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm}\t{a.EndTime:yyyy-MM-dd HH:mm}\t{a.DisplayName}\t{a.Group?.DisplayName}\t{a.Group?.DisplayKey}\t#{a.Group?.Color:X6}");
	}
	catch (Exception ex)
	{
		var error = ex is AggregateException { InnerException: { } inner } ? inner : ex;
		Console.WriteLine($"  error: {error.Message.Split('\n')[0]}");
	}
}
