/*
 * Holds the state of a payment terminal with no extra fields. The JSON constructor mirrors the
 * base one so deserialization can build it.
 */
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Devices;

public class PaymentTerminalDeviceInfo : DeviceInfo
{
	[JsonConstructor]
	public PaymentTerminalDeviceInfo(DeviceType deviceType, string deviceId, DeviceStatus status, string? statusMessage) : base(deviceType, deviceId, status, statusMessage)
	{
	}

	public PaymentTerminalDeviceInfo(IPaymentTerminalDevice paymentTerminalDevice) : base(paymentTerminalDevice)
	{
	}
}
