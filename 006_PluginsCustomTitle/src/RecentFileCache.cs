using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps one result for the current window and forgets it when the window changes. Counts how often
/// the current window was looked up in the jump lists without finding its file.
/// </summary>
public class RecentFileCache
{
	private const int MaxJumpListFileRetries = 3;

	private (string? ProcessName, int? ProcessId, string? WindowTitle)? window;
	private DocumentInfo? cachedResult;
	private int jumpListFileRetries;

	/// <summary>The result cached for this window, or null; another window clears the cache.</summary>
	public DocumentInfo? GetOrClearFromCache(ApplicationInfo application)
	{
		var current = (application.ProcessName, application.ProcessId, application.WindowTitle);
		if (window == current)
			return cachedResult;

		window = current;
		cachedResult = null;
		jumpListFileRetries = 0;
		return null;
	}

	public void Cache(ApplicationInfo application, DocumentInfo result)
	{
		window = (application.ProcessName, application.ProcessId, application.WindowTitle);
		cachedResult = result;
	}

	/// <summary>Counts one more retry when asked to, and tells whether the retries are used up.</summary>
	public bool CheckJumpListFileRetryExceeded(bool countRetry)
	{
		if (countRetry)
			jumpListFileRetries++;
		return jumpListFileRetries > MaxJumpListFileRetries;
	}
}
