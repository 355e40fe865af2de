/*
 * Represents one installed printer as a device of the plugin. It holds the owning plugin, the
 * printer name as device id and the page-setting options built from that printer's capabilities,
 * plus a status and message that callers can change.
 */
using RENNETOR.Common.Devices;
using RENNETOR.Common.Options;

namespace RENNETOR.Plugins.WindowsPrinters
{
    public class WindowsPrinterDevice : IPrinterDevice
    {
        public WindowsPrinterDevice(WindowsPrintersPlugin plugin, string deviceId, IReadOnlyList<Option> availablePageSettings)
        {
            Plugin = plugin;
            DeviceId = deviceId;
            AvailablePageSettings = availablePageSettings;
            // Starts available; only SetStatus changes it.
            Status = DeviceStatus.Available;
            StatusMessage = null;
        }

        public DeviceStatus Status { get; private set; }

        public string? StatusMessage { get; private set; }

        public Common.Plugins.IPlugin Plugin { get; }

        public DeviceType DeviceType => DeviceType.Printer;

        public string DeviceId { get; }

        public IReadOnlyList<Option> AvailablePageSettings { get; }

        /// <summary>
        /// Overwrites both values together, so a call that passes only a status clears any earlier
        /// message to null.
        /// </summary>
        public void SetStatus(DeviceStatus newStatus, string? statusMessage = null)
        {
            Status = newStatus;
            StatusMessage = statusMessage;
        }
    }
}
