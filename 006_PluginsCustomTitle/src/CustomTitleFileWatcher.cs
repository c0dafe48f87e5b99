/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed
 * away, or when its containing folder is renamed while the file exists. Start builds two recursive
 * FileSystemWatchers on the folder's parent. One is filtered by file name, and the other catches
 * folder renames. Start and Stop share a lock. Failures while starting are logged rather than
 * thrown.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object OperationLock;
	/// <summary>
	/// The empty default handler lets OnChanged invoke the event without a null check when nothing
	/// has subscribed.
	/// </summary>
	public event EventHandler Changed = delegate
	{
	};
	private FileSystemWatcher folderWatcher;
	private FileSystemWatcher fileWatcher;
	private readonly string path;
	private readonly string fileName;
	private readonly string directory;
	private readonly string parentDirectory;
	public CustomTitleFileWatcher(string path)
	{
		OperationLock = new object();
		this.path = path;
		fileName = Path.GetFileName(path);
		directory = Path.GetDirectoryName(path);
		// Watchers are rooted one level up, so renames of the folder itself are seen. For example,
		// C:\a\b\t.txt gives directory C:\a\b and parentDirectory C:\a.
		parentDirectory = Path.GetDirectoryName(directory);
	}
	public void Start()
	{
		lock (OperationLock)
		{
			try
			{
				// Starting again first tears down the old watchers. Monitor locks are reentrant,
				// so this nested lock does not block.
				Stop();
				folderWatcher = new FileSystemWatcher(parentDirectory, fileName);
				folderWatcher.Changed += folderWatcher_Changed;
				folderWatcher.Created += folderWatcher_Changed;
				folderWatcher.Deleted += folderWatcher_Changed;
				folderWatcher.Renamed += folderWatcher_Changed;
				folderWatcher.EnableRaisingEvents = true;
				folderWatcher.IncludeSubdirectories = true;
				fileWatcher = new FileSystemWatcher(parentDirectory);
				fileWatcher.Renamed += fileWatcher_Renamed;
				fileWatcher.EnableRaisingEvents = true;
				fileWatcher.IncludeSubdirectories = true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
	}
	public void Stop()
	{
		lock (OperationLock)
		{
			if (folderWatcher != null)
			{
				folderWatcher.EnableRaisingEvents = false;
				folderWatcher.Created -= folderWatcher_Changed;
				folderWatcher.Changed -= folderWatcher_Changed;
				folderWatcher.Renamed -= folderWatcher_Changed;
				folderWatcher.Dispose();
				folderWatcher.Deleted -= folderWatcher_Changed;
				folderWatcher = null;
			}
			if (fileWatcher != null)
			{
				fileWatcher.EnableRaisingEvents = false;
				fileWatcher.Renamed -= fileWatcher_Renamed;
				fileWatcher.Dispose();
				fileWatcher = null;
			}
		}
	}
	private void folderWatcher_Changed(object sender, FileSystemEventArgs e)
	{
		lock (OperationLock)
		{
			// The null check drops events that arrive after Stop. Matching the full path ignores
			// files with the same name in other subfolders.
			if (folderWatcher != null && string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				OnChanged();
			}
		}
	}
	private void fileWatcher_Renamed(object sender, RenamedEventArgs e)
	{
		if ((string.Compare(e.OldFullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || (string.Compare(e.FullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
		{
			OnChanged();
		}
	}
	private void OnChanged()
	{
		// When raised from folderWatcher_Changed, subscribers run on a watcher thread while
		// OperationLock is held.
		this.Changed(this, EventArgs.Empty);
	}
}
