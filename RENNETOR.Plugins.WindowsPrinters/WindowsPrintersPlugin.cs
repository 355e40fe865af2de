/*
 * Exposes every installed Windows printer as a device and prints PDF documents on it. Initialize
 * checks the platform and builds the devices, with page-setting options taken from each printer's
 * capabilities. SubmitDeviceRequest validates a request and puts it in a bounded channel. RunAsync
 * runs two loops: one takes requests from the channel, renders the PDF pages into a GDI print job
 * and tracks that job under its document name; the other checks the spooler queues every two
 * seconds and reports progress to the device manager. The forwarder adds to the concurrent job
 * dictionary, and the poller reads it and removes from it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using PDFiumSharp;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Options;
using RENNETOR.Common.Plugins;

namespace RENNETOR.Plugins.WindowsPrinters
{
    [PluginInfo("Windows-printers", "Biedt de Windows-printers aan bij Elreza.")]
    public class WindowsPrintersPlugin : PluginBase<WindowsPrintersPluginOptions>
    {
        /// <summary>
        /// Capacity of the request channel; while 10 requests wait unread, TryWrite in
        /// SubmitDeviceRequest returns false and the request is marked Failed instead of waiting.
        /// </summary>
        private const int MAX_PENDING_PRINT_REQUESTS = 10;

        /// <summary>
        /// These keys name the options advertised per printer and are also the keys PrintPdf looks
        /// up in a request's page settings, so a key changed in one place only is silently ignored.
        /// </summary>
        private const string OPTION_KEY_DUPLEX = "duplex";
        private const string OPTION_KEY_COLOR = "color";
        private const string OPTION_KEY_PAPER_SOURCE = "paperSource";
        private const string OPTION_KEY_PAPER_SIZE = "paperSize";
        private const string OPTION_KEY_ORIENTATION = "orientation";
        /// <summary>
        /// Item values compared by ParseDuplex and by the orientation check in PrintPdf; an unknown
        /// duplex value throws, while any orientation other than landscape means portrait.
        /// </summary>
        private const string OPTION_ITEM_SIMPLEX = "simplex";
        private const string OPTION_ITEM_HORIZONTAL = "horizontal";
        private const string OPTION_ITEM_VERTICAL = "vertical";
        private const string OPTION_ITEM_PORTRAIT = "portrait";
        private const string OPTION_ITEM_LANDSCAPE = "landscape";

        /// <summary>
        /// Filled only by FetchPrinters during Initialize and afterwards only read, by GetDevices
        /// and SubmitDeviceRequest.
        /// </summary>
        private readonly List<WindowsPrinterDevice> _printerDevices;
        /// <summary>
        /// Hand-off between SubmitDeviceRequest, which writes without waiting, and
        /// ForwardPrintRequestsToPrinter, which reads.
        /// </summary>
        private readonly Channel<PrinterDeviceRequest> _printRequests;
        /// <summary>
        /// Keyed by the job name "RENNETOR_&lt;RequestId&gt;.pdf", which is also the spooler
        /// document name, so the poller can match queue entries to requests.
        /// </summary>
        private readonly ConcurrentDictionary<string, PrintJob> _printJobs;

        private ILogger Logger => ConnectorState.Logger;

        public WindowsPrintersPlugin(IPluginContext<WindowsPrintersPluginOptions> context) : base(context)
        {
            _printerDevices = new List<WindowsPrinterDevice>();
            _printRequests = Channel.CreateBounded<PrinterDeviceRequest>(MAX_PENDING_PRINT_REQUESTS);
            _printJobs = new ConcurrentDictionary<string, PrintJob>();
        }

        public override string ToString() => "Windows-printers-plugin";

        public override Task Initialize()
        {
            // Checked first so that no GDI printer call is made on other platforms.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("The printer plugin only works on Windows");
            }

            FetchPrinters();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates one device per installed printer name; capabilities are queried once here, so
        /// the options do not follow later driver changes.
        /// </summary>
        private void FetchPrinters()
        {
            foreach (string printerName in GdiPrinter.GetInstalledPrinters())
            {
                _printerDevices.Add(new WindowsPrinterDevice(this, printerName, GetPrinterPageSettings(printerName)));
            }
        }

        /// <summary>
        /// Options are appended in a fixed order: color, duplex, paper source, paper size,
        /// orientation; only orientation is added for every printer.
        /// </summary>
        private List<Option> GetPrinterPageSettings(string printerName)
        {
            GdiPrinterCapabilities capabilities = GdiPrinter.GetPrinterCapabilities(printerName);

            List<Option> pageSettings = new();
            AddColorOption(pageSettings, capabilities);
            AddDuplexOption(pageSettings, capabilities);
            AddPaperSourceOption(pageSettings, capabilities);
            AddPaperSizeOption(pageSettings, capabilities);
            AddOrientationOption(pageSettings, capabilities);

            return pageSettings;
        }

        /// <summary>
        /// Offered only to color-capable printers, with the driver's default color as the initial
        /// value.
        /// </summary>
        private void AddColorOption(List<Option> pageSettings, GdiPrinterCapabilities capabilities)
        {
            if (!capabilities.SupportsColor)
            {
                return;
            }

            pageSettings.Add(new CheckboxOption(
                OPTION_KEY_COLOR,
                "Kleur",
                "Of de printer in kleur of in zwart-wit afdrukt",
                capabilities.DefaultColor
            ));
        }

        /// <summary>
        /// The three items are fixed for any duplex-capable printer, and the default is always
        /// simplex rather than a driver default.
        /// </summary>
        private void AddDuplexOption(List<Option> pageSettings, GdiPrinterCapabilities capabilities)
        {
            if (!capabilities.SupportsDuplex)
            {
                return;
            }

            DropdownOptionItem[] duplexOptions =
            [
                new DropdownOptionItem(OPTION_ITEM_SIMPLEX, "Enkelzijdig"),
                new DropdownOptionItem(OPTION_ITEM_VERTICAL, "Verticaal"),
                new DropdownOptionItem(OPTION_ITEM_HORIZONTAL, "Horizontaal"),
            ];
            pageSettings.Add(new DropdownOption(
                OPTION_KEY_DUPLEX,
                "Duplex",
                "Dubbelzijdig of enkelzijdig afdrukken",
                duplexOptions,
                OPTION_ITEM_SIMPLEX
            ));
        }

        /// <summary>
        /// Skipped with fewer than two sources; with one tray no dropdown is shown and no paper
        /// source reaches PrintPdf. Each item uses the source name as both key and label, and
        /// PrintPdf passes the chosen name back as PaperSourceName.
        /// </summary>
        private void AddPaperSourceOption(List<Option> pageSettings, GdiPrinterCapabilities capabilities)
        {
            if (capabilities.PaperSources.Count < 2)
            {
                return;
            }

            List<DropdownOptionItem> paperSourceOptions = capabilities.PaperSources
                .Select(s => new DropdownOptionItem(s.Name, s.Name))
                .ToList();
            pageSettings.Add(new DropdownOption(
                OPTION_KEY_PAPER_SOURCE,
                "Papierlade",
                null,
                paperSourceOptions,
                capabilities.DefaultPaperSource
            ));
        }

        private void AddPaperSizeOption(List<Option> pageSettings, GdiPrinterCapabilities capabilities)
        {
            if (capabilities.PaperSizes.Count < 2)
            {
                return;
            }

            List<DropdownOptionItem> paperSizeOptions = capabilities.PaperSizes
                .Select(s => new DropdownOptionItem(s.Name, s.Name))
                .ToList();
            // Ordinal sort, so "A4" comes before "Letter" and any uppercase initial before a
            // lowercase one; paper sources keep the driver's order.
            paperSizeOptions.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));

            pageSettings.Add(new DropdownOption(
                OPTION_KEY_PAPER_SIZE,
                "Papiergrootte",
                null,
                paperSizeOptions,
                capabilities.DefaultPaperSize
            ));
        }

        /// <summary>
        /// Always added, defaulting to landscape only when the capabilities report
        /// DefaultLandscape.
        /// </summary>
        private void AddOrientationOption(List<Option> pageSettings, GdiPrinterCapabilities capabilities)
        {
            List<DropdownOptionItem> orientationOptions =
            [
                new DropdownOptionItem(OPTION_ITEM_PORTRAIT, "Staand"),
                new DropdownOptionItem(OPTION_ITEM_LANDSCAPE, "Liggend"),
            ];
            string defaultOrientation = capabilities.DefaultLandscape ? OPTION_ITEM_LANDSCAPE : OPTION_ITEM_PORTRAIT;
            pageSettings.Add(new DropdownOption(
                OPTION_KEY_ORIENTATION,
                "Orientatie",
                "Staand of liggend afdrukken",
                orientationOptions,
                defaultOrientation
            ));
        }

        /// <summary>
        /// Both loops share the token, and the returned task completes once both have left their
        /// loops after cancellation.
        /// </summary>
        public override Task RunAsync(CancellationToken cancellationToken)
        {
            Task[] tasks =
            [
                ForwardPrintRequestsToPrinter(cancellationToken),
                PollPrintJobStatus(cancellationToken),
            ];

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Handles one request at a time, so documents are spooled one after another. Cancellation
        /// while waiting for a request ends in the outer catch; cancellation during GetStream or
        /// printing lands in the inner catch, marks that request Failed, and the while condition
        /// then ends the loop.
        /// </summary>
        private async Task ForwardPrintRequestsToPrinter(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    PrinterDeviceRequest printRequest = await _printRequests.Reader.ReadAsync(cancellationToken);
                    using IDisposable? scope = Logger.BeginScope(
                        "Device request {RequestId} for plugin '{PluginName}' of type '{PluginTypeName}'",
                        printRequest.RequestId,
                        InstanceName,
                        GetType().FullName!
                    );

                    try
                    {
                        // For example, RequestId 42 gives "RENNETOR_42.pdf", used both as spooler
                        // document name and as dictionary key.
                        string jobName = "RENNETOR_" + printRequest.RequestId + ".pdf";
                        Stream stream = await printRequest.DocumentSource.GetStream(cancellationToken);
                        PrintPdf(printRequest.Device.DeviceId, jobName, printRequest.NumCopies, printRequest.PageSettings, stream);
                        // Tracked only after PrintPdf has spooled the whole document; no
                        // InProgress status is sent here, and the poller's first pass reports it.
                        _ = _printJobs.TryAdd(jobName, new PrintJob(jobName, printRequest));
                    }
                    catch (GdiPrintException ex)
                    {
                        Logger.LogError(ex, "Print error: {Message}", ex.Message);
                        // For example, a message "X" with suggestion "Y" is reported as "X Y".
                        string statusMessage = ex.Suggestion == null ? ex.Message : ex.Message + " " + ex.Suggestion;
                        printRequest.DeviceManager.UpdateDeviceRequestStatus(printRequest, DeviceRequestStatus.Failed, statusMessage);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Error while sending PDF to printer: {Message}", ex.Message);
                        // ToString includes the exception type and stack trace in the status
                        // message.
                        printRequest.DeviceManager.UpdateDeviceRequestStatus(printRequest, DeviceRequestStatus.Failed, ex.ToString());
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Groups the tracked jobs per printer so each spooler queue is enumerated once per pass.
        /// The enumerated Values is a snapshot, so removing jobs during the loop is allowed.
        /// </summary>
        private async Task PollPrintJobStatus(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (IGrouping<string, PrintJob> group in _printJobs.Values.GroupBy(j => j.Request.Device.DeviceId))
                {
                    IReadOnlyList<GdiPrintJobStatus> statusList;
                    try
                    {
                        statusList = GdiPrinter.EnumPrintJobs(group.Key);
                    }
                    catch (GdiPrintException ex)
                    {
                        Logger.LogWarning(
                            ex,
                            "Failed to enumerate print jobs for printer '{Printer}': {Message}",
                            group.Key,
                            ex.Message
                        );
                        // Jobs of this printer stay tracked and are checked again on the next
                        // pass.
                        continue;
                    }

                    foreach (PrintJob connectorJob in group)
                    {
                        // Matched by document name; if several queue entries share it, the first
                        // one is used.
                        GdiPrintJobStatus? status = statusList.FirstOrDefault(q => q.DocumentName == connectorJob.Name);
                        // The job is in the queue from StartDoc on, before it is tracked, so a job
                        // that is not listed has been printed and removed by the spooler since the
                        // last poll.
                        if (status == null)
                        {
                            _ = _printJobs.TryRemove(connectorJob.Name, out _);
                            connectorJob.Request.DeviceManager.UpdateDeviceRequestStatus(connectorJob.Request, DeviceRequestStatus.Completed, null);
                            continue;
                        }

                        DeviceRequestStatus requestStatus;
                        string? requestStatusMessage;
                        if (status.IsCompleted)
                        {
                            // A finished job is removed so it is reported only once, as Failed
                            // when the spooler flags an error and otherwise Completed.
                            requestStatus = status.IsInError ? DeviceRequestStatus.Failed : DeviceRequestStatus.Completed;
                            _ = _printJobs.TryRemove(connectorJob.Name, out _);
                        }
                        else
                        {
                            requestStatus = DeviceRequestStatus.InProgress;
                        }

                        // For example "Printed 3 / 10 pages"; when the job is not printing the
                        // message is null, which clears earlier progress text.
                        requestStatusMessage = status.IsPrinting ? $"Printed {status.PagesPrinted} / {status.TotalPages} pages" : null;

                        // Compared with the request's current status and message so that the
                        // device manager is called only on a change, not every two seconds.
                        if (requestStatus != connectorJob.Request.Status || requestStatusMessage != connectorJob.Request.StatusMessage)
                        {
                            connectorJob.Request.DeviceManager.UpdateDeviceRequestStatus(
                                connectorJob.Request,
                                requestStatus,
                                requestStatusMessage
                            );
                        }
                    }
                }

                try
                {
                    // Cancellation during the wait throws and ends the loop here.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Loads the whole PDF with PDFium, builds GDI settings from the request's page settings,
        /// then opens one GDI job and renders each page into it. Missing keys keep the
        /// GdiPrintSettings defaults. A JSON value of the wrong kind makes GetBoolean or GetString
        /// throw, which the forwarder reports as Failed with the exception text.
        /// </summary>
        private static void PrintPdf(
            string printerName,
            string documentName,
            int numCopies,
            IReadOnlyDictionary<string, JsonElement>? pageSettings,
            Stream pdfStream)
        {
            using PdfDocument document = PdfDocument.LoadFromStream(pdfStream);

            GdiPrintSettings settings = new() { Copies = numCopies };
            if (pageSettings != null)
            {
                if (pageSettings.TryGetValue(OPTION_KEY_COLOR, out JsonElement colorValue))
                {
                    settings.Color = colorValue.GetBoolean();
                }
                if (pageSettings.TryGetValue(OPTION_KEY_DUPLEX, out JsonElement duplexValue))
                {
                    settings.Duplex = ParseDuplex(duplexValue.GetString());
                }
                if (pageSettings.TryGetValue(OPTION_KEY_PAPER_SOURCE, out JsonElement paperSourceValue))
                {
                    settings.PaperSourceName = paperSourceValue.GetString();
                }
                if (pageSettings.TryGetValue(OPTION_KEY_PAPER_SIZE, out JsonElement paperSizeValue))
                {
                    settings.PaperSizeName = paperSizeValue.GetString();
                }
                if (pageSettings.TryGetValue(OPTION_KEY_ORIENTATION, out JsonElement orientationValue))
                {
                    settings.Landscape = orientationValue.GetString() == OPTION_ITEM_LANDSCAPE;
                }
            }

            // The pages are listed before the GDI job is opened.
            List<PdfPage> pages = document.Pages.ToList();
            using GdiPrintJob printJob = new(printerName, documentName, settings);
            foreach (PdfPage page in pages)
            {
                // The callback gets the device context and bounds of one printed page, and the PDF
                // page is drawn into that bounds rectangle.
                printJob.PrintPage((hdc, bounds) =>
                {
                    RenderingFlags renderingFlags = RenderingFlags.Printing;
                    // Uses the job's Color value rather than the requested setting, adding
                    // grayscale rendering when the job prints monochrome.
                    if (!printJob.Color)
                    {
                        renderingFlags |= RenderingFlags.Grayscale;
                    }

                    page.Render(
                        hdc,
                        (bounds.Left, bounds.Top, bounds.Width, bounds.Height),
                        PageOrientations.Normal,
                        renderingFlags
                    );
                });
            }
        }

        /// <summary>
        /// Null or any other value throws ArgumentOutOfRangeException, so the request fails instead
        /// of printing with a default.
        /// </summary>
        private static GdiDuplexMode ParseDuplex(string? value)
        {
            return value switch
            {
                OPTION_ITEM_SIMPLEX => GdiDuplexMode.Simplex,
                OPTION_ITEM_HORIZONTAL => GdiDuplexMode.Horizontal,
                OPTION_ITEM_VERTICAL => GdiDuplexMode.Vertical,
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown duplex setting"),
            };
        }

        public override IEnumerable<IDevice> GetDevices() => _printerDevices;

        /// <summary>
        /// Never blocks: requests that are not printer requests, or that target a device from
        /// another plugin, are Rejected; otherwise the request is queued and marked Accepted, or
        /// marked Failed when the channel is full. Accepted means queued, not yet printed.
        /// </summary>
        public override void SubmitDeviceRequest(DeviceRequest request)
        {
            using IDisposable? scope = Logger.BeginScope("Plugin '{PluginName}' of type '{PluginTypeName}'", InstanceName, GetType().FullName!);

            if (request is not PrinterDeviceRequest printerRequest)
            {
                Logger.LogError("Plugin only accepts printer requests");
                request.DeviceManager.UpdateDeviceRequestStatus(request, DeviceRequestStatus.Rejected, null);
                return;
            }

            // Contains uses default equality, and WindowsPrinterDevice does not override Equals,
            // so the request must carry the same instance that GetDevices returned.
            if (!_printerDevices.Contains<IDevice>(printerRequest.Device))
            {
                Logger.LogError("Device '{Device}' is not managed by plugin", printerRequest.Device.DeviceId);
                request.DeviceManager.UpdateDeviceRequestStatus(request, DeviceRequestStatus.Rejected, null);
                return;
            }

            if (_printRequests.Writer.TryWrite(printerRequest))
            {
                Logger.LogDebug("Request written to queue");
                request.DeviceManager.UpdateDeviceRequestStatus(request, DeviceRequestStatus.Accepted, null);
            }
            else
            {
                Logger.LogError("Failed to write device request to queue");
                request.DeviceManager.UpdateDeviceRequestStatus(request, DeviceRequestStatus.Failed, null);
            }
        }

        /// <summary>
        /// A null configuration gives null != true, which is true; a configuration with an entry
        /// named after this type gives true != true, which is false.
        /// </summary>
        public static bool CanInstantiate(ConnectorConfiguration? configuration) =>
            configuration?.PluginEntries.Any(entry => entry.Name == typeof(WindowsPrintersPlugin).FullName) != true;
    }

    /// <summary>
    /// Pairs the spooler document name with the request whose status the poller updates.
    /// </summary>
    internal class PrintJob
    {
        public PrintJob(string name, PrinterDeviceRequest request)
        {
            Name = name;
            Request = request;
        }

        public string Name { get; }
        public PrinterDeviceRequest Request { get; }
    }
}
