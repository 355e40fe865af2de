using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Defines the interface for device management operations available to plugins.
/// </summary>
public interface IDeviceManager
{
    /// <summary>
    /// Gets a device by its unique identifier.
    /// </summary>
    /// <param name="deviceId">The device identifier to search for.</param>
    /// <returns>The device with the specified ID, or null if not found.</returns>
    IDevice GetDeviceById(string deviceId);

    /// <summary>
    /// Updates the status of a device request.
    /// </summary>
    /// <param name="request">The device request to update.</param>
    /// <param name="newStatus">The new request status to set.</param>
    /// <param name="statusMessage">An optional status message, or null to clear.</param>
    void UpdateDeviceRequestStatus(DeviceRequest request, DeviceRequestStatus newStatus, string? statusMessage = null);

    /// <summary>
    /// Updates the status of a device.
    /// </summary>
    /// <param name="device">The device to update.</param>
    /// <param name="newStatus">The new device status to set.</param>
    /// <param name="statusMessage">An optional status message, or null to clear.</param>
    void UpdateDeviceStatus(IDevice device, DeviceStatus newStatus, string? statusMessage = null);
}
