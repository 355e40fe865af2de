/*
 * Handles one local TCP connection that exchanges JSON messages framed as length-prefixed UTF-8
 * strings. WatchAsync loops reading one string at a time, deserializes it to a Message and raises
 * MessageReceived. The loop stops on cancellation, on a read error, or when the peer closes; the
 * client then closes the socket and raises Closed. SendMessage serializes and writes with the same
 * framing. ConnectedClient pairs a client with the task that watches it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using RENNETOR.Common.Messages;

namespace RENNETOR.Service;

public class LocalMessageClient : IMessageClient {
    private readonly TcpClient _client;
    private readonly ILogger _logger;

    public event EventHandler<Message>? MessageReceived;
    public event EventHandler? Closed;

    public string? ClientDescription => _client.Client.RemoteEndPoint?.ToString();

    public LocalMessageClient(TcpClient client, ILogger logger) {
        _client = client;
        _logger = logger;
        _logger.LogDebug("Instantiated client");
    }

    public async Task WatchAsync(CancellationToken cancellationToken) {
        using var _ = _logger.BeginScope("Local message client {ClientDescription}", ClientDescription);

        // ReadString expects the format that BinaryWriter.Write(string) produces: a 7-bit encoded
        // byte length followed by the UTF-8 bytes. A 5-byte message therefore arrives as one byte
        // holding 5, then the 5 bytes.
        using var reader = new BinaryReader(_client.GetStream(), Encoding.UTF8, false);

        while (!cancellationToken.IsCancellationRequested) {
            try {
                // The blocking ReadString cannot observe the token, so this zero-length read is
                // awaited first to let cancellation end the wait.
                await _client.GetStream().ReadAsync(Array.Empty<byte>(), cancellationToken);
            } catch (IOException e) {
                _logger.LogWarning("Failed to read from stream: {ErrorMessage}", e.Message);
                break;
            } catch (OperationCanceledException) {
                break;
            }

            if (cancellationToken.IsCancellationRequested) {
                break;
            }

            string receivedString;
            try {
                receivedString = reader.ReadString();
            } catch (Exception e) {
                // EndOfStreamException means the peer closed the connection, so it ends the loop
                // without an error log.
                if (e is not EndOfStreamException) {
                    _logger.LogError(e, "Failed to read string from stream");
                }
                break;
            }

            _logger.LogDebug("Received string: {ReceivedString}", receivedString);

            // A message that fails to parse, or a handler that throws, is logged and skipped; the
            // connection stays open for the next message.
            try {
                var message = JsonSerializer.Deserialize<Message>(receivedString);

                MessageReceived?.Invoke(this, message);
            } catch (Exception e) {
                _logger.LogWarning(e, "Failed to parse message");
            }
        }

        Close();
    }

    public void SendMessage(Message message) {
        string messageString;

        // Serialization and write errors are logged and rethrown, so the caller learns that the
        // message was not sent.
        try {
            messageString = JsonSerializer.Serialize(message);
        } catch (Exception e) {
            _logger.LogError(e, "Failed to serialize message to local client {}", ClientDescription);
            throw;
        }

        _logger.LogDebug("Sending string: {}", messageString);

        try {
            // leaveOpen is true so that this writer does not close the network stream the reader
            // also uses.
            new BinaryWriter(_client.GetStream(), Encoding.UTF8, true).Write(messageString);
        } catch (Exception e) {
            _logger.LogError(e, "Failed to send message to local client {}", ClientDescription);
            throw;
        }
    }

    /// <summary>
    /// The socket is closed before Closed fires, so handlers see a client that can no longer send.
    /// </summary>
    private void Close() {
        _logger.LogInformation("Closing client connection from local client {}", ClientDescription);

        _client.Close();

        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() {
        _client.Dispose();
    }
}

/// <summary>
/// Value equality of this record struct compares both the client and its task; the server's
/// List.Remove relies on this.
/// </summary>
internal record struct ConnectedClient(LocalMessageClient MessageClient, Task? ClientTask = null) {
    public void Dispose() {
        ClientTask?.Dispose();
        MessageClient.Dispose();
    }
}
