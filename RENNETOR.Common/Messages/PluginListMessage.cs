using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by a connector in response to a <see cref="PluginQueryMessage"/>.
/// Includes the information about plugins that are available to the connector.
/// </summary>
public class PluginListMessage : Message
{
	/// <summary>
	/// Copied to an array so a lazy source is enumerated once.
	/// </summary>
	private readonly PluginInfo[] _plugins;

	public PluginListMessage(IEnumerable<PluginInfo> plugins)
	{
		_plugins = plugins.ToArray();
	}

	[JsonPropertyName("plugins")]
	public IEnumerable<PluginInfo> Plugins => _plugins;

	public override string ToString()
	{
		return "Plugin list message";
	}
}
