/*
 * Defines the duplex choices and the job-state bit flags for the printing layer; ParseDuplex maps
 * the duplex dropdown keys onto GdiDuplexMode, and each job-state flag is a distinct bit.
 */
namespace RENNETOR.Plugins.WindowsPrinters
{
    public enum GdiDuplexMode
    {
        Simplex = 1,
        Vertical = 2,
        Horizontal = 3,
    }

    [Flags]
    public enum GdiPrintJobStatusFlags : uint
    {
        None = 0,
        Paused = 0x0001,
        Error = 0x0002,
        Deleting = 0x0004,
        Spooling = 0x0008,
        Printing = 0x0010,
        Offline = 0x0020,
        PaperOut = 0x0040,
        Printed = 0x0080,
        Deleted = 0x0100,
        BlockedDeviceQueue = 0x0200,
        UserIntervention = 0x0400,
        Restart = 0x0800,
        Complete = 0x1000,
    }
}
