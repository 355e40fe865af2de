namespace RENNETOR.Common.Devices;

/// <summary>
/// Source of the document data for a printer device request.
/// </summary>
public interface IPrintDocumentSource
{
    /// <summary>
    /// Gets a stream containing the document data.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
    /// <returns>A stream with the document data.</returns>
    Task<Stream> GetStream(CancellationToken cancellationToken);
}
