/*
 * Accepts TCP connections on a loopback port and broadcasts messages to every connected local
 * client. ListenAsync accepts clients until cancelled. Each client is wrapped, added to the list
 * and watched on its own task, and its incoming messages are forwarded through this server's
 * MessageReceived. The client list is shared by the accept loop, the close handlers, SendMessage
 * and Dispose, so every change to it happens under its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using RENNETOR.Common.Messages;

namespace RENNETOR.Service;

public class LocalMessageServer : IDisposable {
    public const int LOCAL_PORT = 6789;

    private readonly ILogger _logger;
    private readonly TcpListener _tcpListener;

    private readonly List<ConnectedClient> _clients;

    public event EventHandler<Message>? MessageReceived;

    public LocalMessageServer(ILogger logger) {
        _logger = logger;

        _clients = [];
        // Binding to IPAddress.Loopback accepts connections only from the same machine.
        _tcpListener = new TcpListener(IPAddress.Loopback, LOCAL_PORT);
    }

    public async Task ListenAsync(CancellationToken cancellationToken) {
        _logger.LogDebug("Starting local message server");

        _tcpListener.Start();

        _logger.LogInformation("Listening for connections on {}...", _tcpListener.LocalEndpoint.ToString());

        while (!cancellationToken.IsCancellationRequested) {
            TcpClient tcpClient = await _tcpListener.AcceptTcpClientAsync(cancellationToken);

            AcceptClient(tcpClient, cancellationToken);
        }

        _logger.LogDebug("Waiting for clients to disconnect");

        // Blocks until each listed client's watch task, including its dispose continuation, has
        // finished.
        Task.WaitAll(_clients.Select(c => c.ClientTask).OfType<Task>().ToArray());

        _logger.LogDebug("Local message server has stopped");
    }

    private void AcceptClient(TcpClient tcpClient, CancellationToken cancellationToken) {
        _logger.LogInformation("Accepting new client: {}", tcpClient.Client.RemoteEndPoint?.ToString());

        var client = new ConnectedClient(new LocalMessageClient(tcpClient, _logger));
        // This copies the handlers subscribed to the server at this moment. Handlers added to the
        // server later do not receive this client's messages.
        client.MessageClient.MessageReceived += MessageReceived;
        // The lambda captures the variable client, so it sees the ClientTask assigned below, and
        // the value passed to Remove equals the copy in the list.
        client.MessageClient.Closed += (_, _) => HandleClientClose(client);
        // The client is disposed whenever WatchAsync ends. Passing CancellationToken.None lets the
        // continuation still run after cancellation. Watching starts only once the client is listed,
        // so that the answer to a message already waiting reaches it.
        var watchTask = new Task<Task>(() => client.MessageClient.WatchAsync(cancellationToken));
        // Unwrap yields the task of the WatchAsync run itself, not of starting it, so the dispose
        // continuation waits until watching has ended.
        client.ClientTask = watchTask.Unwrap()
            .ContinueWith(_ => client.Dispose(), CancellationToken.None);

        lock (_clients) _clients.Add(client);
        watchTask.Start();
    }

    private void HandleClientClose(ConnectedClient client) {
        lock (_clients) _clients.Remove(client);
    }

    public void SendMessage(Message message) {
        // broadcast to all clients; the lock keeps clients that connect or disconnect meanwhile
        // from changing the list during the loop
        lock (_clients) {
            foreach (var client in _clients) {
                // A client that fails to send rethrows, which ends the loop before the remaining
                // clients are reached.
                client.MessageClient.SendMessage(message);
            }
        }
    }

    public void Dispose() {
        lock (_clients) {
            // ToList copies the list so that entries can be removed while looping.
            foreach (var client in _clients.ToList()) {
                client.Dispose();
                _clients.Remove(client);
            }
        }

        _tcpListener.Stop();
    }
}
