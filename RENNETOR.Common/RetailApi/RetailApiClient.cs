/*
 * An HttpClient for a retail API that handles OAuth2 authorization-code login, token refresh and
 * connector configuration calls. BuildAuthUrl and GetTokenFromAuthCode start a session, but the
 * caller must assign the returned token to ApiToken, because only RefreshToken stores a token and
 * raises TokenRefreshed. Every authenticated call goes through MakeRequestAsync, which first runs
 * CheckToken, then resolves relative paths against ApiBaseUri and adds the bearer header. Token
 * endpoint failures become OAuth2Exception, while other non-success responses throw from
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Web;
using RENNETOR.Common.Configuration;

namespace RENNETOR.Common.RetailApi
{
    public class RetailApiClient : HttpClient
    {
        /// <summary>
        /// A refresh starts this many seconds before the recorded expiry; see CheckToken.
        /// </summary>
        private const double TOKEN_EXPIRY_REFRESH_MARGIN = 10; // seconds

        private readonly ApiSetup _setup;

        public event EventHandler<ApiToken>? TokenRefreshed;

        public ApiToken? ApiToken { get; set; }
        public Uri ApiBaseUri { get; set; }

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Cookie handling is turned off in the handler, and Timeout limits each request to 15
        /// seconds.
        /// </summary>
        public RetailApiClient(ApiSetup setup) : base(new HttpClientHandler { UseCookies = false })
        {
            _setup = setup;
            ApiToken = null;
            ApiBaseUri = setup.ApiBaseUri;
            Timeout = RequestTimeout;
        }

        /// <summary>
        /// Every path passed here starts with '/', so Uri resolution drops any path on ApiBaseUri:
        /// a base path such as /app/ is replaced, which leaves /v3/oauth2/token.
        /// </summary>
        private Uri ResolveUri(string relativePath) => new Uri(ApiBaseUri, relativePath);

        /// <summary>
        /// The path is set outright, so any base path is dropped; each value is URL-encoded with
        /// HttpUtility.UrlEncode, and keys are written as they are.
        /// </summary>
        public Uri BuildAuthUrl() =>
            new UriBuilder(ApiBaseUri)
            {
                Path = "/v3/oauth2/auth",
                Query = string.Join("&", new Dictionary<string, string>
                {
                    ["response_type"] = "code",
                    ["scope"] = "all",
                    ["client_id"] = _setup.ClientId,
                    ["redirect_uri"] = $"{ApiSetup.RedirectUri}"
                }.Select(pair => $"{pair.Key}={HttpUtility.UrlEncode(pair.Value)}"))
            }.Uri;

        public async Task<ApiToken> GetTokenFromAuthCode(string authorizationCode, CancellationToken cancellationToken)
        {
            var form = new Dictionary<string, string?>
            {
                ["client_id"] = _setup.ClientId,
                ["redirect_uri"] = $"{ApiSetup.RedirectUri}",
                ["grant_type"] = "authorization_code",
                ["code"] = authorizationCode
            };

            if (_setup.ClientSecret != null)
            {
                form.Add("client_secret", _setup.ClientSecret);
            }

            var response = await PostAsync(ResolveUri("/v3/oauth2/token"), new FormUrlEncodedContent(form), cancellationToken);
            await CheckOAuth2Response(response);

            var apiToken = await response.Content.ReadFromJsonAsync<ApiToken>(cancellationToken: cancellationToken);
            // Expiry is the local time when the token arrives plus expires_in; with expires_in
            // 3600 received at 10:00:00, the token expires at 11:00:00.
            apiToken.ExpiresAt = DateTime.Now.AddSeconds(apiToken.ExpiresIn);

            return apiToken;
        }

        public async Task<ApiToken> RefreshToken()
        {
            if (ApiToken == null)
            {
                throw new NoTokenException();
            }

            var form = new Dictionary<string, string?>
            {
                ["client_id"] = _setup.ClientId,
                ["redirect_uri"] = $"{ApiSetup.RedirectUri}",
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = ApiToken.RefreshToken
            };

            // As with the authorization code, the secret is sent only when configured.
            if (_setup.ClientSecret != null)
            {
                form.Add("client_secret", _setup.ClientSecret);
            }

            // No cancellation token reaches this request, so only the client Timeout bounds it.
            var response = await PostAsync(ResolveUri("/v3/oauth2/token"), new FormUrlEncodedContent(form));
            await CheckOAuth2Response(response);

            var apiToken = await response.Content.ReadFromJsonAsync<ApiToken>();
            apiToken.ExpiresAt = DateTime.Now.AddSeconds(apiToken.ExpiresIn);

            // The new token replaces the old one before subscribers are notified, so a handler
            // that reads ApiToken already sees the new value.
            ApiToken = apiToken;
            TokenRefreshed?.Invoke(this, apiToken);

            return apiToken;
        }

        private async Task CheckOAuth2Response(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The body is read as an OAuth2 error payload. The filter lets the OAuth2Exception
            // thrown inside pass through, while a failure to parse is swallowed and falls through
            // to an exception without a payload.
            try
            {
                var error = await response.Content.ReadFromJsonAsync<OAuth2ErrorResponse>();
                throw new OAuth2Exception(response.StatusCode, response.ReasonPhrase, error);
            }
            catch (Exception ex) when (ex is not OAuth2Exception) { }

            throw new OAuth2Exception(response.StatusCode, response.ReasonPhrase);
        }

        public async Task<ApiTokenInfo> GetTokenInfo(CancellationToken cancellationToken)
        {
            return await MakeJsonRequestAsync<ApiTokenInfo>(
                new HttpRequestMessage(HttpMethod.Get, $"/v3/api/auth/info?include=codeVersion"), cancellationToken);
        }

        public async Task<TResponse?> MakeJsonRequestAsync<TResponse>(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await MakeRequestAsync(request, cancellationToken);
            return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken: cancellationToken);
        }

        public async Task<HttpResponseMessage> MakeRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is checked before the header is built, so a token that was just refreshed
            // is the one sent.
            await CheckToken();

            // Relative URIs, like those the methods below pass, are resolved against ApiBaseUri;
            // absolute URIs are sent as given.
            if (request.RequestUri is { IsAbsoluteUri: false })
            {
                request.RequestUri = new Uri(ApiBaseUri, request.RequestUri);
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken.AccessToken);

            var response = await base.SendAsync(request, cancellationToken);
            // Any non-success status throws HttpRequestException here, so callers receive only
            // successful responses.
            response.EnsureSuccessStatusCode();

            return response;
        }

        public async Task CheckToken()
        {
            if (ApiToken == null)
            {
                throw new NoTokenException();
            }

            // The token is reused while now is before expiry minus 10 seconds: with ExpiresAt
            // 12:00:00 it is reused until 11:59:49 and refreshed from 11:59:50 on. A null
            // ExpiresAt boxes to null, which every DateTime compares greater than, so that case
            // always refreshes.
            if (DateTime.Now.CompareTo(ApiToken.ExpiresAt?.AddSeconds(-TOKEN_EXPIRY_REFRESH_MARGIN)) < 0)
            {
                return;
            }

            try
            {
                await RefreshToken();
            }
            catch (Exception ex)
            {
                // Every refresh failure, OAuth2Exception included, reaches callers as an
                // ApiException that holds the original as its inner exception.
                throw new ApiException("Failed to refresh token: " + ex.Message, ex);
            }
        }

        public async Task<ConfigEntryList> GetConfigEntryList(CancellationToken cancellationToken)
        {
            return await MakeJsonRequestAsync<ConfigEntryList>(
                new HttpRequestMessage(HttpMethod.Get, $"/v3/api/hardware/connectors"),
                cancellationToken);
        }

        public async Task<ConnectorConfiguration> GetConfiguration(ConfigEntry configEntry, CancellationToken cancellationToken)
        {
            var response = await MakeJsonRequestAsync<ConnectorConfigurationResponse>(
                new HttpRequestMessage(HttpMethod.Get, $"/v3/api/hardware/connectors/{configEntry.Id}?include=configuration"),
                cancellationToken);

            // The response wraps the entry under "data", and only its configuration is returned.
            return response.ConfigEntry.Configuration;
        }

        public async Task<ConfigEntry> AddConfiguration(string name, CancellationToken cancellationToken)
        {
            // Posts the name with an empty configuration (see AddConnectorRequest) and returns the
            // created entry taken from the "data" wrapper.
            var request = new HttpRequestMessage(HttpMethod.Post, $"/v3/api/hardware/connectors?include=configuration")
            {
                Content = JsonContent.Create(new AddConnectorRequest(name))
            };

            var response = await MakeJsonRequestAsync<ConnectorConfigurationResponse>(request, cancellationToken);
            return response.ConfigEntry;
        }
    }

    /// <summary>
    /// Response envelope whose JSON "data" member holds a full entry; System.Text.Json binds the
    /// constructor parameter to the property by matching their names without regard to case.
    /// </summary>
    internal class ConnectorConfigurationResponse
    {
        public ConnectorConfigurationResponse(FullConfigEntry configEntry)
        {
            ConfigEntry = configEntry;
        }

        [JsonPropertyName("data")]
        public FullConfigEntry ConfigEntry { get; }
    }

    /// <summary>
    /// A connector entry extended with its configuration, read from the "configuration" member.
    /// </summary>
    internal class FullConfigEntry : ConfigEntry
    {
        public FullConfigEntry(int id, string name, DateTime createdAt, string createdBy, DateTime updatedAt, string updatedBy, ConnectorConfiguration configuration) : base(id, name, createdAt, createdBy, updatedAt, updatedBy)
        {
            Configuration = configuration;
        }

        [JsonPropertyName("configuration")]
        public ConnectorConfiguration Configuration { get; }
    }

    internal class AddConnectorRequest
    {
        public AddConnectorRequest(string name)
        {
            Name = name;
        }

        [JsonPropertyName("name")]
        public string Name { get; }
        /// <summary>
        /// A new value is built on every read, so the request always sends a configuration made
        /// from no plugin entries.
        /// </summary>
        [JsonPropertyName("configuration")]
        public ConnectorConfiguration Configuration => new ConnectorConfiguration(Array.Empty<PluginConfigurationEntry>());
    }

    /// <summary>
    /// Error body of a failed OAuth2 call, read from the standard error and error_description
    /// fields.
    /// </summary>
    public class OAuth2ErrorResponse
    {
        public OAuth2ErrorResponse(string errorCode, string errorDescription)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        [JsonPropertyName("error")]
        public string ErrorCode { get; }
        [JsonPropertyName("error_description")]
        public string ErrorDescription { get; }
    }
}
