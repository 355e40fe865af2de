using System.Text.Json;
using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Messages;

/// <summary>
/// A message sent to a connector to request an action on a device, such as to print a barcode.
/// </summary>
public class DeviceRequestMessage : Message
{
	[JsonPropertyName("deviceType")]
	public DeviceType DeviceType { get; }

	[JsonPropertyName("deviceId")]
	public string DeviceId { get; }

	[JsonPropertyName("requestId")]
	public string RequestId { get; }

	/// <summary>
	/// Collects every JSON property not mapped above, such as a payment's "amount", keyed by its
	/// JSON name.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, JsonElement> Payload { get; set; }

	/// <param name="requestId">A unique identifier for this request. The response from Connector to the server will refer back to this Request ID.</param>
	/// <param name="deviceType">The type of device to find</param>
	/// <param name="deviceId">The device with the given ID on the Connector installation</param>
	public DeviceRequestMessage(string requestId, DeviceType deviceType, string deviceId)
	{
		DeviceType = deviceType;
		DeviceId = deviceId;
		RequestId = requestId;

		// Starts empty so Payload is never null on a locally built message.
		Payload = new();
	}

	public override string ToString()
	{
		return $"Device request message: device type '{DeviceType}', device ID '{DeviceId}', request ID '{RequestId}'";
	}
}
