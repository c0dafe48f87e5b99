using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests;

public sealed class SocketHostFixture : IDisposable
{
	public Host.PluginHost Host { get; } = TestHost.Load(typeof(SocketDocumentRetreiver).Assembly);

	private readonly List<WebSocket> clients = new();

	/// <summary>
	/// Sends, on a new connection each time, until the check sees the message, and gives what it
	/// saw: websocket-sharp drops a connection whose first message comes before the server has
	/// opened it, as it then calls Delegate.BeginInvoke, which .NET doesn't support. The connections
	/// stay open until the end, as the extension's does, since a close waits for the server's answer.
	/// </summary>
	public T Send<T>(string json, Func<T> check) => TestHost.Eventually(() =>
	{
		var client = new WebSocket("ws://127.0.0.1:2333/DocumentExtension");
		clients.Add(client);
		client.Connect();
		Assert.Equal(WebSocketState.Open, client.ReadyState);
		client.Send(json);
		return check();
	});


	public ApplicationStatus? Status(string processName, int? processId) =>
		Host.StatusProviders.Single().GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0);

	public void Dispose()
	{
		foreach (var client in clients)
			client.Close();
		Host.Dispose();
	}
}

public class SocketTests(SocketHostFixture fixture) : IClassFixture<SocketHostFixture>
{
	[Fact]
	public void BrowserPageSentOverWebSocketIsTheDocument()
	{
		var document = fixture.Send("""{"ProcessName":"chrome","ProcessId":4242,"Url":"https://example.org/docs/page?x=1","Title":"Docs","IsPrivate":false}""",
			() => fixture.Host.Ask(TestHost.Window("chrome", "Docs", 4242)));

		Assert.Equal("example.org", document!.DocumentGroupName);
		Assert.Equal("https://example.org/docs/page?x=1", document.DocumentName);
		Assert.Equal(ApplicationStatus.Recordable, fixture.Status("chrome", 4242));
	}

	[Fact]
	public void PrivateWindowMatchedByProcessNameIsObscured()
	{
		Assert.Equal(ApplicationStatus.Obscured,
			fixture.Send("""{"ProcessName":"Chrome","Url":"https://private.example.net/a","IsPrivate":true}""", () => fixture.Status("msedge", 77)));
		Assert.Equal("private.example.net", fixture.Host.Ask(TestHost.Window("msedge", "x", 77))!.DocumentGroupName);
	}

	[Fact]
	public void BrowserThatSentNothingGetsNothing()
	{
		Assert.Null(fixture.Host.Ask(TestHost.Window("vivaldi", "x", 5)));
		Assert.Null(fixture.Status("vivaldi", 5));
	}
}
