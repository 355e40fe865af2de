using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Represents a Retail API access token.
/// </summary>
public class ApiToken
{
    /// <summary>
    /// Type of token. Should always be "Bearer".
    /// </summary>
    [JsonPropertyName("token_type")]
    public required string TokenType { get; init; }
    
    /// <summary>
    /// The access token for use in API requests.
    /// </summary>
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }
    
    /// <summary>
    /// The refresh token to use when requesting a new access token, if the existing one has expired.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
    
    /// <summary>
    /// The number of seconds until the access token expires.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }
    
    /// <summary>
    /// The requested scope. Should always be "*".
    /// </summary>
    [JsonPropertyName("scope")]
    public required string Scope { get; init; }
    
    /// <summary>
    /// The date and time (in UTC) that the access token will expire.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime? ExpiresAt { get; set; }
}
