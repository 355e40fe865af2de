using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent to a connector or connector plugin to get the list of available devices.
/// </summary>
public class DeviceQueryMessage : Message
{
	/// <summary>
	/// Carries no fields; only its messageType identifies it.
	/// </summary>
	public override string ToString()
	{
		return "Device query message";
	}
}
