/*
 * Describes one plugin type in a plugin list: its type name, an optional description, and the
 * options a GUI should show to configure it. PluginManager.GetAvailablePlugins builds these from
 * the plugins it has discovered.
 */
using System.Text.Json.Serialization;
using RENNETOR.Common.Options;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Describes a plugin available within a connector.
/// </summary>
public class PluginInfo
{
	[JsonPropertyName("type")]
	public string Type { get; }

	[JsonPropertyName("description")]
	public string? Description { get; }

	[JsonPropertyName("availableOptions")]
	public IReadOnlyList<Option> AvailableOptions { get; }

	public PluginInfo(string type, string? description, IReadOnlyList<Option> availableOptions)
	{
		Type = type;
		Description = description;
		AvailableOptions = availableOptions;
	}
}
