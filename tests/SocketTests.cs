using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests;

public sealed class SocketHostFixture : IDisposable
{
	public Host.PluginHost Host { get; } = TestHost.Load(typeof(SocketDocumentRetreiver).Assembly);

	public void Send(string json)
	{
		using var client = new WebSocket("ws://127.0.0.1:2333/DocumentExtension");
		client.Connect();
		Assert.Equal(WebSocketState.Open, client.ReadyState);
		client.Send(json);
		client.Close();
	}


	public ApplicationStatus? Status(string processName, int? processId) =>
		Host.StatusProviders.Single().GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0);

	public void Dispose() => Host.Dispose();
}

public class SocketTests(SocketHostFixture fixture) : IClassFixture<SocketHostFixture>
{
	[Fact]
	public void BrowserPageSentOverWebSocketIsTheDocument()
	{
		fixture.Send("""{"ProcessName":"chrome","ProcessId":4242,"Url":"https://example.org/docs/page?x=1","Title":"Docs","IsPrivate":false}""");

		var document = TestHost.Eventually(() => fixture.Host.Ask(TestHost.Window("chrome", "Docs", 4242)));

		Assert.Equal("example.org", document!.DocumentGroupName);
		Assert.Equal("https://example.org/docs/page?x=1", document.DocumentName);
		Assert.Equal(ApplicationStatus.Recordable, fixture.Status("chrome", 4242));
	}

	[Fact]
	public void PrivateWindowMatchedByProcessNameIsObscured()
	{
		fixture.Send("""{"ProcessName":"Chrome","Url":"https://private.example.net/a","IsPrivate":true}""");

		Assert.Equal(ApplicationStatus.Obscured, TestHost.Eventually(() => fixture.Status("msedge", 77)));
		Assert.Equal("private.example.net", fixture.Host.Ask(TestHost.Window("msedge", "x", 77))!.DocumentGroupName);
	}

	[Fact]
	public void BrowserThatSentNothingGetsNothing()
	{
		Assert.Null(fixture.Host.Ask(TestHost.Window("vivaldi", "x", 5)));
		Assert.Null(fixture.Status("vivaldi", 5));
	}
}
