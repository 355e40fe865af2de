using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by the connector to report device status to the server asynchronously, such as when a device has been removed.
/// </summary>
public class DeviceStatusMessage : Message
{
	[JsonPropertyName("deviceType")]
	public DeviceType DeviceType { get; }

	[JsonPropertyName("deviceId")]
	public string DeviceId { get; }

	/// <summary>
	/// A new status is sent on its own, outside any device list or request.
	/// </summary>
	[JsonPropertyName("status")]
	public DeviceStatus Status { get; }

	/// <param name="deviceType">The type of the relevant device.</param>
	/// <param name="deviceId">The ID of the device whose status has changed.</param>
	/// <param name="status">The new status of the device.</param>
	public DeviceStatusMessage(DeviceType deviceType, string deviceId, DeviceStatus status)
	{
		DeviceType = deviceType;
		DeviceId = deviceId;
		Status = status;
	}

	public override string ToString()
	{
		return $"Device status message: device type '{DeviceType}', device ID '{DeviceId}', device status {Status}";
	}
}
