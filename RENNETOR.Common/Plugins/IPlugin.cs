using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using IDevice = RENNETOR.Common.Devices.IDevice;

namespace RENNETOR.Common.Plugins;

/// <summary>
/// Defines the interface for all business logic plugins.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// Gets the unique instance name of this plugin.
    /// </summary>
    string InstanceName { get; }
    
    /// <summary>
    /// Reference to the global connector state.
    /// </summary>
    ConnectorState ConnectorState { get; }
    
    /// <summary>
    /// Asynchronously initializes the plugin.
    /// </summary>
    Task Initialize();
    
    /// <summary>
    /// Asynchronously runs the plugin until cancellation is requested.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token to stop execution.</param>
    Task RunAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets all devices managed by this plugin.
    /// </summary>
    /// <returns>An enumerable collection of devices.</returns>
    IEnumerable<IDevice> GetDevices();

    /// <summary>
    /// Submits a request to be processed by one of the plugin's devices.
    /// </summary>
    /// <param name="request">The request to submit to a device.</param>
    void SubmitDeviceRequest(DeviceRequest request);
}
