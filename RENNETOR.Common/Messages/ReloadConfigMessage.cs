using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent to a connector to request it to re-read its local configuration and act upon any changes made.
/// </summary>
public class ReloadConfigMessage : Message
{
	/// <summary>
	/// Carries no fields; only its messageType identifies it.
	/// </summary>
	public ReloadConfigMessage()
	{
	}

	public override string ToString()
	{
		return "Reload config message";
	}
}
