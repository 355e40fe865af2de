/*
 * Declares the Win32 print spooler and GDI entry points, their flag values and the structures they
 * fill, all as P/Invoke signatures with no logic of their own. Callers follow the usual Win32
 * patterns. Enumeration calls are made twice: once to learn the buffer size, then again to fill
 * the buffer. A printer handle from OpenPrinter is needed for DocumentProperties and EnumJobs and
 * must be closed with ClosePrinter. A device context from CreateDC carries a print job through
 * StartDoc, StartPage and EndPage for each page, then EndDoc, and is finally released with
 * DeleteDC.
 */
using System.Runtime.InteropServices;

namespace RENNETOR.Plugins.WindowsPrinters;

/// <summary>
/// The winspool.drv and gdi32.dll declarations that GdiPrinter and GdiPrintJob call, with the
/// Unicode entry points and the Win32 layouts of their structures.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// EnumPrinters flags, which can be ORed together to list both the local printers and the
    /// connections to shared printers in one call.
    /// </summary>
    public const uint PRINTER_ENUM_LOCAL = 0x00000002;
    public const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

    /// <summary>
    /// DocumentProperties modes: DM_IN_BUFFER merges the settings in pDevModeInput into the
    /// driver's, and DM_OUT_BUFFER writes the result to pDevModeOutput. With a mode of 0, the call
    /// returns the full DEVMODE size instead, including the driver's private bytes. The output
    /// buffer must be that size, not Marshal.SizeOf of the struct below.
    /// </summary>
    public const uint DM_OUT_BUFFER = 2;
    public const uint DM_IN_BUFFER = 8;

    /// <summary>
    /// DeviceCapabilities indices. Called with a zero pOutput, the list queries return how many
    /// entries the printer has, so the buffer can be sized first. DC_BINNAMES entries are 24
    /// characters each and DC_PAPERNAMES entries 64. DC_DUPLEX and DC_COLORDEVICE return 1 when the
    /// printer supports duplex or colour.
    /// </summary>
    public const ushort DC_PAPERS = 2;
    public const ushort DC_BINS = 6;
    public const ushort DC_DUPLEX = 7;
    public const ushort DC_BINNAMES = 12;
    public const ushort DC_PAPERNAMES = 16;
    public const ushort DC_COLORDEVICE = 32;

    /// <summary>
    /// Bits for DEVMODE.dmFields; the driver only honours a member whose bit is set, so changing,
    /// say, dmCopies without ORing DM_COPIES into dmFields has no effect.
    /// </summary>
    public const uint DM_ORIENTATION = 0x00000001;
    public const uint DM_PAPERSIZE = 0x00000002;
    public const uint DM_COPIES = 0x00000100;
    public const uint DM_DEFAULTSOURCE = 0x00000200;
    public const uint DM_COLOR = 0x00000800;
    public const uint DM_DUPLEX = 0x00001000;

    /// <summary>
    /// Values for DEVMODE.dmColor and dmOrientation.
    /// </summary>
    public const short DMCOLOR_MONOCHROME = 1;
    public const short DMCOLOR_COLOR = 2;
    public const short DMORIENT_PORTRAIT = 1;
    public const short DMORIENT_LANDSCAPE = 2;

    /// <summary>
    /// GetDeviceCaps indices for the printable width and height of the page in device pixels, which
    /// give the rectangle a page is drawn into.
    /// </summary>
    public const int HORZRES = 8;
    public const int VERTRES = 10;

    /// <summary>
    /// Returns false with a zero cbBuf and sets pcbNeeded; the second call then fills pPrinterEnum
    /// with pcReturned structures followed by the strings they point to, so that buffer must stay
    /// allocated until the structures are read.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    /// <summary>
    /// A null pDefault opens the printer with default access.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    /// <summary>
    /// Besides the size query, returns a negative value on failure; hWnd may be IntPtr.Zero when no
    /// dialog is shown.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, uint fMode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int DeviceCapabilities(string pDevice, string? pPort, ushort fwCapability, IntPtr pOutput, IntPtr pDevMode);

    /// <summary>
    /// For a printer the driver may be null and the device is the printer name; pdm may point to a
    /// DEVMODE so that its settings apply to the job printed on this context.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateDC(string? pwszDriver, string pwszDevice, string? pszPort, IntPtr pdm);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    public static extern int GetDeviceCaps(IntPtr hdc, int index);

    /// <summary>
    /// Returns the job identifier, which is greater than zero, or zero or less on failure;
    /// StartPage cannot be called before it succeeds.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int StartDoc(IntPtr hdc, ref DOCINFO lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern int EndPage(IntPtr hdc);

    /// <summary>
    /// The fields follow the Win32 order exactly, because sequential marshalling reads them at
    /// fixed offsets. The Unicode strings are copied out of the enumeration buffer, while pDevMode
    /// stays a raw pointer into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public IntPtr pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// Level-1 job record for EnumJobs, with the same layout rule; Submitted is inlined, not a
    /// pointer, and holds the submission time in UTC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct JOB_INFO_1
    {
        public uint JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pDatatype;
        public string? pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    /// <summary>
    /// DEVMODEW with the printer fields of its first union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        /// <summary>
        /// Inline fixed arrays of 32 UTF-16 characters, 64 bytes each; longer names are cut off by
        /// the marshaller.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        /// <summary>
        /// dmSize is the size of the public part and dmDriverExtra the count of driver-private
        /// bytes that follow it in memory.
        /// </summary>
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmNup;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf of this struct before StartDoc; a null lpszOutput sends
    /// the job to the printer, not to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DOCINFO
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public uint fwType;
    }
}
