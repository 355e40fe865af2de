using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Configuration stored on disk in a single file.
/// </summary>
public class StoredConfiguration
{
    /// <summary>
    /// Creates a new instance of the <see cref="StoredConfiguration"/> class.
    /// </summary>
    /// <param name="baseUri">Value to set <see cref="BaseUri"/> to.</param>
    /// <param name="apiToken">Value to set <see cref="ApiToken"/> to.</param>
    /// <param name="configEntry">Value to set <see cref="ConfigEntry"/> to.</param>
    public StoredConfiguration(Uri? baseUri, ApiToken apiToken, ConfigEntry configEntry)
    {
        // A null base URI means no override was set and is left out of the JSON.
        BaseUri = baseUri;
        ApiToken = apiToken;
        ConfigEntry = configEntry;
    }

    /// <summary>
    /// Override of the REST API base URI that is omitted from storage when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Uri? BaseUri { get; }
    
    /// <summary>
    /// ApiToken serializes with its own property names; ExpiresAt is written only when non-null.
    /// </summary>
    public ApiToken ApiToken { get; }
    
    /// <summary>
    /// Only the selected entry is stored; the plugin configuration is fetched again at runtime.
    /// </summary>
    public ConfigEntry ConfigEntry { get; }
}
