// Stand-in for the Elreza Retail API, which cannot be had here: the OAuth2 sign-in and token calls, the
// token info and connector calls, and the WebSocket message hub, for exactly what RENNETOR calls. Its
// starting data is data.json beside it; what is created at run time stays in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

// Sign-in codes are stored with their redirect URI and removed when they are exchanged, and
// refresh tokens are removed when used, so each can be used only once. Access tokens are accepted
// until their stored expiry. The HTTP endpoints answer 401 without a valid Bearer token. Each
// connector fetch writes a "GET of connector" log line. The WebSocket endpoint closes a connection
// whose first message is not a valid authenticate; after that it relays published messages to
// every other socket subscribed to the topic.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
var clientId = (string)data["clientId"]!;
var clientSecret = (string)data["clientSecret"]!;
var tokenLifetime = (int)data["tokenLifetime"]!;
var connectors = data["connectors"]!.AsArray();
var codes = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var accessTokens = new ConcurrentDictionary<string, DateTime>();
var sockets = new ConcurrentDictionary<Hub, bool>();

IResult OAuthError(string error, string description) =>
	Results.BadRequest(new JsonObject { ["error"] = error, ["error_description"] = description });

IResult IssueToken()
{
	var accessToken = Guid.NewGuid().ToString("N");
	var refreshToken = Guid.NewGuid().ToString("N");
	accessTokens[accessToken] = DateTime.UtcNow.AddSeconds(tokenLifetime);
	refreshTokens[refreshToken] = true;
	return Results.Ok(new JsonObject
	{
		["token_type"] = "Bearer", ["access_token"] = accessToken, ["refresh_token"] = refreshToken,
		["expires_in"] = tokenLifetime, ["scope"] = "*",
	});
}

bool ValidToken(string? token) => token != null && accessTokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;

string? UserOf(HttpContext context)
{
	var header = context.Request.Headers.Authorization.ToString();
	return header.StartsWith("Bearer ") && ValidToken(header["Bearer ".Length..]) ? (string)data["user"]! : null;
}

JsonNode? FindConnector(int id) => connectors.FirstOrDefault(c => (int)c!["id"]! == id);

JsonObject WithoutConfiguration(JsonNode connector)
{
	var entry = connector.DeepClone().AsObject();
	entry.Remove("configuration");
	return entry;
}

app.MapGet("/v3/oauth2/auth", (string response_type, string client_id, string redirect_uri) =>
{
	if (response_type != "code" || client_id != clientId)
		return OAuthError("unauthorized_client", "Unknown client or response type");
	var code = Guid.NewGuid().ToString("N");
	codes[code] = redirect_uri;
	return Results.Redirect($"{redirect_uri}?code={code}");
});

app.MapPost("/v3/oauth2/token", async (HttpRequest request) =>
{
	var form = await request.ReadFormAsync();
	if (form["client_id"] != clientId)
		return OAuthError("invalid_client", "Unknown client");
	if (form["client_secret"] != clientSecret)
		return OAuthError("invalid_client", "Wrong client secret");
	switch ((string?)form["grant_type"])
	{
		case "authorization_code":
			if (!codes.TryRemove((string?)form["code"] ?? "", out var redirectUri) || redirectUri != form["redirect_uri"])
				return OAuthError("invalid_grant", "Unknown or used authorization code");
			return IssueToken();
		case "refresh_token":
			if (!refreshTokens.TryRemove((string?)form["refresh_token"] ?? "", out _))
				return OAuthError("invalid_grant", "Unknown or used refresh token");
			return IssueToken();
		default:
			return OAuthError("unsupported_grant_type", "Unsupported grant type");
	}
});

app.MapGet("/v3/api/auth/info", (HttpContext context) => UserOf(context) is not { } user ? Results.Unauthorized() :
	Results.Ok(new JsonObject { ["company"] = data["company"]!.DeepClone(), ["user"] = user, ["codeVersion"] = data["codeVersion"]!.DeepClone() }));

app.MapGet("/v3/api/hardware/connectors", (HttpContext context) => UserOf(context) == null ? Results.Unauthorized() :
	Results.Ok(new JsonObject { ["data"] = new JsonArray(connectors.Select(c => (JsonNode)WithoutConfiguration(c!)).ToArray()) }));

app.MapGet("/v3/api/hardware/connectors/{id:int}", (HttpContext context, int id) =>
{
	if (UserOf(context) == null)
		return Results.Unauthorized();
	app.Logger.LogInformation("GET of connector {Id}", id);
	var connector = FindConnector(id);
	return connector == null ? Results.NotFound() : Results.Ok(new JsonObject { ["data"] = connector.DeepClone() });
});

app.MapPost("/v3/api/hardware/connectors", (HttpContext context, JsonObject body) =>
{
	var user = UserOf(context);
	if (user == null)
		return Results.Unauthorized();
	var now = DateTime.UtcNow;
	var connector = new JsonObject
	{
		["id"] = connectors.Select(c => (int)c!["id"]!).DefaultIfEmpty(0).Max() + 1,
		["name"] = body["name"]?.DeepClone(), ["createdAt"] = now, ["createdBy"] = user, ["updatedAt"] = now, ["updatedBy"] = user,
		["configuration"] = body["configuration"]?.DeepClone() ?? new JsonObject { ["plugins"] = new JsonArray() },
	};
	connectors.Add(connector);
	return Results.Ok(new JsonObject { ["data"] = connector.DeepClone() });
});

// WebSocket hub: authenticate first, then subscribe to topics and publish to the other subscribers.
app.Map("/ws", async (HttpContext context) =>
{
	if (!context.WebSockets.IsWebSocketRequest)
		return Results.BadRequest();
	var hub = new Hub(await context.WebSockets.AcceptWebSocketAsync());
	try
	{
		while (await hub.Receive() is JsonObject message)
		{
			var type = (string?)message["type"];
			if (!hub.Authenticated && (type != "authenticate" || !ValidToken((string?)message["token"])))
				break;
			switch (type)
			{
				case "authenticate":
					hub.Authenticated = true;
					sockets[hub] = true;
					await hub.Send(new JsonObject { ["type"] = "authenticated" });
					break;
				case "subscribe":
					hub.Topics[(string)message["topic"]!] = true;
					await hub.Send(new JsonObject { ["type"] = "subscribed" });
					break;
				case "publish":
					var topic = (string)message["topic"]!;
					await hub.Send(new JsonObject { ["type"] = "published" });
					foreach (var other in sockets.Keys.Where(s => s != hub && s.Topics.ContainsKey(topic)))
						await other.Send(new JsonObject { ["type"] = "received", ["topic"] = topic, ["message"] = message["message"]?.DeepClone() });
					break;
			}
		}
		if (hub.Socket.State == WebSocketState.Open)
			await hub.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Not authenticated", default);
	}
	catch (Exception ex) when (ex is WebSocketException or System.Text.Json.JsonException)
	{
	}
	finally
	{
		sockets.TryRemove(hub, out _);
	}
	return Results.Empty;
});

app.Run();

/// <summary>
/// One WebSocket connection of the hub, with its subscriptions; sends are one at a time.
/// </summary>
internal class Hub(WebSocket socket)
{
	private readonly SemaphoreSlim _sendLock = new(1);
	public WebSocket Socket => socket;
	public bool Authenticated { get; set; }
	public ConcurrentDictionary<string, bool> Topics { get; } = new();

	public async Task<JsonNode?> Receive()
	{
		var buffer = new byte[4096];
		using var message = new MemoryStream();
		WebSocketReceiveResult result;
		do
		{
			result = await socket.ReceiveAsync(buffer, default);
			if (result.MessageType == WebSocketMessageType.Close)
				return null;
			message.Write(buffer, 0, result.Count);
		} while (!result.EndOfMessage);
		return JsonNode.Parse(message.ToArray());
	}

	public async Task Send(JsonNode message)
	{
		await _sendLock.WaitAsync();
		try
		{
			await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
		}
		finally
		{
			_sendLock.Release();
		}
	}
}
