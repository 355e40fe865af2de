using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent to a connector or connector plugin to get the list of available plugins.
/// </summary>
public class PluginQueryMessage : Message
{
	/// <summary>
	/// Carries no fields; only its messageType identifies it.
	/// </summary>
	public override string ToString()
	{
		return "Plugin query message";
	}
}
