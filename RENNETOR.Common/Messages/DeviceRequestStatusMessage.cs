using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by the connector to report the status of a request to interact with a device, such as a print request.
/// </summary>
public class DeviceRequestStatusMessage : Message
{
	[JsonPropertyName("deviceType")]
	public DeviceType DeviceType { get; }

	[JsonPropertyName("deviceId")]
	public string DeviceId { get; }

	[JsonPropertyName("requestId")]
	public string RequestId { get; }

	/// <summary>
	/// The status at the time of sending; a request can send several of these, ending with a final
	/// one.
	/// </summary>
	[JsonPropertyName("status")]
	public DeviceRequestStatus Status { get; }

	[JsonPropertyName("statusMessage")]
	public string? StatusMessage { get; init; }

	/// <param name="deviceType">The type of the relevant device.</param>
	/// <param name="deviceId">The ID of the device whose status has changed.</param>
	/// <param name="requestId">The unique ID associated with the request that started this operation.</param>
	/// <param name="status">The status of the request.</param>
	public DeviceRequestStatusMessage(DeviceType deviceType, string deviceId, string requestId, DeviceRequestStatus status)
	{
		DeviceType = deviceType;
		DeviceId = deviceId;
		RequestId = requestId;
		Status = status;
		// Set only through the init accessor, so a message can carry a reason, for example with
		// Failed.
		StatusMessage = null;
	}

	public override string ToString()
	{
		// The status message is added to the log text only when present.
		if (StatusMessage != null)
		{
			return $"Device request status message: device ID '{DeviceId}', reference '{RequestId}', status {Status} ('{StatusMessage}')";
		}
		return $"Device request status message: device ID '{DeviceId}', reference '{RequestId}', status {Status}";
	}
}
