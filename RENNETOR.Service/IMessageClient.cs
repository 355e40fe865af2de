using RENNETOR.Common.Messages;

namespace RENNETOR.Service;

/// <summary>
/// Implementors of this interface can client message consumption protocols like RMQ, WebSocket, etc.
/// </summary>
public interface IMessageClient
{
    /// <summary>
    /// Invoked for every message received from subscriptions.
    /// </summary>
    event EventHandler<Message>? MessageReceived;
    /// <summary>
    /// Human readable description of client state for logging.
    /// </summary>
    string ClientDescription { get; }
    /// <summary>
    /// Publishes a message.
    /// </summary>
    /// <param name="message">The message to be published.</param>
    void SendMessage(Message message);
}
