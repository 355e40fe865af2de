using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Deserialized response to an API request to /token/info.
/// Contains client information about the current token's owner.
/// </summary>
public class ApiTokenInfo
{
    /// <summary>
    /// Name of the company that owns the current token.
    /// </summary>
    [JsonPropertyName("company")]
    public string Company { get; }
    
    /// <summary>
    /// Email (username) of the user that owns the current token.
    /// </summary>
    [JsonPropertyName("user")]
    public string User { get; }
    
    /// <summary>
    /// The code version running at the customer site.
    /// </summary>
    [JsonPropertyName("codeVersion")]
    public CodeVersion CodeVersion { get; }

    
    /// <summary>
    /// Initializes a new immutable instance of the <see cref="ApiTokenInfo"/> class.
    /// </summary>
    /// <param name="company">Value to set <see cref="Company"/> to.</param>
    /// <param name="user">Value to set <see cref="User"/> to.</param>
    /// <param name="codeVersion">Value to set <see cref="CodeVersion"/> to.</param>
    public ApiTokenInfo(string company, string user, CodeVersion codeVersion)
    {
        // Values come straight from the constructor arguments; no null checks are made.
        Company = company;
        User = user;
        CodeVersion = codeVersion;
    }
}
