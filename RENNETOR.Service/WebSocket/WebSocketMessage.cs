/*
 * Defines the envelope messages sent over the WebSocket connection and the JSON converter that
 * maps them to and from objects tagged by a "type" field. Authenticate carries a token and
 * optional client details, and subscribe names a topic. Publish and received carry a topic with an
 * inner application Message, and the remaining types are bodiless acknowledgements. The converter
 * is attached to the abstract base: reading picks the concrete class from the type tag, and
 * writing puts the tag ahead of the object's own properties.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Service.WebSocket;

[JsonConverter(typeof(WebSocketMessageJsonConverter))]
public abstract class WebSocketMessage
{
}

public class AuthenticateMessage : WebSocketMessage
{
	public AuthenticateMessage(string token, ClientInfo? clientInfo = null)
	{
		Token = token;
		ClientInfo = clientInfo;
	}

	[JsonPropertyName("token")]
	public string Token { get; }

	[JsonPropertyName("clientInfo")]
	public ClientInfo? ClientInfo { get; }
}

public class ClientInfo
{
	public ClientInfo(string machineName, string version)
	{
		MachineName = machineName;
		Version = version;
	}

	[JsonPropertyName("machineName")]
	public string MachineName { get; }

	[JsonPropertyName("version")]
	public string Version { get; }
}

/// <summary>
/// Has no properties, so on the wire it is just the type tag, e.g. {"type":"authenticated"}.
/// </summary>
public class AuthenticatedMessage : WebSocketMessage
{
}

public class PublishMessage : WebSocketMessage
{
	public PublishMessage(string topic, Message message)
	{
		Topic = topic;
		Message = message;
	}

	[JsonPropertyName("topic")]
	public string Topic { get; }

	[JsonPropertyName("message")]
	public Message Message { get; }
}

public class PublishedMessage : WebSocketMessage
{
}

public class SubscribeMessage : WebSocketMessage
{
	public SubscribeMessage(string topic)
	{
		Topic = topic;
	}

	[JsonPropertyName("topic")]
	public string Topic { get; }
}

public class SubscribedMessage : WebSocketMessage
{
}

public class ReceivedMessage : WebSocketMessage
{
	public ReceivedMessage(string topic, Message message)
	{
		Topic = topic;
		Message = message;
	}

	[JsonPropertyName("topic")]
	public string Topic { get; }

	[JsonPropertyName("message")]
	public Message Message { get; }
}

public class WebSocketMessageJsonConverter : JsonConverter<WebSocketMessage>
{
	private const string FIELD_MESSAGE_TYPE               = "type";

	private const string MESSAGE_TYPE_AUTHENTICATE        = "authenticate";
	private const string MESSAGE_TYPE_AUTHENTICATED       = "authenticated";
	private const string MESSAGE_TYPE_PUBLISH             = "publish";
	private const string MESSAGE_TYPE_PUBLISHED           = "published";
	private const string MESSAGE_TYPE_SUBSCRIBE           = "subscribe";
	private const string MESSAGE_TYPE_SUBSCRIBED          = "subscribed";
	private const string MESSAGE_TYPE_RECEIVED            = "received";

	public override bool CanConvert(Type typeToConvert)
	{
		return typeof(WebSocketMessage).IsAssignableFrom(typeToConvert);
	}
	
	public override WebSocketMessage? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// Copying the reader struct lets the whole object be read once into a dictionary to find
		// the tag. The original reader still sits at the object's start for the typed read below.
		var headerReader = reader;
		var headerObject = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(ref headerReader, options)!;
		// A missing "type" field fails the read with JsonException; an unrecognized value fails in
		// the default arm below.
		if (!headerObject.TryGetValue(FIELD_MESSAGE_TYPE, out var messageTypeElement))
			throw new JsonException($"Invalid message: could not find 'type' field in message");

		var messageType = messageTypeElement.GetString()!;
		// The typed deserialization consumes the object from the original reader, leaving it past
		// the object as the converter contract requires.
		return messageType switch
		{
			MESSAGE_TYPE_AUTHENTICATE  => JsonSerializer.Deserialize<AuthenticateMessage>(ref reader, options),
			MESSAGE_TYPE_AUTHENTICATED => JsonSerializer.Deserialize<AuthenticatedMessage>(ref reader, options),
			MESSAGE_TYPE_PUBLISH       => JsonSerializer.Deserialize<PublishMessage>(ref reader, options),
			MESSAGE_TYPE_PUBLISHED     => JsonSerializer.Deserialize<PublishedMessage>(ref reader, options),
			MESSAGE_TYPE_SUBSCRIBE     => JsonSerializer.Deserialize<SubscribeMessage>(ref reader, options),
			MESSAGE_TYPE_SUBSCRIBED    => JsonSerializer.Deserialize<SubscribedMessage>(ref reader, options),
			MESSAGE_TYPE_RECEIVED      => JsonSerializer.Deserialize<ReceivedMessage>(ref reader, options),
			_ => throw new JsonException("Invalid WebSocket message: unknown message type " + messageType)
		};
	}

	public override void Write(Utf8JsonWriter writer, WebSocketMessage message, JsonSerializerOptions options)
	{
		// The tag comes from the runtime type; a subclass not listed here throws
		// ArgumentException.
		string messageType = message switch
		{
			AuthenticateMessage   => MESSAGE_TYPE_AUTHENTICATE,
			AuthenticatedMessage  => MESSAGE_TYPE_AUTHENTICATED,
			PublishMessage        => MESSAGE_TYPE_PUBLISH,
			PublishedMessage      => MESSAGE_TYPE_PUBLISHED,
			SubscribeMessage      => MESSAGE_TYPE_SUBSCRIBE,
			SubscribedMessage     => MESSAGE_TYPE_SUBSCRIBED,
			ReceivedMessage       => MESSAGE_TYPE_RECEIVED,
			_ => throw new ArgumentException($"Unknown message type {message.GetType()}")
		};

		// Serializing as object uses the runtime type, giving a node with the subclass's
		// properties under their JsonPropertyName names.
		var serializedObject = JsonSerializer.SerializeToNode<object>(message, options)!.AsObject();

		// The tag is written first, then each property is copied in order, with a null node
		// written as an explicit null. For example, SubscribeMessage("orders") becomes
		// {"type":"subscribe","topic":"orders"}.
		writer.WriteStartObject();
		writer.WriteString(FIELD_MESSAGE_TYPE, messageType);

		foreach (var (key, node) in serializedObject)
		{
			if (node != null)
			{
				writer.WritePropertyName(key);
				node.WriteTo(writer);
			}
			else
				writer.WriteNull(key);
		}

		writer.WriteEndObject();
	}
}
