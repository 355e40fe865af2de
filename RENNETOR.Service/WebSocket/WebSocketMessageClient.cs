/*
 * Links the service to a WebSocket server. RunAsync checks the API token, connects, authenticates,
 * subscribes to a global topic and a per-connector topic, then reads JSON messages until it is
 * cancelled or the server closes. Each received protocol message is raised through
 * MessageReceived. ReadMessageAsync joins frame chunks into one message before deserializing, and
 * SendWebSocketMessage serializes a message and blocks until it is sent. All of these share the
 * one socket, and RunAsync connects it, so SendMessage needs RunAsync to have connected first.
 */
using System.Net.WebSockets;
using System.Text.Json;
using RENNETOR.Common;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Messages;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Service.WebSocket;

/// <summary>
/// Represents the magic of the Service - its interface to the RetailAPI for instant communication.
/// </summary>
public class WebSocketMessageClient : IMessageClient
{
    /// <summary>
    /// Sets the size of each receive chunk, not the largest message. A 10,000-byte message takes
    /// three reads of 4096, 4096 and 1808 bytes, which are then joined.
    /// </summary>
    private const int BUFFER_SIZE = 4096;
    private const string GLOBAL_MESSAGE_TOPIC = "hardware/connectors/all";

    private readonly ClientWebSocket _clientWebSocket;
    private readonly ILogger _logger;
    private readonly ConnectorState _connectorState;

    /// <inheritdoc/>
    public event EventHandler<Message>? MessageReceived;

    /// <summary>
    /// Built again on each access from the config entry id. An id of 7 gives
    /// "hardware/connectors/7".
    /// </summary>
    private string ConnectorMessageTopic => $"hardware/connectors/{_connectorState.ConfigEntry.Id}";

    /// <inheritdoc/>
    public string ClientDescription => $"WebSocket {_clientWebSocket}";

    private Uri TargetUri => _connectorState.ApiSetup.WebSocketBaseUri;

    /// <summary>
    /// Constructs a new instance of <see cref="WebSocketMessageClient"/>.
    /// </summary>
    /// <param name="logger">An instance of <see cref="ILogger"/>.</param>
    /// <param name="connectorState">The current connector state</param>
    public WebSocketMessageClient(ILogger logger, ConnectorState connectorState)
    {
        _connectorState = connectorState;
        // A ClientWebSocket can be connected only once, so each instance supports a single run.
        _clientWebSocket = new ClientWebSocket();
        _logger = logger;
        _logger.LogDebug("Instantiated WebSocket client");
    }

    /// <summary>
    /// Main method for running the WebSocket client.
    /// </summary>
    /// <param name="cancellationToken">Used for cancelling the loop.</param>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing token surfaces as an ApplicationException before any connection is
            // attempted. Exceptions from ConnectAsync or the sends below are outside the loop's
            // try, so they leave RunAsync unhandled.
            await _connectorState.ApiClient.CheckToken();
        }
        catch (NoTokenException e)
        {
            throw new ApplicationException("Cannot start WebSocket client without an API token.", e);
        }
        
        _logger.LogInformation("Connecting to WebSocket at {Uri}...", TargetUri);
        await _clientWebSocket.ConnectAsync(TargetUri, cancellationToken);
        _logger.LogDebug("Connected to WebSocket at {Uri}", TargetUri);
        
        _logger.LogDebug("Authenticating with token");
        // Authentication is sent before both subscriptions. Each send only waits for the bytes to
        // go out, not for the server's reply. Those replies arrive later in the read loop, where
        // they are only logged.
        SendWebSocketMessage(new AuthenticateMessage(
            _connectorState.ApiToken.AccessToken,
            new ClientInfo(Environment.MachineName, BuildInfo.Version)));
        
        _logger.LogDebug("Subscribing to topic {MessageTopic}", GLOBAL_MESSAGE_TOPIC);
        SendWebSocketMessage(new SubscribeMessage(GLOBAL_MESSAGE_TOPIC));
        
        _logger.LogDebug("Subscribing to topic {MessageTopic}", ConnectorMessageTopic);
        SendWebSocketMessage(new SubscribeMessage(ConnectorMessageTopic));
        
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                WebSocketMessage message;
                // A JsonException skips only the current message, and the loop keeps reading.
                try
                {
                    // loop until canceled, waiting on new message; null when the server closes
                    if (await ReadMessageAsync(cancellationToken) is not { } received)
                        break;
                    message = received;
                }
                catch (JsonException e)
                {
                    _logger.LogWarning("Ignoring malformed JSON body in message: {ErrorMessage}", e.Message);
                    continue;
                }

                // Only ReceivedMessage reaches subscribers. Handlers run on this loop, so a slow
                // handler delays the next read. Server acknowledgements are logged at debug level.
                // Client-to-server types arriving from the server draw a warning, and any other
                // type is logged as an error.
                switch (message)
                {
                    case ReceivedMessage receivedMessage:
                    {
                        _logger.LogDebug("Received protocol message from WebSocket server on topic {Topic} and type {SubMessageType}", receivedMessage.Topic, receivedMessage.Message.GetType().Name);
                        MessageReceived?.Invoke(this, receivedMessage.Message);
                        break;
                    }
                    case AuthenticatedMessage or PublishedMessage or SubscribedMessage:
                        _logger.LogDebug("Received WebSocket message of type {MessageType}", message.GetType().Name);
                        break;
                    case AuthenticateMessage or PublishMessage or SubscribeMessage:
                        _logger.LogWarning("Received unexpected WebSocket message of type {MessageType}", message.GetType().Name);
                        break;
                    default:
                        _logger.LogError("Encountered unknown WebSocket message type {MessageType}", message.GetType().FullName);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            // Cancellation thrown by ReceiveAsync ends the loop quietly. Any other exception is
            // logged and swallowed, so RunAsync still closes the socket and returns normally.
            if (e is not OperationCanceledException)
            {
                _logger.LogCritical(e, "An error occurred in the WebSocket client: {Message}", e.Message);
            }
        }

        // CloseAsync runs on a socket that is open or that the server is closing, and answers the
        // server's close. It does not take the run's token, which may already be cancelled.
        if (_clientWebSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            _logger.LogInformation("Disconnecting from WebSocket...");
            await _clientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Terminating connection", CancellationToken.None);
        }

        _logger.LogDebug("Disconnected from WebSocket");
    }

    private async Task<WebSocketMessage?> ReadMessageAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[BUFFER_SIZE];
        
        using var ms = new MemoryStream();
        
        WebSocketReceiveResult? result = null;
        
        // A null result forces the first read. Reading then continues until a chunk is flagged as
        // the end of the message.
        while (result is null || !result.EndOfMessage)
        {
            result = await _clientWebSocket.ReceiveAsync(buffer, cancellationToken);
            // A close frame discards any partly read message.
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            // Only the first Count bytes of the buffer hold data from this read.
            ms.Write(buffer, 0, result.Count);
        }

        ms.Seek(0, SeekOrigin.Begin); // seek to beginning for read
        
        // A body of the JSON literal null also yields null here, which ends the loop as a close
        // does.
        return JsonSerializer.Deserialize<WebSocketMessage>(ms);
    }
    
    /// <inheritdoc/>
    public void SendMessage(Message message)
    {
        // Each message is published twice, first on the global topic and then on this connector's
        // topic. A failure on the first send throws before the second is attempted.
        SendWebSocketMessage(new PublishMessage(GLOBAL_MESSAGE_TOPIC, message));
        SendWebSocketMessage(new PublishMessage(ConnectorMessageTopic, message));
    }

    private void SendWebSocketMessage(WebSocketMessage message)
    {
        byte[] data;
        try
        {
            data = JsonSerializer.SerializeToUtf8Bytes(message);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to serialize message for WebSocket {}", ClientDescription);
            throw;
        }
        
        try
        {
            // Blocks the calling thread until the send finishes. With CancellationToken.None, the
            // send cannot be cancelled.
            _clientWebSocket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to send message to WebSocket {}", ClientDescription);
            throw;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Releases the socket, and with it any connection still open.
        _clientWebSocket.Dispose();
    }
}
