/*
 * Holds the state of a receipt printer with no extra fields. The JSON constructor mirrors the base
 * one for deserialization.
 */
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Devices;

public class ReceiptPrinterDeviceInfo : DeviceInfo
{
	[JsonConstructor]
	public ReceiptPrinterDeviceInfo(DeviceType deviceType, string deviceId, DeviceStatus status, string? statusMessage) : base(deviceType, deviceId, status, statusMessage)
	{
	}

	public ReceiptPrinterDeviceInfo(IReceiptPrinterDevice receiptPrinterDevice) : base(receiptPrinterDevice)
	{
	}
}
