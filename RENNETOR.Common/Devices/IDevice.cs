using RENNETOR.Common.Plugins;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Defines the interface for peripheral devices that can be managed by the device manager.
/// </summary>
public interface IDevice
{
    /// <summary>
    /// Gets a reference to the plugin that owns this device.
    /// </summary>
    IPlugin Plugin { get; }
    
    /// <summary>
    /// Gets the type of this device.
    /// </summary>
    DeviceType DeviceType { get; }
    
    /// <summary>
    /// Gets the unique identifier for this device instance.
    /// </summary>
    string DeviceId { get; }
    
    /// <summary>
    /// Gets the current status of the device.
    /// </summary>
    /// <returns>The current device status.</returns>
    DeviceStatus Status { get; }
    
    /// <summary>
    /// Gets the status message of null when left unset.
    /// </summary>
    /// <returns>The current device status message.</returns>
    string StatusMessage { get; }
    
    /// <summary>
    /// Sets the device status.
    /// </summary>
    /// <param name="newStatus">The new device status to set.</param>
    /// <param name="statusMessage">An optional status message, or null to clear.</param>
    void SetStatus(DeviceStatus newStatus, string? statusMessage = null);
}
