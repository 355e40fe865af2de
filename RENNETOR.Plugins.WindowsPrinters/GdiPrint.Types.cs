using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RENNETOR.Plugins.WindowsPrinters;

/// <summary>
/// Exception thrown when GDI print operations fail.
/// </summary>
/// <remarks>
/// Provides detailed error information including Windows error codes and
/// suggestions for resolving common printer issues like access denied,
/// printer not found, or spooler service not running.
/// </remarks>
public class GdiPrintException(string message, string? suggestion = null, Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>
    /// Gets the Windows error code associated with this exception, if available.
    /// </summary>
    public int? Win32ErrorCode { get; }

    /// <summary>
    /// Gets an optional suggestion for resolving the printer error.
    /// </summary>
    public string? Suggestion { get; } = suggestion;

    /// <summary>
    /// Creates a new GdiPrintException with a Win32 error code.
    /// </summary>
    public GdiPrintException(string message, int win32ErrorCode, string? suggestion = null)
        : this(message, suggestion)
    {
        // Set after chaining because the primary constructor has no error-code parameter;
        // exceptions built through it leave Win32ErrorCode null.
        Win32ErrorCode = win32ErrorCode;
    }

    /// <summary>
    /// Creates a detailed GdiPrintException from a Win32 error code with context-specific guidance.
    /// </summary>
    /// <param name="errorCode">The Windows error code from GetLastWin32Error()</param>
    /// <param name="operation">The operation that failed (e.g., "open printer", "create print job")</param>
    /// <param name="printerName">The printer name if known</param>
    public static GdiPrintException FromWin32Error(int errorCode, string operation, string? printerName = null)
    {
        // Maps a few well-known Win32 codes to a plain message and an action hint. Any other code
        // falls to the default arm, which carries the system text for that code and no suggestion.
        var (message, suggestion) = errorCode switch
        {
            5 => // ERROR_ACCESS_DENIED
                ($"Access denied when trying to {operation}.",
                    "Ensure the service account has permission to use this printer. " +
                    "You may need to grant print permissions to the account running the RENNETOR service."),

            6 => // ERROR_INVALID_HANDLE
                ($"The printer handle is invalid for {operation}.",
                    "The printer may have been removed or renamed. Try refreshing the printer list."),

            1801 => // ERROR_INVALID_PRINTER_NAME
                (printerName != null
                    ? $"Printer '{printerName}' was not found."
                    : "The specified printer was not found.",
                    "Verify the printer is installed and the name is correct. " +
                    "For network printers, ensure the print server is accessible."),

            2161 => // NERR_SpoolerNotLoaded
                ("The Print Spooler service is not running.",
                    "Start the Print Spooler service: Open Services (services.msc), find 'Print Spooler', and start it."),

            55 => // ERROR_DEV_NOT_EXIST
                (printerName != null
                    ? $"Printer '{printerName}' is offline."
                    : "The printer is offline.",
                    "Check that the printer is powered on and connected. " +
                    "For network printers, verify the network connection."),

            28 => // ERROR_OUT_OF_PAPER
                ("The printer is out of paper.",
                    "Add paper to the printer and retry."),

            1117 => // ERROR_IO_DEVICE
                ($"A device I/O error occurred during {operation}.",
                    "Check the printer connection. For USB printers, try reconnecting the cable. " +
                    "For network printers, verify network connectivity."),

            1722 => // RPC_S_SERVER_UNAVAILABLE
                ("Cannot reach the print server.",
                    "The print server may be offline or unreachable. Check network connectivity and verify the print server is running."),

            53 => // ERROR_BAD_NETPATH
                ("The network path to the printer was not found.",
                    "Verify the printer's network path is correct and the print server is accessible."),

            _ =>
                ($"Failed to {operation} (error code {errorCode}: {new System.ComponentModel.Win32Exception(errorCode).Message}).",
                    null)
        };

        // The code is kept on the exception so callers can branch on it instead of parsing the
        // message text.
        return new GdiPrintException(message, errorCode, suggestion);
    }

    /// <summary>
    /// Appends the suggestion after a blank line when there is one. Unlike the base ToString, it
    /// leaves out the exception type and stack trace, so the output is fit to show a user.
    /// </summary>
    public override string ToString()
    {
        if (Suggestion != null)
        {
            return $"{Message}\n\nSuggestion: {Suggestion}";
        }
        return Message;
    }
}

/// <summary>
/// User-configurable print settings that can't be replaced
/// </summary>
/// <remarks>
/// These are things that can only be given as a `DEVMODE` to the CreateDC win32 hook.
/// </remarks>
public class GdiPrintSettings
{
    /// <summary>
    /// Only values above zero are applied, so 0 or a negative value keeps the driver's copy count.
    /// Values above 32767 are clamped to fit the short DEVMODE field.
    /// </summary>
    public int Copies { get; set; } = 1;
    /// <summary>
    /// Null on any nullable setting here means "keep the printer default"; only a set value changes
    /// the DEVMODE.
    /// </summary>
    public bool? Color { get; set; }
    public GdiDuplexMode? Duplex { get; set; }
    /// <summary>
    /// Matched case-insensitively against the names the driver reports. A name with no match is
    /// ignored, not rejected.
    /// </summary>
    public string? PaperSourceName { get; set; }
    public string? PaperSizeName { get; set; }
    public bool? Landscape { get; set; }
}

/// <summary>
/// Default paper source and size are empty strings when the DEVMODE default id is not in the
/// driver's reported lists.
/// </summary>
public class GdiPrinterCapabilities
{
    public required string Name { get; init; }
    public required bool SupportsColor { get; init; }
    public required bool SupportsDuplex { get; init; }
    public required bool DefaultColor { get; init; }
    public required bool DefaultLandscape { get; init; }
    public required string DefaultPaperSource { get; init; }
    public required string DefaultPaperSize { get; init; }
    public required IReadOnlyList<GdiPaperSource> PaperSources { get; init; }
    public required IReadOnlyList<GdiPaperSize> PaperSizes { get; init; }
}

public record GdiPaperSource(short Id, string Name);

public record GdiPaperSize(short Id, string Name);

/// <summary>
/// Status of a print job from the spooler.
/// </summary>
public record GdiPrintJobStatus(
    uint JobId,
    string DocumentName,
    uint TotalPages,
    uint PagesPrinted,
    GdiPrintJobStatusFlags StatusFlags)
{
    /// <summary>
    /// True if the job has completed printing (successfully or with error).
    /// </summary>
    [JsonIgnore]
    public bool IsCompleted => (StatusFlags & (
        GdiPrintJobStatusFlags.Printed |
        GdiPrintJobStatusFlags.Deleted |
        GdiPrintJobStatusFlags.Complete)) != 0;

    /// <summary>
    /// True if the job is in an error state.
    /// </summary>
    [JsonIgnore]
    public bool IsInError => (StatusFlags & (
        GdiPrintJobStatusFlags.Error |
        GdiPrintJobStatusFlags.Deleted)) != 0;

    /// <summary>
    /// True if the job is currently being printed.
    /// </summary>
    [JsonIgnore]
    public bool IsPrinting => (StatusFlags & GdiPrintJobStatusFlags.Printing) != 0;
}
