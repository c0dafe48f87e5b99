using JumpList.Automatic;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a recent file's full path by its file name in the Windows jump lists
/// (the *.automaticDestinations-ms files of the user's Recent folder).
/// </summary>
public class JumpListRecentFileRetriever
{
	private readonly object lockObj = new object();
	private readonly Dictionary<string, AutomaticDestinationWithTimestamp> automaticDestinations = new();

	public bool IsEnabled { get; private set; }

	public void SetIsEnabled(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	private static string AutomaticDestinationsDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Microsoft", "Windows", "Recent", "AutomaticDestinations");

	/// <summary>
	/// The full path of the newest jump list entry with this file name, or null. The answer may be
	/// cached unless a jump list could not be read.
	/// </summary>
	public (string? FilePath, bool Cacheable) GetRecentFilePathDocument(string fileName, int processId)
	{
		lock (lockObj)
		{
			if (!Directory.Exists(AutomaticDestinationsDir))
				return (null, true);

			var cacheable = true;
			var entries = new List<DestListEntry>();
			foreach (var file in Directory.GetFiles(AutomaticDestinationsDir, "*.automaticDestinations-ms"))
			{
				try
				{
					var timestamp = File.GetLastWriteTimeUtc(file);
					if (!automaticDestinations.TryGetValue(file, out var parsed) || parsed.Timestamp != timestamp)
					{
						parsed = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
						automaticDestinations[file] = parsed;
					}

					entries.AddRange(parsed.AutomaticDestination.DestListEntries);
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					cacheable = false;
				}
			}

			var newest = entries
				.Where(e => string.Equals(e.Path.Split('\\', '/').Last(), fileName, StringComparison.OrdinalIgnoreCase))
				.MaxBy(e => e.LastModified);
			return (newest?.Path, cacheable);
		}
	}
}
