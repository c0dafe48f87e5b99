using System.Text;
using OpenMcdf;
using Plugins.CustomTitle;
using Plugins.CustomTitle.Properties;
using Xunit;

namespace Tests;

public class CustomTitleTests : IDisposable
{
	private readonly string dataDir = TestHost.NewDataDir();
	private readonly string appData = TestHost.NewDataDir();
	private readonly List<IDisposable> hosts = new();

	public CustomTitleTests()
	{
		// ApplicationData on Linux
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
	}

	/// <summary>
	/// dataDir, then the part's assembly name, then Resources.LocalFile.
	/// </summary>
	private string LocalRulesFile => Path.Combine(dataDir, typeof(CustomTitlePlugin).Assembly.GetName().Name!, Resources.LocalFile);

	private Host.PluginHost Load(bool useJumpLists = false)
	{
		// The setting under Resources.H turns the jump-list lookup on or off.
		var host = TestHost.Load(typeof(CustomTitlePlugin).Assembly, dataDir, new Dictionary<string, object> { [Resources.H] = useJumpLists });
		hosts.Add(host);
		return host;
	}

	private static void WriteRules(string file, params string[] rules)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, string.Join(Environment.NewLine, rules) + Environment.NewLine);
	}

	/// <summary>Writes a jump list in the automatic destinations format: a compound file with a DestList stream.</summary>
	private void WriteJumpList(string name, params (string Path, DateTime LastUsed)[] entries)
	{
		var dir = Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
		Directory.CreateDirectory(dir);
		using var root = RootStorage.Create(Path.Combine(dir, name + ".automaticDestinations-ms"));
		using var stream = root.CreateStream("DestList");
		using var writer = new BinaryWriter(stream, Encoding.Unicode);
		// A 32-byte header: two ints, the second the entry count, then 24 zero bytes.
		writer.Write(4);
		writer.Write(entries.Length);
		writer.Write(new byte[24]);
		foreach (var (path, lastUsed) in entries)
		{
			// Each entry is 128 fixed bytes with the last-used FILETIME at offset 100, then the
			// UTF-16 path with its length in chars, then four zero bytes.
			var fixedPart = new byte[128];
			BitConverter.GetBytes(lastUsed.ToFileTimeUtc()).CopyTo(fixedPart, 100);
			writer.Write(fixedPart);
			writer.Write((ushort)path.Length);
			writer.Write(path.ToCharArray());
			writer.Write(0);
		}
	}

	private static string? Document(Host.PluginHost host, string process, string title, int processId = 10) =>
		host.Ask(TestHost.Window(process, title, processId)) is { } d ? d.DocumentGroupName + " | " + d.DocumentName : null;

	[Fact]
	public void RulesGiveGroupAndDocumentAndChangesAreReadForTheNextWindow()
	{
		// Columns: process, group pattern, document pattern, group replacement, document
		// replacement. With one pattern its capture serves both, so "Report.txt - Notepad" gives
		// Report.txt twice.
		WriteRules(LocalRulesFile,
			"notepad\t^(.+) - Notepad$",
			"code\t^(.+?) - (.+) - Code$\t- (.+) - Code$",
			"winword\t^(.+) - Word$\t^(.+) - Word$\tDoc: $1\tFull: $1");
		var host = Load();

		Assert.Equal("Report.txt | Report.txt", Document(host, "notepad", "Report.txt - Notepad"));
		Assert.Equal("main.c | proj", Document(host, "code", "main.c - proj - Code"));
		// "WinWord" still matches the winword rule, so process names match without case.
		Assert.Equal("Doc: Plan.docx | Full: Plan.docx", Document(host, "WinWord", "Plan.docx - Word"));
		Assert.Null(Document(host, "calc", "Calculator"));

		WriteRules(LocalRulesFile, "calc\t^(Calc)ulator$");
		// The new rules file is read in the background, so the answer is polled for.
		Assert.Equal("Calc | Calc", TestHost.Eventually(() => Document(host, "calc", "Calculator")));
	}

	[Fact]
	public void JumpListGivesTheNewestFullPathOfTheFile()
	{
		WriteRules(LocalRulesFile, "notepad\t^(.+) - Notepad$");
		// Report.txt is in both lists. The case-insensitive match last used in 2026
		// (D:\new\report.TXT) wins over the 2025 one.
		WriteJumpList("a", (@"C:\old\Report.txt", new DateTime(2025, 1, 1)), (@"C:\notes\Other.txt", new DateTime(2026, 3, 1)));
		WriteJumpList("b", (@"D:\new\report.TXT", new DateTime(2026, 1, 1)));
		var host = Load(useJumpLists: true);

		Assert.Equal(@"Report.txt | D:\new\report.TXT", Document(host, "notepad", "Report.txt - Notepad"));
		// A file no jump list holds falls back to the title's capture.
		Assert.Equal("Missing.txt | Missing.txt", Document(host, "notepad", "Missing.txt - Notepad"));
	}

	[Fact]
	public void OnStartTheDefaultLocalFileIsCreatedAndAnOlderOneMovedIn()
	{
		Load();
		// A first load writes the default text Resources.ku.
		Assert.Equal(Resources.ku, File.ReadAllText(LocalRulesFile));

		// an older file that holds only the default text is dropped
		var olderFile = Path.Combine(dataDir, Resources.Y);
		File.WriteAllText(olderFile, Resources.ku);
		Load();
		Assert.False(File.Exists(olderFile));

		// an older file with rules replaces a local file that holds only the default text
		WriteRules(olderFile, "notepad\t^(.+) - Notepad$");
		var host = Load();
		Assert.False(File.Exists(olderFile));
		Assert.Equal("Report.txt | Report.txt", Document(host, "notepad", "Report.txt - Notepad"));

		// and is left where it is when the local file has rules of its own
		WriteRules(olderFile, "calc\t^(Calc)ulator$");
		Load();
		Assert.True(File.Exists(olderFile));
		Assert.DoesNotContain("calc", File.ReadAllText(LocalRulesFile));
	}

	[Fact]
	public void JumpListSettingIsFollowedWhenItChanges()
	{
		WriteRules(LocalRulesFile, "notepad\t^(.+) - Notepad$");
		WriteJumpList("a", (@"C:\docs\Report.txt", new DateTime(2026, 1, 1)));
		var host = Load();
		Assert.Equal("Report.txt | Report.txt", Document(host, "notepad", "Report.txt - Notepad"));

		host.Settings.Set(Resources.H, true);

		Assert.Equal(@"Report.txt | C:\docs\Report.txt", Document(host, "notepad", "Report.txt - Notepad", processId: 11));
	}

	[Fact]
	public void CommonAndLocalRulesCommentsAndReplacementColumns()
	{
		var commonDir = TestHost.NewDataDir();
		// Rules starting with Resources.CommentChar are skipped, so the notepad rule gives
		// nothing.
		WriteRules(Path.Combine(commonDir, Resources.CommonFile),
			Resources.CommentChar + "notepad\t^(.+) - Notepad$",
			"mspaint\t^(.+) - Paint$",
			"excel\t^(.+) - Excel$\t\t\t[$1]");
		WriteRules(LocalRulesFile,
			"winword\t^(.+) - Word$\t\tGroup $1",
			"winword\t^(.*)$");
		// Built without the host, the jump-list retriever stays off unless SetIsEnabled is called.
		using var retreiver = new CustomTitleRetreiver(commonDir, Path.GetDirectoryName(LocalRulesFile)!, new JumpListRecentFileRetriever());
		string? Ask(string process, string title) =>
			retreiver.GetDocument(TestHost.Window(process, title, 1)) is { } d ? d.DocumentGroupName + " | " + d.DocumentName : null;

		Assert.Null(Ask("notepad", "Report.txt - Notepad"));
		Assert.Equal("a.png | a.png", Ask("mspaint", "a.png - Paint"));
		// a document replacement without a document pattern is not used
		Assert.Equal("Book | Book", Ask("excel", "Book - Excel"));
		Assert.Equal("Group Plan | Group Plan", Ask("winword", "Plan - Word"));
		// a group replacement that doesn't match moves on to the next rule
		Assert.Equal("Start | Start", Ask("winword", "Start"));
	}

	[Fact]
	public void FileMissingFromJumpListsIsAskedAgainUntilRetriesAreUsedUp()
	{
		var commonDir = TestHost.NewDataDir();
		WriteRules(Path.Combine(commonDir, Resources.CommonFile), "notepad\t^(.+) - Notepad$");
		var jumpLists = new JumpListRecentFileRetriever();
		jumpLists.SetIsEnabled(true);
		using var retreiver = new CustomTitleRetreiver(commonDir, TestHost.NewDataDir(), jumpLists);
		var window = TestHost.Window("notepad", "Late.txt - Notepad", 1);

		Assert.Equal("Late.txt", retreiver.GetDocument(window).DocumentName);
		WriteJumpList("a", (@"C:\docs\Late.txt", new DateTime(2026, 1, 1)));
		Assert.Equal(@"C:\docs\Late.txt", retreiver.GetDocument(window).DocumentName);

		var other = TestHost.Window("notepad", "Never.txt - Notepad", 1);
		// Four misses use up the retries. After that, the file is not looked up again even once a
		// jump list holds it.
		for (var i = 0; i < 4; i++)
			Assert.Equal("Never.txt", retreiver.GetDocument(other).DocumentName);
		WriteJumpList("b", (@"C:\docs\Never.txt", new DateTime(2026, 1, 1)));
		Assert.Equal("Never.txt", retreiver.GetDocument(other).DocumentName);
	}

	[Fact]
	public void DisposeWhileTheRulesFileChangesDoesNotHang()
	{
		var window = TestHost.Window("notepad", "x", 1);
		WriteRules(LocalRulesFile, "notepad\t(.*)");
		// Twenty rounds of reading and rewriting the rules during Dispose, each allowed 3 seconds.
		for (var round = 0; round < 20; round++)
		{
			var retreiver = new CustomTitleRetreiver(dataDir, Path.GetDirectoryName(LocalRulesFile)!, new JumpListRecentFileRetriever());
			var stop = new CancellationTokenSource();
			Task.Run(() => { while (!stop.IsCancellationRequested) retreiver.GetDocument(window); });
			// The rewrite may collide with the part reading the file, so IOException is ignored.
			Task.Run(() => { while (!stop.IsCancellationRequested) try { WriteRules(LocalRulesFile, "notepad\t(.*)"); } catch (IOException) { } });
			Thread.Sleep(100);
			var disposed = Task.Run(retreiver.Dispose).Wait(3000);
			stop.Cancel();
			Assert.True(disposed);
		}
	}

	public void Dispose()
	{
		foreach (var host in hosts)
			host.Dispose();
	}
}
