using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent to a Connector to get information about the connector (e.g. version).
/// </summary>
public class ConnectorInfoQueryMessage : Message
{
	/// <summary>
	/// Carries no fields; only its messageType identifies it.
	/// </summary>
	public override string ToString()
	{
		return "Connector info query message";
	}
}
