using System.Drawing;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace RENNETOR.Plugins.WindowsPrinters;

/// <summary>
/// Static utility class for Windows printer operations.
/// </summary>
/// <remarks>
/// Provides methods to enumerate installed printers and query their capabilities
/// using the native Windows printing API. This class wraps P/Invoke calls to
/// winspool.drv and gdi32.dll.
/// </remarks>
public static class GdiPrinter
{
    /// <summary>
    /// Gets the list of installed printer names on the system.
    /// </summary>
    /// <returns>A read-only list of printer names.</returns>
    public static IReadOnlyList<string> GetInstalledPrinters()
    {
        // Returns an empty list both when no printers exist and when the sizing call fails.
        var printers = new List<string>();

        // First call to get required buffer size
        uint needed = 0;
        uint count = 0;
        // Sizing call with a null buffer. It is expected to fail and only fill in the needed byte
        // count, so its return value is ignored.
        NativeMethods.EnumPrinters(
            NativeMethods.PRINTER_ENUM_LOCAL | NativeMethods.PRINTER_ENUM_CONNECTIONS,
            null, 2, IntPtr.Zero, 0, ref needed, ref count);

        if (needed == 0)
        {
            return printers;
        }

        // Allocate buffer and enumerate
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (NativeMethods.EnumPrinters(
                NativeMethods.PRINTER_ENUM_LOCAL | NativeMethods.PRINTER_ENUM_CONNECTIONS,
                null, 2, buffer, needed, ref needed, ref count))
            {
                var structSize = Marshal.SizeOf<NativeMethods.PRINTER_INFO_2>();
                for (var i = 0; i < count; i++)
                {
                    // PRINTER_INFO_2 records sit back to back at the start of the buffer, and the
                    // strings they point to follow later in the same block. The block must stay
                    // allocated until every name has been copied out.
                    var info = Marshal.PtrToStructure<NativeMethods.PRINTER_INFO_2>(buffer + i * structSize);
                    if (info.pPrinterName != null)
                    {
                        printers.Add(info.pPrinterName);
                    }
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return printers;
    }

    /// <summary>
    /// Gets the capabilities of a specific printer.
    /// </summary>
    /// <param name="printerName">The name of the printer to query.</param>
    /// <returns>The printer's capabilities including paper sources, sizes, and default settings.</returns>
    /// <exception cref="GdiPrintException">Thrown when the printer cannot be accessed.</exception>
    public static GdiPrinterCapabilities GetPrinterCapabilities(string printerName)
    {
        // Get the size needed for DEVMODE
        var size = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 0);
        if (size < 0)
        {
            throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "query printer capabilities", printerName);
        }

        var devModePtr = Marshal.AllocHGlobal(size);
        try
        {
            // Get current printer settings
            var result = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, devModePtr, IntPtr.Zero, NativeMethods.DM_OUT_BUFFER);
            if (result < 0)
            {
                throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "retrieve printer settings", printerName);
            }

            var devMode = Marshal.PtrToStructure<NativeMethods.DEVMODE>(devModePtr);

            // Get paper sources by enumerating the bins supported
            var paperSources = GetPaperSources(printerName, devModePtr);
            var paperSizes = GetPaperSizes(printerName, devModePtr);

            // DeviceCapabilities returns 1 when supported, 0 when not, and -1 on failure, so only
            // a positive value counts as support.
            var supportsColor = NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_COLORDEVICE, IntPtr.Zero, IntPtr.Zero);
            var supportsDuplex = NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_DUPLEX, IntPtr.Zero, IntPtr.Zero);

            var defaultPaperSource = paperSources.Find(ps => ps.Id == devMode.dmDefaultSource)?.Name ?? "";
            var defaultPaperSize = paperSizes.Find(ps => ps.Id == devMode.dmPaperSize)?.Name ?? "";

            return new GdiPrinterCapabilities
            {
                Name = printerName,
                SupportsColor = supportsColor > 0,
                SupportsDuplex = supportsDuplex > 0,
                DefaultColor = devMode.dmColor == NativeMethods.DMCOLOR_COLOR,
                DefaultLandscape = devMode.dmOrientation == NativeMethods.DMORIENT_LANDSCAPE,
                DefaultPaperSource = defaultPaperSource,
                DefaultPaperSize = defaultPaperSize,
                PaperSources = paperSources,
                PaperSizes = paperSizes
            };
        }
        finally
        {
            Marshal.FreeHGlobal(devModePtr);
        }
    }

    /// <summary>
    /// Enumerates all print jobs in the printer's queue.
    /// </summary>
    /// <param name="printerName">The name of the printer to query.</param>
    /// <returns>List of print jobs in the queue.</returns>
    /// <exception cref="GdiPrintException">Thrown when the printer cannot be accessed.</exception>
    public static IReadOnlyList<GdiPrintJobStatus> EnumPrintJobs(string printerName)
    {
        // Open printer with default access
        if (!NativeMethods.OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "open printer for job enumeration", printerName);
        }

        try
        {
            // First call to get required buffer size and job count
            NativeMethods.EnumJobs(handle, 0, 1000, 1, IntPtr.Zero, 0, out var needed, out var returned);

            if (needed == 0)
            {
                return [];
            }

            // Allocate buffer and enumerate
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // If the queue grows between the sizing call and this one, the buffer is too small
                // and this throws instead of returning a partial list.
                if (!NativeMethods.EnumJobs(handle, 0, 1000, 1, buffer, needed, out needed, out returned))
                {
                    throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "enumerate print jobs", printerName);
                }

                var jobs = new List<GdiPrintJobStatus>((int)returned);
                var structSize = Marshal.SizeOf<NativeMethods.JOB_INFO_1>();

                for (var i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<NativeMethods.JOB_INFO_1>(buffer + i * structSize);
                    jobs.Add(new GdiPrintJobStatus(
                        info.JobId,
                        info.pDocument ?? "",
                        info.TotalPages,
                        info.PagesPrinted,
                        (GdiPrintJobStatusFlags)info.Status));
                }

                return jobs;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(handle);
        }
    }

    private static List<GdiPaperSource> GetPaperSources(string printerName, IntPtr devModePtr)
    {
        var sources = new List<GdiPaperSource>();

        // With a null output buffer, DC_BINS returns the bin count. Zero or -1 yields an empty
        // list.
        var count = NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_BINS, IntPtr.Zero, devModePtr);
        if (count <= 0)
        {
            return sources;
        }

        var binsPtr = Marshal.AllocHGlobal(count * sizeof(short));
        // DC_BINNAMES writes a fixed 24-character UTF-16 slot per bin with no separator, so the
        // name for bin i starts at i*48 bytes.
        var binNamesPtr = Marshal.AllocHGlobal(count * 24 * sizeof(char)); // BinNamesSize = 24

        try
        {
            NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_BINS, binsPtr, devModePtr);
            NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_BINNAMES, binNamesPtr, devModePtr);

            for (var i = 0; i < count; i++)
            {
                // Ids and names are paired by index, which relies on the driver returning both
                // arrays in the same order.
                var binId = Marshal.ReadInt16(binsPtr, i * sizeof(short));
                var namePtr = binNamesPtr + i * 24 * sizeof(char);
                // A full-length name has no terminator, so the slot is read at a fixed length and
                // the padding NULs are trimmed off.
                var name = Marshal.PtrToStringUni(namePtr, 24)!.TrimEnd('\0');
                sources.Add(new GdiPaperSource(binId, name));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(binsPtr);
            Marshal.FreeHGlobal(binNamesPtr);
        }

        return sources;
    }

    private static List<GdiPaperSize> GetPaperSizes(string printerName, IntPtr devModePtr)
    {
        var sizes = new List<GdiPaperSize>();

        var count = NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_PAPERS, IntPtr.Zero, devModePtr);
        if (count <= 0)
        {
            return sizes;
        }

        var papersPtr = Marshal.AllocHGlobal(count * sizeof(short));
        // DC_PAPERNAMES uses 64-character slots, i.e. 128 bytes per paper. For example, paper 3's
        // name starts at byte 384.
        var paperNamesPtr = Marshal.AllocHGlobal(count * 64 * sizeof(char)); // PaperNamesSize = 64

        try
        {
            NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_PAPERS, papersPtr, devModePtr);
            NativeMethods.DeviceCapabilities(printerName, null, NativeMethods.DC_PAPERNAMES, paperNamesPtr, devModePtr);

            for (var i = 0; i < count; i++)
            {
                var paperId = Marshal.ReadInt16(papersPtr, i * sizeof(short));
                var namePtr = paperNamesPtr + i * 64 * sizeof(char);
                var name = Marshal.PtrToStringUni(namePtr, 64)!.TrimEnd('\0');
                sizes.Add(new GdiPaperSize(paperId, name));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(papersPtr);
            Marshal.FreeHGlobal(paperNamesPtr);
        }

        return sizes;
    }
}

/// <summary>
/// Represents a GDI print job for a single printer.
/// </summary>
/// <remarks>
/// <para>
/// This class wraps the native Windows GDI printing API, providing methods to create
/// a print device context and print pages. The print job remains open until
/// <see cref="Dispose"/> is called.
/// </para>
/// <para>
/// Example usage:
/// <code>
/// using var job = new GdiPrintJob("My Printer", "Test Document");
/// job.PrintPage((hdc, bounds) => {
///     // Draw content using hdc.
///     GdiPrintHelper.DrawImageScaled(hdc, bounds.Width, bounds.Height, image);
/// });
/// </code>
/// </para>
/// </remarks>
public sealed class GdiPrintJob : IDisposable
{
    /// <summary>
    /// The constructor leaves the job with the document started and no page open. Each PrintPage
    /// opens and closes one page, and Dispose ends the document and then frees the DC and DEVMODE.
    /// </summary>
    private readonly IntPtr _hdc;
    private readonly IntPtr _devModePtr;
    private readonly string _printerName;
    private readonly bool _color;
    private bool _disposed;
    private bool _documentStarted;
    private bool _pageStarted;

    /// <summary>
    /// Gets the page dimensions in device units (pixels).
    /// </summary>
    public Rectangle PageBounds { get; }

    /// <summary>
    /// Gets whether the printer is printing in color.
    /// </summary>
    public bool Color => _color;

    /// <summary>
    /// Initializes a new print job for the specified printer.
    /// </summary>
    /// <param name="printerName">The name of the printer.</param>
    /// <param name="documentName">Job title shown in the print queue.</param>
    /// <param name="settings">Optional print settings (copies, color mode, duplex). If null, printer defaults are used.</param>
    /// <exception cref="GdiPrintException">Thrown when the print job cannot be started.</exception>
    public GdiPrintJob(string printerName, string documentName, GdiPrintSettings? settings = null)
    {
        _printerName = printerName;

        // Get the size needed for DEVMODE
        var size = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 0);
        if (size < 0)
        {
            throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "access printer", printerName);
        }

        _devModePtr = Marshal.AllocHGlobal(size);
        try
        {
            // Get current printer settings
            var result = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, _devModePtr, IntPtr.Zero, NativeMethods.DM_OUT_BUFFER);
            if (result < 0)
            {
                throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "retrieve printer settings", printerName);
            }

            // Apply settings overrides if provided
            ApplySettings(_devModePtr, settings, printerName);

            // Validate and apply the settings
            result = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, _devModePtr, _devModePtr, NativeMethods.DM_IN_BUFFER | NativeMethods.DM_OUT_BUFFER);
            if (result < 0)
            {
                throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "apply printer settings", printerName);
            }

            var devMode = Marshal.PtrToStructure<NativeMethods.DEVMODE>(_devModePtr);
            _color = devMode.dmColor == NativeMethods.DMCOLOR_COLOR;

            // Create the DC with settings
            _hdc = NativeMethods.CreateDC(null, printerName, null, _devModePtr);
            if (_hdc == IntPtr.Zero)
            {
                throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "connect to printer", printerName);
            }

            // Get page dimensions
            var pageWidth = NativeMethods.GetDeviceCaps(_hdc, NativeMethods.HORZRES);
            var pageHeight = NativeMethods.GetDeviceCaps(_hdc, NativeMethods.VERTRES);
            PageBounds = new Rectangle(0, 0, pageWidth, pageHeight);

            // Start the document
            var docInfo = new NativeMethods.DOCINFO
            {
                cbSize = Marshal.SizeOf<NativeMethods.DOCINFO>(),
                lpszDocName = documentName
            };

            var startDoc = NativeMethods.StartDoc(_hdc, ref docInfo);
            if (startDoc <= 0)
            {
                // The error is read before DeleteDC, which could overwrite the last Win32 error.
                var error = Marshal.GetLastWin32Error();
                NativeMethods.DeleteDC(_hdc);
                throw GdiPrintException.FromWin32Error(error, "start print job", printerName);
            }

            _documentStarted = true;
        }
        catch
        {
            // On failure only the DEVMODE block is freed here. When StartDoc fails, the DC has
            // already been deleted above. Dispose never runs for a constructor that threw.
            Marshal.FreeHGlobal(_devModePtr);
            throw;
        }
    }

    private static void ApplySettings(IntPtr devModePtr, GdiPrintSettings? settings, string printerName)
    {
        if (settings == null)
        {
            return;
        }

        // Work with a managed DEVMODE structure, modify, then write back
        var devMode = Marshal.PtrToStructure<NativeMethods.DEVMODE>(devModePtr);

        // Apply copies
        if (settings.Copies > 0)
        {
            devMode.dmCopies = (short) Math.Min(settings.Copies, short.MaxValue);
            devMode.dmFields |= NativeMethods.DM_COPIES;
        }

        // Apply color setting
        if (settings.Color.HasValue)
        {
            devMode.dmColor = settings.Color.Value ? NativeMethods.DMCOLOR_COLOR : NativeMethods.DMCOLOR_MONOCHROME;
            devMode.dmFields |= NativeMethods.DM_COLOR;
        }

        // Apply duplex
        if (settings.Duplex.HasValue)
        {
            devMode.dmDuplex = (short) settings.Duplex.Value;
            devMode.dmFields |= NativeMethods.DM_DUPLEX;
        }

        // Apply orientation
        if (settings.Landscape.HasValue)
        {
            devMode.dmOrientation = settings.Landscape.Value ? NativeMethods.DMORIENT_LANDSCAPE : NativeMethods.DMORIENT_PORTRAIT;
            devMode.dmFields |= NativeMethods.DM_ORIENTATION;
        }

        GdiPrinterCapabilities? capabilities = null;

        // Apply paper size
        if (settings.PaperSizeName != null)
        {
            // Looked up at most once even when both size and source names are given. This opens
            // the printer again and can throw GdiPrintException.
            capabilities ??= GdiPrinter.GetPrinterCapabilities(printerName);
            var paperSize = capabilities.PaperSizes.FirstOrDefault(p =>
                p.Name.Equals(settings.PaperSizeName, StringComparison.OrdinalIgnoreCase));
            if (paperSize != null)
            {
                devMode.dmPaperSize = paperSize.Id;
                devMode.dmFields |= NativeMethods.DM_PAPERSIZE;
            }
        }

        // Apply paper source
        if (settings.PaperSourceName != null)
        {
            capabilities ??= GdiPrinter.GetPrinterCapabilities(printerName);
            var paperSource = capabilities.PaperSources.FirstOrDefault(p =>
                p.Name.Equals(settings.PaperSourceName, StringComparison.OrdinalIgnoreCase));
            if (paperSource != null)
            {
                // dmDefaultSource is where the tray choice goes in the DEVMODE.
                devMode.dmDefaultSource = paperSource.Id;
                devMode.dmFields |= NativeMethods.DM_DEFAULTSOURCE;
            }
        }

        // Write back the modified structure
        Marshal.StructureToPtr(devMode, devModePtr, false);
    }

    /// <summary>
    /// Renders a page to the printer.
    /// </summary>
    /// <param name="renderAction">Action that receives the device context handle and page bounds.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the job has been disposed.</exception>
    /// <exception cref="GdiPrintException">Thrown when the page cannot be printed.</exception>
    public void PrintPage(Action<IntPtr, Rectangle> renderAction)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (NativeMethods.StartPage(_hdc) <= 0)
        {
            throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "start printing page", _printerName);
        }

        _pageStarted = true;
        var success = false;
        try
        {
            renderAction(_hdc, PageBounds);
            success = true;
        }
        finally
        {
            // Cleared before EndPage, so Dispose will not end this page a second time.
            _pageStarted = false;
            // EndPage always runs so the DC is not left inside a page. Its failure is only
            // reported when rendering succeeded, so a render exception is not masked.
            var endPage = NativeMethods.EndPage(_hdc);
            if (success && endPage <= 0)
            {
                throw GdiPrintException.FromWin32Error(Marshal.GetLastWin32Error(), "finish printing page", _printerName);
            }
        }
    }

    /// <summary>
    /// Finalizes the print job and releases all resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so repeated calls do nothing. Cleanup runs in order: end page, end document,
        // delete DC, free the DEVMODE.
        _disposed = true;

        // Clean up any incomplete pages or documents
        if (_pageStarted)
        {
            NativeMethods.EndPage(_hdc);
        }

        if (_documentStarted)
        {
            NativeMethods.EndDoc(_hdc);
        }

        if (_hdc != IntPtr.Zero)
        {
            NativeMethods.DeleteDC(_hdc);
        }

        if (_devModePtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_devModePtr);
        }
    }
}
