using System.Text;
using Plugins.BluebeamRevu;
using Xunit;

namespace Tests;

public class BluebeamRevuTests : IDisposable
{
	private readonly string localAppData = TestHost.NewDataDir();
	private readonly Host.PluginHost host;

	public BluebeamRevuTests()
	{
		// LocalApplicationData on Linux
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", localAppData);
		// The host is loaded only after XDG_DATA_HOME points at the test folder, where WriteCache
		// puts its Bluebeam folders.
		host = TestHost.Load(typeof(BluebeamRevuRetriever).Assembly);
	}

	/// <summary>Writes a BfsCache for a major version in the format that DocumentFileReader reads.</summary>
	private void WriteCache(int majorVersion, DateTime writeTime, params (string Folder, string File, DateTime LastOpen)[] records)
	{
		var path = Path.Combine(localAppData, $"Bluebeam{majorVersion}", "BfsCache");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
		{
			// Header is a uint, a long and the record count. Strings are length-prefixed UTF-8, as
			// BinaryWriter writes them.
			writer.Write(0u);
			writer.Write(0L);
			writer.Write((uint)records.Length);
			foreach (var (folder, file, lastOpen) in records)
			{
				writer.Write(0L);
				writer.Write(false);
				writer.Write(folder);
				writer.Write(file);
				writer.Write(lastOpen.Ticks);
				writer.Write(1024);
				writer.Write("md5");
				writer.Write("sha256 ");
			}
		}
		// The write time is set by hand so a test can make one cache older than the next.
		File.SetLastWriteTimeUtc(path, writeTime);
	}

	/// <summary>
	/// Version 20 by default, matching the Bluebeam20 folder the tests write.
	/// </summary>
	private string? Ask(string process, string title, int? majorVersion = 20) =>
		host.Ask(TestHost.Window(process, title, 1, majorVersion))?.DocumentName;

	[Fact]
	public void WindowTitleGivesTheNewestCachedFullPath()
	{
		// Both records hold Plan.pdf. The one last opened in 2026 must win over the 2025 one.
		WriteCache(20, DateTime.UtcNow,
			("/projects/old", "Plan.pdf", new DateTime(2025, 1, 1)),
			("/projects/new", "Plan.pdf", new DateTime(2026, 1, 1)));

		foreach (var process in new[] { "Revu", "Revu eXtreme" })
			foreach (var title in new[] { "Revu - Plan", "Revu (2) - Plan", "Plan - Bluebeam Revu" })
				Assert.Equal("/projects/new/Plan.pdf", Ask(process, title));
	}

	[Fact]
	public void NothingForAnUncachedTitleNoVersionOrAnotherProcess()
	{
		WriteCache(20, DateTime.UtcNow, ("/projects", "Plan.pdf", new DateTime(2026, 1, 1)));

		Assert.Null(Ask("Revu", "Revu - Elevation"));
		// Without a major version, or with 21 when only Bluebeam20 exists, no cache is read.
		Assert.Null(Ask("Revu", "Revu - Plan", majorVersion: null));
		Assert.Null(Ask("Revu", "Revu - Plan", majorVersion: 21));
		Assert.Null(Ask("Acrobat", "Revu - Plan"));
		Assert.Null(Ask("Revu", ""));
	}

	[Fact]
	public void RewrittenCacheIsReadAgain()
	{
		// Dated five minutes back, so the rewrite below has a later write time.
		WriteCache(20, DateTime.UtcNow.AddMinutes(-5), ("/projects", "Plan.pdf", new DateTime(2026, 1, 1)));
		Assert.Null(Ask("Revu", "Revu - Spec"));

		WriteCache(20, DateTime.UtcNow, ("/specs", "Spec.pdf", new DateTime(2026, 1, 1)));

		Assert.Equal("/specs/Spec.pdf", Ask("Revu", "Revu - Spec"));
	}

	public void Dispose() => host.Dispose();
}
