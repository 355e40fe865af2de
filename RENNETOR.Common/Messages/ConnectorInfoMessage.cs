/*
 * Replies with the connector's version and commit hash. The parameterless constructor fills both
 * from BuildInfo when the message is sent. The JSON constructor restores received values. ToString
 * leaves out the commit hash.
 */
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by a Connector in response to a <see cref="ConnectorInfoQueryMessage"/>.
/// </summary>
public class ConnectorInfoMessage : Message
{
	[JsonPropertyName("version")]
	public string Version { get; }

	[JsonPropertyName("commitHash")]
	public string CommitHash { get; }

	public ConnectorInfoMessage()
		: this(BuildInfo.Version, BuildInfo.CommitHash)
	{
	}

	[JsonConstructor]
	public ConnectorInfoMessage(string version, string commitHash)
	{
		Version = version;
		CommitHash = commitHash;
	}

	public override string ToString()
	{
		return $"Connector info message (version: {Version})";
	}
}
