using System.Text.Json;
using Microsoft.Extensions.Logging;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Represents the overall connector state.
/// Most notably, keeps track of the current connector configuration, such as authentication tokens and selected
/// connector configuration.
/// Also provides easy handling of disk-backed stored configuration.
/// </summary>
public class ConnectorState
{
    private Uri? _baseUriOverride;
    private ApiToken? _apiToken;
    private RetailApiClient? _apiClient;

    /// <summary>
    /// Static configuration for communication with the Elreza Hospitality Cloud API.
    /// </summary>
    public ApiSetup ApiSetup
    {
        get;
        set;
    }

    /// <summary>
    /// Base URI for making API requests. When empty, uses <see cref="ApiSetup.ApiBaseUri"/>.
    /// </summary>
    public Uri BaseUri
    {
        // An override of null falls back to the setup URI, so clearing the override restores the
        // default.
        get => _baseUriOverride ?? ApiSetup.ApiBaseUri;
        set
        {
            // This compares references, so an equal Uri held in a different instance still runs
            // the update path.
            if (_baseUriOverride == value)
                return;
            
            // Update API client, if available
            if (_apiClient != null)
                _apiClient.ApiBaseUri = value;
            
            // The client is updated before the field is stored; a client created later picks the
            // value up from BaseUri.
            _baseUriOverride = value;
        }
    }

    /// <summary>
    /// True if an override has been set for <see cref="BaseUri"/> using <see cref="HasBaseUriOverride"/> when starting
    /// the application, which could not be stored in a setup file.
    /// </summary>
    public bool HasBaseUriOverride => _baseUriOverride != null;

    /// <summary>
    /// Authentication token to use when making API requests. When empty, requests will fail.
    /// </summary>
    public ApiToken? ApiToken
    {
        get => _apiToken;
        set
        {
            // A token object that is already current is ignored, which also stops a repeated
            // refresh event from causing extra work.
            if (_apiToken == value)
                return;
            
            // Update API client, if available
            if (_apiClient != null)
                _apiClient.ApiToken = value;
            
            // Setting a token does not fetch token info; FetchTokenInfo must be called separately.
            _apiToken = value;
        }
    }

    /// <summary>
    /// Information about the <see cref="ApiToken"/>.
    /// Keeps track of which company, user and code version owns each token.
    /// Will be automatically fetched when an API token is set (for example, having been fetched from disk).
    /// </summary>
    public ApiTokenInfo? ApiTokenInfo { get; set; }

    /// <summary>
    /// Configuration entry to retrieve central configuration repository entries from.
    /// </summary>
    public ConfigEntry? ConfigEntry { get; set; }

    /// <summary>
    /// The configuration value of a connector, fetched from the selected <see cref="ConfigEntry"/>.
    /// </summary>
    public ConnectorConfiguration? ConnectorConfiguration { get; set; }
    
    /// <summary>
    /// Singleton <see cref="RetailApiClient"/> instance, automatically created if one does not exist yet and kept
    /// synchronized with the current state of the <see cref="ConnectorState"/> class.
    /// </summary>
    public RetailApiClient ApiClient
    {
        // The client is created lazily on first access, so the getter never returns null.
        get => _apiClient ??= CreateApiClient();
    }

    private RetailApiClient CreateApiClient()
    {
        // The client starts from the current base URI and token; setter changes afterwards reach
        // it through the BaseUri and ApiToken setters.
        var client = new RetailApiClient(ApiSetup)
        {
            ApiBaseUri = BaseUri,
            ApiToken = ApiToken,
        };

        // A refreshed token is written back through the property, keeping state and client in
        // step. It is not saved to disk here.
        client.TokenRefreshed += (_, newToken) =>
        {
            // Update token
            ApiToken = newToken;
            
            // Logging reads Logger when the event fires, which is always after the constructor has
            // set it.
            Logger.LogInformation("The Retail API token has been refreshed. New expiry: {NewExpiry}",
                newToken.ExpiresAt);
        };

        return client;
    }

    /// <summary>
    /// Logger that can be used to log events.
    /// Should be the default logger instance, as defined in Program.cs.
    /// </summary>
    public ILogger Logger { get; }

    /// <summary>
    /// Path to the setup file.
    /// </summary>
    private static string SetupFilePath => Path.Combine(AppContext.BaseDirectory, "setup.json");

    /// <summary>
    /// Directory containing configuration written back from the Share UI.
    /// </summary>
    public static string ConfigFileDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENNETOR");
    
    /// <summary>
    /// Path to the configuration file.
    /// </summary>
    private static string ConfigFilePath => Path.Combine(ConfigFileDirectory, "config.json");

    /// <summary>
    /// The token, config entry and base URI override start out null until loaded or set.
    /// </summary>
    public ConnectorState(ApiSetup apiSetup, ILogger logger)
    {
        ApiSetup = apiSetup;
        Logger = logger;
    }

    /// <summary>
    /// Loads a connector state model instance from data written to local disk files.
    /// </summary>
    /// <param name="logger">Logger to pass to the new <see cref="ConnectorState"/> object instance.</param>
    public static ConnectorState LoadFromDisk(ILogger logger)
    {
        // The setup file is mandatory; its failure propagates as SetupFileLoadException and no
        // state is returned.
        logger.LogDebug("Loading connector state from disk...");
        
        // Load initial setup
        var state = new ConnectorState(LoadSetupFile(logger), logger);
        
        // Load stored configuration, if available
        var storedConfig = LoadStoredConfiguration(logger);
        // A missing config file yields a state with no token and no config entry.
        if (storedConfig == null)
            // No stored configuration found
            return state;
        
        // Load values from storedConfig into current connector state
        var storedBaseUri = storedConfig.BaseUri;
        // A stored null URI leaves the setup default in place.
        if (storedBaseUri != null)
            state.BaseUri = storedBaseUri;

        state.ApiToken = storedConfig.ApiToken;
        state.ConfigEntry = storedConfig.ConfigEntry;
        
        logger.LogInformation("Loaded stored configuration from disk. Token expires at: {TokenExpiryAt}", state.ApiToken?.ExpiresAt);

        return state;
    }

    /// <summary>
    /// The setup file sits next to the executable, and any failure, including malformed JSON, is
    /// wrapped as SetupFileLoadException.
    /// </summary>
    private static ApiSetup LoadSetupFile(ILogger logger)
    {
        try
        {
            var setupFilePath = SetupFilePath;
            logger.LogInformation("Opening setup file {SetupFilePath}", setupFilePath);
            
            using var fs = File.Open(setupFilePath, FileMode.Open, FileAccess.Read);
            // A file containing just the JSON literal null produces null here despite the "!"
            // operator.
            var apiSetup = JsonSerializer.Deserialize<ApiSetup>(fs)!;
            
            logger.LogInformation("Setup file read successfully");
            return apiSetup;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not open setup file: {Message}", ex.Message);
            throw new SetupFileLoadException($"Could not open setup file: {ex.Message}", ex);
        }
    }

    /// <returns>Stored Share UI configuration, or null if it does not exist on disk.</returns>
    private static StoredConfiguration? LoadStoredConfiguration(ILogger logger)
    {
        try
        {
            logger.LogInformation("Opening stored configuration file {ConfigFilePath}", ConfigFilePath);
            
            using var fs = File.Open(ConfigFilePath, FileMode.Open, FileAccess.Read);
            var storedConfig = JsonSerializer.Deserialize<StoredConfiguration>(fs)!;
            
            logger.LogInformation("Stored configuration file read successfully");
            return storedConfig;
        }
        catch (Exception ex)
        {
            // Only IOException, which includes a missing file or directory, counts as "no
            // configuration". Bad JSON or access denial throws ConfigFileLoadException.
            if (ex is IOException)
            {
                // No configuration available, ignore this error
                logger.LogWarning("Could not open stored configuration: {Message}", ex.Message);
                // Returning null here makes LoadFromDisk continue with defaults.
                return null;
            }
            
            logger.LogError(ex, "Could not open stored configuration: {Message}", ex.Message);
            throw new ConfigFileLoadException($"Could not open stored configuration: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Stored the current token and configuration entry to local disk,
    /// or deletes stored configuration if no token is present.
    /// </summary>
    public void SaveStoredConfiguration()
    {
        var configFilePath = ConfigFilePath;

        // Both a token and a config entry are needed to save; if either is missing, any existing
        // file is deleted.
        if (ApiToken != null && ConfigEntry != null)
        {
            // Configuration is ready, store configuration
            var storedConfig = new StoredConfiguration(_baseUriOverride, ApiToken, ConfigEntry);

            try
            {
                // Check directory exists
                if (!Directory.Exists(ConfigFileDirectory))
                {
                    Logger.LogInformation("Creating directory {ConfigFileDirectory}", ConfigFileDirectory);
                    Directory.CreateDirectory(ConfigFileDirectory);    
                }

                Logger.LogInformation("Writing configuration to file {ConfigFilePath}", configFilePath);
                // FileMode.Create truncates the existing file, so a failed serialization can leave
                // it partly written.
                using var fs = File.Open(configFilePath, FileMode.Create, FileAccess.Write);
                JsonSerializer.Serialize(fs, storedConfig);
            }
            catch (Exception ex)
            {
                // Log and rethrow
                Logger.LogError(ex, "Failed to open configuration file: {Message}", ex.Message);
                throw new ConfigFileSaveException($"Failed to write to configuration file: {ex.Message}", ex);
            }
            
            // Reached only after the file stream has been disposed at the end of the try block.
            Logger.LogInformation("Configuration file written successfully");
        }
        else if (File.Exists(configFilePath))
        {
            // Configuration no longer present, delete file
            Logger.LogInformation("Removing configuration file at {ConfigFilePath}", configFilePath);
            try
            {
                File.Delete(configFilePath);
            }
            catch (Exception ex)
            {
                // Log and rethrow
                Logger.LogError(ex, "Failed to remove configuration file: {Message}", ex.Message);
                throw new ConfigFileSaveException($"Failed to remove configuration file: {ex.Message}", ex);
            }
            
            Logger.LogInformation("Configuration file removed successfully");
        }
        else
        {
            // No stored configuration and no file on disk
            Logger.LogInformation("No token/config entry set, and no configuration file present — nothing to do!");
        }
    }

    /// <summary>
    /// Fetches information about the current authentication token, such as the owning company, user and code version.
    /// Caches the result for future calls.
    /// </summary>
    /// <exception cref="TokenInfoFetchException">Thrown when the API token info could not be fetched.</exception>
    public async Task FetchTokenInfo(CancellationToken cancellationToken)
    {
        if (ApiToken == null)
            throw new TokenInfoFetchException("Cannot fetch token info without an API token");

        // Fetch and cache token info
        Logger.LogInformation("Fetching token info");
        // The previous ApiTokenInfo remains if this call throws.
        ApiTokenInfo = await ApiClient.GetTokenInfo(cancellationToken);
        
        // Log received token info
        Logger.LogInformation("Received token info: company={Company}, code version={CodeVersion}, user={User}",
            ApiTokenInfo.Company, ApiTokenInfo.CodeVersion, ApiTokenInfo.User);
    }

    /// <summary>
    /// Fetches the currently configured plugin configuration.
    /// </summary>
    public async Task FetchConfiguration(CancellationToken cancellationToken)
    {
        if (ApiToken == null)
            throw new ConfigFetchException("Cannot fetch configuration without an API token");
        // A config entry is required because the fetch is keyed on it.
        if (ConfigEntry == null)
            throw new ConfigFetchException("Cannot fetch configuration without a selected config entry");

        Logger.LogInformation("Fetching configuration data for configuration {ConfigEntry}", ConfigEntry);
        // ConnectorConfiguration is replaced only after a successful fetch.
        ConnectorConfiguration = await ApiClient.GetConfiguration(ConfigEntry, cancellationToken);
        Logger.LogInformation("Received configuration data for configuration {ConfigEntry}", ConfigEntry);
    }
}

/// <summary>
/// Thrown when the setup file could not be loaded.
/// </summary>
public class SetupFileLoadException : Exception
{
    public SetupFileLoadException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// Thrown when the stored configuration file could not be loaded.
/// </summary>
public class ConfigFileLoadException : Exception
{
    public ConfigFileLoadException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// Thrown when the stored configuration file could not be saved.
/// </summary>
public class ConfigFileSaveException : Exception
{
    public ConfigFileSaveException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// Thrown when token info could not be fetched from the REST API.
/// </summary>
public class TokenInfoFetchException : Exception
{
    public TokenInfoFetchException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// Thrown when configuration data could not be fetched from the REST API.
/// </summary>
public class ConfigFetchException : Exception
{
    public ConfigFetchException(string message, Exception? innerException = null) : base(message, innerException) { }
}
