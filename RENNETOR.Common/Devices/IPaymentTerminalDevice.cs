namespace RENNETOR.Common.Devices;

/// <summary>
/// Represents a payment terminal device.
/// </summary>
public interface IPaymentTerminalDevice : IDevice
{
}
