using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by a connector in response to a <see cref="DeviceQueryMessage"/>.
/// Includes the information about devices that the connector manages.
/// </summary>
public class DeviceListMessage : Message
{
	/// <summary>
	/// Copied to an array so a lazy source is enumerated once and cannot change after construction.
	/// </summary>
	private readonly DeviceInfo[] _devices;

	/// <summary>
	/// This flag is used to indicate if the above device list is the full list of devices, or just a part of the full device list.
	/// In practice, this flag is set when a list of devices is being put together, but not all devices have responded yet to a query.
	/// </summary>
	[JsonPropertyName("potentiallyIncomplete")]
	public bool PotentiallyIncomplete { get; init; }

	public DeviceListMessage(IEnumerable<DeviceInfo> devices, bool potentiallyIncomplete)
	{
		PotentiallyIncomplete = potentiallyIncomplete;
		// An empty sequence gives an empty "devices" array, not null.
		_devices = devices.ToArray();
	}

	[JsonPropertyName("devices")]
	public IEnumerable<DeviceInfo> Devices => _devices;

	public override string ToString()
	{
		return "Device list";
	}
}
