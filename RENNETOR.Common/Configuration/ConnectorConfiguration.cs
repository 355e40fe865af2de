using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Configuration of the connect client plugins, as returned by the server.
/// </summary>
public class ConnectorConfiguration
{
    /// <summary>
    /// List of plugins
    /// </summary>
    [JsonPropertyName("plugins")]
    public IReadOnlyList<PluginConfigurationEntry> PluginEntries { get; }
    
    /// <summary>
    /// Deserialization binds "plugins" to this parameter by name; the list is stored as given.
    /// </summary>
    public ConnectorConfiguration(IReadOnlyList<PluginConfigurationEntry> pluginEntries)
    {
        PluginEntries = pluginEntries;
    }
}
