using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.AutoCAD;
using Plugins.AutoDeskInventor;
using Xunit;

namespace Tests;

/// <summary>COM doesn't run here: a window of the part's process reaches the COM call and fails, any other gets nothing.</summary>
public class ComTrackerTests
{
	private static IDocumentRetreiver Retriever(Type part)
	{
		var host = TestHost.Load(part.Assembly);
		// Single fails the test unless the assembly registers exactly one retriever.
		return host.DocumentRetreivers.Single();
	}

	[Fact]
	public void AutoCADAnswersOnlyAcadExactly()
	{
		var retriever = Retriever(typeof(AutoCADRetriever));

		// DllNotFoundException means the process check passed and the COM call was tried.
		Assert.Throws<DllNotFoundException>(() => retriever.GetDocument(TestHost.Window("acad", "Drawing1.dwg")));
		// Upper case misses: AutoCAD compares the process name with case.
		Assert.Null(retriever.GetDocument(TestHost.Window("ACAD", "Drawing1.dwg")));
		Assert.Null(retriever.GetDocument(TestHost.Window("AcInventorUI", "Part1")));
	}

	[Fact]
	public void InventorAnswersAcInventorUIIgnoringCase()
	{
		var retriever = Retriever(typeof(InventorRetriever));

		Assert.Throws<DllNotFoundException>(() => retriever.GetDocument(TestHost.Window("AcInventorUI", "Part1")));
		Assert.Throws<DllNotFoundException>(() => retriever.GetDocument(TestHost.Window("acinventorui", "Part1")));
		Assert.Null(retriever.GetDocument(TestHost.Window("acad", "Drawing1.dwg")));
	}
}
