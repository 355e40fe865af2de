/*
 * Holds a device's type, ID and status for JSON messages. CreateFromDevice picks the class by the
 * device's interface: an IPrinterDevice yields a PrinterDeviceInfo carrying its page settings, and
 * any other device yields a plain DeviceInfo. Registering PrinterDeviceInfo as a derived type lets
 * its extra property be written even where the value is declared as DeviceInfo.
 */
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Devices;

[JsonDerivedType(typeof(PrinterDeviceInfo))]
public class DeviceInfo
{
	[JsonPropertyName("deviceType")]
	public DeviceType DeviceType { get; }

	[JsonPropertyName("deviceId")]
	public string DeviceId { get; }

	[JsonPropertyName("status")]
	public DeviceStatus Status { get; }

	[JsonPropertyName("statusMessage")]
	public string? StatusMessage { get; }

	[JsonConstructor]
	public DeviceInfo(DeviceType deviceType, string deviceId, DeviceStatus status, string? statusMessage)
	{
		DeviceType = deviceType;
		DeviceId = deviceId;
		Status = status;
		StatusMessage = statusMessage;
	}

	public DeviceInfo(IDevice device)
	: this(device.DeviceType, device.DeviceId, device.Status, device.StatusMessage){
	}

	/// <summary>
	/// Creates a <see cref="DeviceInfo"/> derived class for the specific type of device.
	/// </summary>
	public static DeviceInfo CreateFromDevice(IDevice device)
	{
		return device switch
		{
			IPrinterDevice printerDevice => new PrinterDeviceInfo(printerDevice),
			_ => new DeviceInfo(device)
		};
	}
}
