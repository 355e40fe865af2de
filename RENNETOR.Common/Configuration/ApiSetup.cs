using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Static configuration for communication with the Elreza Hospitality Cloud API, configured at compile time.
/// </summary>
public class ApiSetup
{
    /// <summary>
    /// Base URI for making API requests.
    /// </summary>
    public Uri ApiBaseUri { get; set; }
    
    /// <summary>
    /// Base URI for WebSocket communication.
    /// </summary>
    public Uri WebSocketBaseUri { get; }

    /// <summary>
    /// OAuth client ID.
    /// </summary>
    public string ClientId { get; }
    
    /// <summary>
    /// OAuth client secret.
    /// </summary>
    public string ClientSecret { get; }
    
    /// <summary>
    /// Pattern for API base URIs.
    /// Used to validate the API base URI typed in by the user, while still offering flexibility in the exact URI on
    /// the representational server.
    /// Note: this is not a regex! This is a simple string where legal values for the customerCode placeholder are
    /// checked by placing a regex around them. Therefore, the string must contain the text "{customerCode}" somewhere,
    /// which can be surrounded by other static strings.
    /// </summary>
    public string? ApiBaseUriTemplate { get; }

    /// <summary>
    /// Returns the OAuth redirect URI to use for the authentication flow.
    /// </summary>
    public static Uri RedirectUri => new Uri("nl.elreza://localhost/auth_complete");

    /// <summary>
    /// Initializes <see cref="ApiSetup"/> with the specified values.
    /// </summary>
    /// <param name="apiBaseUri">Value to set <see cref="ApiBaseUri"/> to.</param>
    /// <param name="webSocketBaseUri">Value to set <see cref="WebSocketBaseUri"/> to.</param>
    /// <param name="clientId">Value to set <see cref="ClientId"/> to.</param>
    /// <param name="clientSecret">Value to set <see cref="ClientSecret"/> to.</param>
    /// <param name="apiBaseUriTemplate">Value to set <see cref="ApiBaseUriTemplate"/> to.</param> 
    public ApiSetup(Uri apiBaseUri, Uri webSocketBaseUri, string clientId, string clientSecret, string? apiBaseUriTemplate = null)
    {
        // ApiBaseUri stays settable while the other values are fixed after construction.
        ApiBaseUri = apiBaseUri;
        WebSocketBaseUri = webSocketBaseUri;
        ClientId = clientId;
        ClientSecret = clientSecret;
        // When null, there is no template to check a typed base URI against.
        ApiBaseUriTemplate = apiBaseUriTemplate;
    }
}
