using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.Extensions.Logging.Abstractions;
using RENNETOR.Common;
using RENNETOR.Common.Configuration;
using Xunit;

namespace RENNETOR.Tests;

/// <summary>
/// Starts the Retail API stand-in and the built service once, with a stored token that has no expiry.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
	/// <summary>
	/// BaseDirectory ends in a slash, which is trimmed so that GetDirectoryName drops the framework
	/// folder. For example, /repo/tests/RENNETOR.Tests/bin/Debug/net10.0/ gives BinDir
	/// .../bin/Debug, Configuration Debug and Root /repo.
	/// </summary>
	private static readonly string BinDir = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!;
	private static readonly string Configuration = Path.GetFileName(BinDir);
	private static readonly string Root = Path.GetFullPath(Path.Combine(BinDir, "../../../.."));

	private readonly ConfigFileBackup _backup = new();
	private readonly Process _api;
	private readonly Process _service;
	private readonly StringBuilder _apiOutput = new();

	public ConnectorState State { get; } = ConnectorState.LoadFromDisk(NullLogger.Instance);
	public string StoredAccessToken { get; }

	public ServiceFixture()
	{
		// The API starts first because signing in and reading the connector list need it; its
		// output is kept so that connector fetches can be counted.
		_api = Start(Path.Combine(Root, "stubs/RetailApi/bin", Configuration, "net10.0"), "RetailApi.dll", _apiOutput);
		State.ApiToken = SignIn().GetAwaiter().GetResult();
		State.ConfigEntry = State.ApiClient.GetConfigEntryList(default).GetAwaiter().GetResult().Entries[0];
		// The expiry is cleared only after the connector list is fetched, so the file holds a
		// token the service cannot judge; StartUpRefreshesAndStoresTheToken then expects a new
		// access token with an expiry.
		State.ApiToken!.ExpiresAt = null;
		StoredAccessToken = State.ApiToken.AccessToken;
		State.SaveStoredConfiguration();

		// The service's output is read into a builder that is never used, because redirected
		// output that nobody reads can fill the pipe and block the child.
		_service = Start(Path.Combine(Root, "RENNETOR.Service/bin", Configuration, "net10.0"), "RENNETOR.Service.dll", new StringBuilder());
		// Connect throws until the service listens, and WaitFor retries it until it succeeds.
		WaitFor(() => { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, 6789); return true; });
	}

	private static Process Start(string directory, string dll, StringBuilder output)
	{
		var process = Process.Start(new ProcessStartInfo("dotnet", dll) { WorkingDirectory = directory, RedirectStandardOutput = true })!;
		process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
		process.BeginOutputReadLine();
		return process;
	}

	/// <summary>
	/// Polls every 200 ms for up to 30 s. Exceptions from the condition are swallowed only before
	/// the deadline, so a late failure surfaces as its own exception, and a condition still false
	/// after the deadline gives TimeoutException.
	/// </summary>
	public static void WaitFor(Func<bool> condition)
	{
		for (var deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
		{
			try
			{
				if (condition())
					return;
			}
			catch (Exception) when (DateTime.Now < deadline)
			{
			}
			if (DateTime.Now > deadline)
				throw new TimeoutException();
		}
	}

	/// <summary>
	/// Signs in as the configurator does: the auth URL redirects with a code, which is exchanged for a token.
	/// </summary>
	public async Task<ApiToken> SignIn()
	{
		// Redirects are not followed, so the code can be read from the Location header of the 302.
		using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
		HttpResponseMessage? redirect = null;
		WaitFor(() => (redirect = http.GetAsync(State.ApiClient.BuildAuthUrl()).Result).StatusCode == HttpStatusCode.Redirect);
		var code = HttpUtility.ParseQueryString(redirect!.Headers.Location!.Query)["code"]!;
		return await State.ApiClient.GetTokenFromAuthCode(code, default);
	}

	/// <summary>
	/// One "GET of connector" log line per fetch; Split yields one more part than there are
	/// matches.
	/// </summary>
	public int ConnectorFetches
	{
		get { lock (_apiOutput) return _apiOutput.ToString().Split("GET of connector").Length - 1; }
	}

	public void Dispose()
	{
		// Kill(true) ends each process tree before the configuration file is restored.
		_service.Kill(true);
		_api.Kill(true);
		_backup.Dispose();
	}
}

/// <summary>
/// A program on this machine talking to the service over its local TCP port.
/// </summary>
public sealed class LocalClient : IDisposable
{
	private readonly TcpClient _client = new("127.0.0.1", 6789);
	/// <summary>
	/// A new reader wraps the stream on each read; leaveOpen keeps the socket's stream open when
	/// the reader is dropped.
	/// </summary>
	private BinaryReader Reader => new(_client.GetStream(), Encoding.UTF8, true);

	public void Send(string message) => new BinaryWriter(_client.GetStream(), Encoding.UTF8, true).Write(message);

	public JsonNode Receive(string messageType)
	{
		// A read waiting longer than 15 s throws, which fails the test instead of hanging it.
		_client.ReceiveTimeout = 15000;
		while (true)
		{
			// Messages of other types, such as updates sent to every client, are skipped until one
			// of the wanted type arrives.
			var message = JsonNode.Parse(Reader.ReadString())!;
			if ((string?)message["messageType"] == messageType)
				return message;
		}
	}

	public JsonNode Ask(string messageType, string answerType)
	{
		// The $$ raw string keeps single braces literal and interpolates only inside double
		// braces.
		Send($$"""{"messageType":"{{messageType}}"}""");
		return Receive(answerType);
	}

	public void Dispose() => _client.Dispose();
}

[Collection("config.json")]
public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
	[Fact]
	public void StartUpRefreshesAndStoresTheToken()
	{
		var stored = JsonNode.Parse(File.ReadAllText(ConfigFileBackup.ConfigFile))!["ApiToken"]!;
		Assert.NotEqual(service.StoredAccessToken, (string?)stored["access_token"]);
		Assert.NotNull(stored["ExpiresAt"]);
	}

	[Fact]
	public void LocalChannelAnswersQueries()
	{
		using var client = new LocalClient();
		// Sent first to show that a message the service cannot parse does not cost the client its
		// connection or later answers.
		client.Send("not a message");
		Assert.Equal("Windows-printers", (string?)client.Ask("pluginQuery", "pluginList")["plugins"]![0]!["type"]);
		Assert.Equal(BuildInfo.Version, (string?)client.Ask("connectorInfoQuery", "connectorInfo")["version"]);

		// The device list is flagged potentially incomplete while plugins are still searching;
		// only a final list is expected to be empty.
		ServiceFixture.WaitFor(() => (bool)client.Ask("deviceQuery", "deviceList")["potentiallyIncomplete"]! == false);
		Assert.Empty(client.Ask("deviceQuery", "deviceList")["devices"]!.AsArray());
	}

	[Fact]
	public void AnswersReachEveryClientWhileOthersComeAndGo()
	{
		using var first = new LocalClient();
		using var asker = new LocalClient();
		using var stop = new CancellationTokenSource();
		// Connections open and close continuously while the asker makes 50 requests; each request
		// must still get its answer, or Receive times out.
		var comeAndGo = Task.Run(() =>
		{
			while (!stop.IsCancellationRequested)
				new LocalClient().Dispose();
		});
		try
		{
			for (var i = 0; i < 50; i++)
				asker.Ask("connectorInfoQuery", "connectorInfo");
		}
		finally
		{
			// Stopped in finally so the background loop ends even when an Ask fails.
			stop.Cancel();
			comeAndGo.Wait();
		}
	}

	[Fact]
	public void UnknownDeviceRequestFails()
	{
		using var client = new LocalClient();
		client.Send("""{"messageType":"deviceRequest","requestId":"r1","deviceType":"printer","deviceId":"nope","base64":"JVBERg=="}""");
		// A device request is answered twice: first inProgress, then the final status naming the
		// unknown device.
		Assert.Equal("inProgress", (string?)client.Receive("deviceRequestStatus")["status"]);
		var failed = client.Receive("deviceRequestStatus");
		Assert.Equal("failed", (string?)failed["status"]);
		Assert.Contains("Unknown device 'nope'", (string?)failed["statusMessage"]);
	}

	[Fact]
	public void ReloadConfigFetchesTheConfigurationAgain()
	{
		using var client = new LocalClient();
		// The fetch count is read before reloadConfig so the wait below sees only fetches caused
		// by the reload.
		var fetches = service.ConnectorFetches;
		client.Ask("reloadConfig", "reloadingConfig");
		ServiceFixture.WaitFor(() => service.ConnectorFetches > fetches);
	}

	[Fact]
	public async Task WebSocketChannelAnswersQueries()
	{
		// A separate token for the test's own socket, because the hub refuses a connection whose
		// first message lacks a valid token.
		var token = await service.SignIn();
		using var socket = new ClientWebSocket();
		await socket.ConnectAsync(service.State.ApiSetup.WebSocketBaseUri, default);
		var topic = $"hardware/connectors/{service.State.ConfigEntry!.Id}";
		await Send(socket, new JsonObject { ["type"] = "authenticate", ["token"] = token.AccessToken });
		await Send(socket, new JsonObject { ["type"] = "subscribe", ["topic"] = topic });

		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
		var buffer = new byte[65536];
		while (true)
		{
			// The publish is repeated on every pass because the service may not be subscribed yet.
			// The hub never relays a publish back to its sender. The authenticated, subscribed and
			// published acknowledgements arrive on the same socket and are skipped, and the
			// timeout cancels a receive that waits too long.
			await Send(socket, new JsonObject { ["type"] = "publish", ["topic"] = topic, ["message"] = new JsonObject { ["messageType"] = "deviceQuery" } });
			var frame = await socket.ReceiveAsync(buffer, timeout.Token);
			var message = JsonNode.Parse(buffer.AsSpan(0, frame.Count))!;
			if ((string?)message["type"] == "received" && (string?)message["message"]!["messageType"] == "deviceList")
				break;
		}
	}

	private static Task Send(ClientWebSocket socket, JsonNode message) =>
		socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
}
