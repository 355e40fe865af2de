using RENNETOR.Common.Options;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Represents a printer device.
/// </summary>
public interface IPrinterDevice : IDevice
{
    /// <summary>
    /// Page settings that the printer supports.
    /// </summary>
    public IReadOnlyList<Option> AvailablePageSettings { get; }
}
