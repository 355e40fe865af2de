using RENNETOR.Common.Configuration;

namespace RENNETOR.Common.Plugins;

/// <summary>
/// Defines the configuration context for a specific plugin instance.
/// </summary>
/// <typeparam name="TOptions">The specific plugin options type for this plugin.</typeparam>
public interface IPluginContext<out TOptions> 
    where TOptions : IPluginOptions
{
    /// <summary>
    /// Gets the instance name of the plugin.
    /// </summary>
    string InstanceName { get; }

    /// <summary>
    /// Gets the configuration options for this plugin.
    /// </summary>
    TOptions Options { get; }
    
    /// <summary>
    /// Reference to the global connector state.
    /// </summary>
    ConnectorState ConnectorState { get; }
}
