// Stand-in servers' common part: a web application on a free loopback port.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIns;

public sealed class StandInServer : IAsyncDisposable
{
	private readonly WebApplication app;

	private StandInServer(WebApplication app, string address)
	{
		this.app = app;
		Address = address;
	}

	/// <summary>The server's base address.</summary>
	public string Address { get; }

	/// <summary>
	/// Starts the application on a free loopback port; with HTTPS, on the certificate for localhost
	/// and 127.0.0.1 that trust-certificate.sh made.
	/// </summary>
	public static async Task<StandInServer> StartAsync(bool https, string path, Action<WebApplication> map)
	{
		var builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		var certificate = https ? LoadCertificate() : null;
		builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
		{
			if (certificate != null)
				listen.UseHttps(certificate);
		}));
		var app = builder.Build();
		map(app);
		await app.StartAsync();
		var port = new Uri(app.Urls.First()).Port;
		return new StandInServer(app, $"{(https ? "https" : "http")}://127.0.0.1:{port}{path}");
	}

	/// <summary>The certificate that trust-certificate.sh made and added to the trusted ones.</summary>
	private static X509Certificate2 LoadCertificate()
	{
		var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".standin");
		if (!File.Exists(Path.Combine(dir, "localhost.crt")))
			throw new InvalidOperationException("No stand-in certificate: run stubs/Servers/trust-certificate.sh first.");
		return X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.crt"), Path.Combine(dir, "localhost.key"));
	}

	public async ValueTask DisposeAsync()
	{
		await app.StopAsync();
		await app.DisposeAsync();
	}
}
