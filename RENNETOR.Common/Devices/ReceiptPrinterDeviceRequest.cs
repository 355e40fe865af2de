using System.Text.Json;
using RENNETOR.Common.Messages;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Represents a request to be sent to an receipt printer device.
/// </summary>
public class ReceiptPrinterDeviceRequest : DeviceRequest
{
    /// <summary>
    /// Document source of the request.
    /// </summary>
    public IReceiptDocumentSource DocumentSource { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReceiptPrinterDeviceRequest"/> class with the specified parameters.
    /// </summary>
    /// <param name="deviceManager">The device manager that will handle this request.</param>
    /// <param name="device">The target device for the request.</param>
    /// <param name="requestId">The unique identifier for this device request.</param>
    /// <param name="message">The underlying device request message.</param>
    /// <exception cref="ArgumentException">Thrown when the device is not a Printer device type or has invalid payload.</exception>
    public ReceiptPrinterDeviceRequest(IDeviceManager deviceManager, IDevice device, string requestId,
        DeviceRequestMessage message)
        : base(deviceManager, device, requestId, message)
    {
        // Receipt requests must target a receipt printer; a plain Printer device is rejected even
        // though the payload format matches.
        if (device.DeviceType != DeviceType.ReceiptPrinter)
            throw new ArgumentException("Cannot create a ReceiptPrinterDeviceRequest for a Device of a non-receipt printer DeviceType",
                nameof(device));

        // Determine type of document source
        if (message.Payload.TryGetValue("base64", out var base64Element))
        {
            if (base64Element.ValueKind != JsonValueKind.String)
                throw new ArgumentException("Receipt printer device request 'base64' field must be a string", nameof(message));

            // Invalid Base64 surfaces as FormatException from the constructor rather than as
            // ArgumentException.
            DocumentSource = new Base64ReceiptDocumentSource(base64Element.GetString()!);
        }
        else if (message.Payload.TryGetValue("url", out var urlElement))
        {
            if (urlElement.ValueKind != JsonValueKind.String)
                throw new ArgumentException("Receipt printer device request 'url' field must be a string", nameof(message));

            // Only the URL is captured; the fetch is deferred until GetStream and goes through the
            // owning plugin's API client.
            DocumentSource = new RetailApiReceiptDocumentSource(device.Plugin.ConnectorState.ApiClient,
                urlElement.GetString()!);
        }
        else
        {
            // Unlike printer requests, page settings and copy counts are not read for receipt
            // printers.
            throw new ArgumentException("Receipt printer device request has no field specifying the document to print", nameof(message));  
        }
    }
}

/// <summary>
/// Print document source that gets document data from Base64-encoded data.
/// </summary>
internal class Base64ReceiptDocumentSource : IReceiptDocumentSource
{
    private readonly byte[] _data;
    
    public Base64ReceiptDocumentSource(string base64Data)
    {
        _data = Convert.FromBase64String(base64Data);
    }

    public Task<Stream> GetStream(CancellationToken cancellationToken)
    {
        // A new stream over the shared buffer is returned per call, so repeated reads each start
        // from the beginning.
        return Task.FromResult<Stream>(new MemoryStream(_data));
    }
}

/// <summary>
/// Print document source that gets document data from a RetailAPI asset download link.
/// </summary>
internal class RetailApiReceiptDocumentSource : IReceiptDocumentSource
{
    private readonly RetailApiClient _apiClient;
    private readonly string _url;
    
    public RetailApiReceiptDocumentSource(RetailApiClient apiClient, string url)
    {
        _apiClient = apiClient;
        _url = url;
    }

    public async Task<Stream> GetStream(CancellationToken cancellationToken)
    {
        // Perform HTTP request and return response body stream
        var request = new HttpRequestMessage(HttpMethod.Get, _url);
        // The response is left undisposed so that the returned body stream stays readable;
        // disposing that stream is up to the caller.
        var response = await _apiClient.MakeRequestAsync(request, cancellationToken);
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }
}
