namespace RENNETOR.Common.Devices;

/// <summary>
/// Represents a receipt printer device.
/// </summary>
public interface IReceiptPrinterDevice : IDevice
{
}
