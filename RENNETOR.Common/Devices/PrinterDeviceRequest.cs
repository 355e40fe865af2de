using System.Text.Json;
using RENNETOR.Common.Messages;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Represents a request to be sent to an printer device.
/// </summary>
public class PrinterDeviceRequest : DeviceRequest
{
    /// <summary>
    /// Document source of the request.
    /// </summary>
    public IPrintDocumentSource DocumentSource { get; }
    
    /// <summary>
    /// Page setting to use for printing.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? PageSettings { get; }
    
    /// <summary>
    /// Number of copies to print.
    /// </summary>
    public int NumCopies { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PrinterDeviceRequest"/> class with the specified parameters.
    /// </summary>
    /// <param name="deviceManager">The device manager that will handle this request.</param>
    /// <param name="device">The target device for the request.</param>
    /// <param name="requestId">The unique identifier for this device request.</param>
    /// <param name="message">The underlying device request message.</param>
    /// <exception cref="ArgumentException">Thrown when the device is not a Printer device type or has invalid payload.</exception>
    public PrinterDeviceRequest(IDeviceManager deviceManager, IDevice device, string requestId,
        DeviceRequestMessage message)
        : base(deviceManager, device, requestId, message)
    {
        // The type check runs before any payload parsing, so a mismatched device fails fast with
        // the device parameter named rather than a payload error.
        if (device.DeviceType != DeviceType.Printer)
            throw new ArgumentException("Cannot create a PrinterDeviceRequest for a Device of a non-printer DeviceType",
                nameof(device));

        // Determine type of document source
        if (message.Payload.TryGetValue("base64", out var base64Element))
        {
            if (base64Element.ValueKind != JsonValueKind.String)
                throw new ArgumentException("Printer device request 'base64' field must be a string", nameof(message));

            // Decoding happens here in the constructor, so malformed Base64 throws FormatException
            // while the request is being built, not when printing starts.
            DocumentSource = new Base64PrintDocumentSource(base64Element.GetString()!);
        }
        else if (message.Payload.TryGetValue("url", out var urlElement))
        {
            if (urlElement.ValueKind != JsonValueKind.String)
                throw new ArgumentException("Printer device request 'url' field must be a string", nameof(message));

            // The URL is only stored now; no download happens until GetStream is called, and it
            // uses the API client of the device's own plugin state.
            DocumentSource = new RetailApiPrintDocumentSource(device.Plugin.ConnectorState.ApiClient,
                urlElement.GetString()!);
        }
        else
        {
            throw new ArgumentException("Printer device request has no field specifying the document to print", nameof(message));  
        }
        
        // Parse pageSettings, if present
        if (message.Payload.TryGetValue("pageSettings", out var pageSettingsElement))
        {
            // An explicit JSON null is accepted and leaves PageSettings null, the same as omitting
            // the field.
            if (pageSettingsElement.ValueKind != JsonValueKind.Object && pageSettingsElement.ValueKind != JsonValueKind.Null)
                throw new ArgumentException("Printer device request 'pageSettings' field must be an object or null", nameof(message));

            if (pageSettingsElement.ValueKind != JsonValueKind.Null)
            {
                // Values are kept as JsonElement so each printer can interpret its own settings; a
                // duplicate property name in the object makes ToDictionary throw.
                PageSettings = pageSettingsElement.EnumerateObject()
                    .ToDictionary(property => property.Name, property => property.Value);
            }
        }
        
        // Parse numCopies, if present
        if (message.Payload.TryGetValue("numCopies", out var numCopiesElement))
        {
            // Only the JSON kind is checked here; a fractional or out-of-range number such as 1.5
            // passes this test and then GetInt32 throws FormatException.
            if (numCopiesElement.ValueKind != JsonValueKind.Number)
                throw new ArgumentException("Printer device request 'numCopies' field must be an integer", nameof(message));
            
            NumCopies = numCopiesElement.GetInt32();
        }
        else
        {
            // A missing "numCopies" means one copy. Zero or negative values are not rejected here.
            NumCopies = 1;
        }
    }
}

/// <summary>
/// Print document source that gets document data from Base64-encoded data.
/// </summary>
internal class Base64PrintDocumentSource : IPrintDocumentSource
{
    private readonly byte[] _data;
    
    public Base64PrintDocumentSource(string base64Data)
    {
        // The whole document is held in memory for the request's lifetime, roughly three quarters
        // of the Base64 text length.
        _data = Convert.FromBase64String(base64Data);
    }

    public Task<Stream> GetStream(CancellationToken cancellationToken)
    {
        // Each call wraps the same buffer in a fresh stream starting at position zero, so the
        // source can be read more than once.
        return Task.FromResult<Stream>(new MemoryStream(_data));
    }
}

/// <summary>
/// Print document source that gets document data from a RetailAPI asset download link.
/// </summary>
internal class RetailApiPrintDocumentSource : IPrintDocumentSource
{
    private readonly RetailApiClient _apiClient;
    private readonly string _url;
    
    public RetailApiPrintDocumentSource(RetailApiClient apiClient, string url)
    {
        _apiClient = apiClient;
        _url = url;
    }

    public async Task<Stream> GetStream(CancellationToken cancellationToken)
    {
        // Perform HTTP request and return response body stream
        var request = new HttpRequestMessage(HttpMethod.Get, _url);
        // The response object is not disposed here; its lifetime follows the returned content
        // stream, which the caller must dispose.
        var response = await _apiClient.MakeRequestAsync(request, cancellationToken);
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }
}
