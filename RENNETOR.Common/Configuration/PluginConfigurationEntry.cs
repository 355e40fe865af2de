using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Configuration of a single plugin instance, as returned by the server.
/// </summary>
public class PluginConfigurationEntry
{
    /// <summary>
    /// Type of the plugin.
    /// </summary>
    [JsonPropertyName("type")]
    public string PluginType { get; }

    /// <summary>
    /// Instance name of the plugin.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; }

    /// <summary>
    /// Option values of the plugin, keyed by option name.
    /// </summary>
    [JsonPropertyName("options")]
    public IReadOnlyDictionary<string, JsonElement> OptionValues { get; }

    /// <summary>
    /// Initializes a new immutable instance of the <see cref="PluginConfigurationEntry"/> class.
    /// </summary>
    /// <param name="pluginType">Value to set <see cref="PluginType"/> to.</param>
    /// <param name="name">Value to set <see cref="Name"/> to.</param>
    /// <param name="optionValues">Value to set <see cref="OptionValues"/> to; an empty dictionary when null.</param>
    public PluginConfigurationEntry(string pluginType, string name, IReadOnlyDictionary<string, JsonElement>? optionValues)
    {
        // Any type or name strings are accepted here without validation.
        PluginType = pluginType;
        Name = name;
        // A missing or null "options" field becomes an empty dictionary, so callers can look up
        // options without a null check.
        OptionValues = optionValues ?? new Dictionary<string, JsonElement>();
    }
}
