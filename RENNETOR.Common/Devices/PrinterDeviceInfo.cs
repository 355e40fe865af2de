/*
 * Holds a printer's state and adds the page settings the printer offers, as GUI options. The
 * device-based constructor reads them from the printer's AvailablePageSettings. The JSON
 * constructor takes them from the payload.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RENNETOR.Common.Options;

namespace RENNETOR.Common.Devices;

public class PrinterDeviceInfo : DeviceInfo
{
	[JsonPropertyName("availablePageSettings")]
	public IReadOnlyList<Option> AvailablePageSettings { get; }

	[JsonConstructor]
	public PrinterDeviceInfo(DeviceType deviceType, string deviceId, DeviceStatus status, string? statusMessage, IReadOnlyList<Option> availablePageSettings) : base(deviceType, deviceId, status, statusMessage)
	{
		AvailablePageSettings = availablePageSettings;
	}

	public PrinterDeviceInfo(IPrinterDevice printerDevice) : base(printerDevice)
	{
		AvailablePageSettings = printerDevice.AvailablePageSettings;
	}
}
