// Stand-in for the PDFiumSharp wrapper, which the package registry does not serve: only the members
// that the Windows printers plugin calls, over the PDFium library of the bblanchon.PDFium packages.
using System.Runtime.InteropServices;

namespace PDFiumSharp;

/// <summary>
/// A PDF document loaded into PDFium; its bytes stay pinned until it is disposed.
/// </summary>
public sealed class PdfDocument : IDisposable
{
	private readonly IntPtr _document;
	private GCHandle _data;

	static PdfDocument() => Native.FPDF_InitLibrary();

	private PdfDocument(byte[] data)
	{
		_data = GCHandle.Alloc(data, GCHandleType.Pinned);
		_document = Native.FPDF_LoadMemDocument(_data.AddrOfPinnedObject(), data.Length, null);
		if (_document == IntPtr.Zero)
		{
			_data.Free();
			GC.SuppressFinalize(this);
			throw new IOException($"PDFium could not load the document (error {Native.FPDF_GetLastError()})");
		}

		Pages = Enumerable.Range(0, Native.FPDF_GetPageCount(_document))
			.Select(index => new PdfPage(this, Native.FPDF_LoadPage(_document, index)))
			.ToList();
	}

	~PdfDocument() => Dispose();

	/// <summary>
	/// Closes the pages and the document in PDFium and unpins the document's bytes.
	/// </summary>
	public void Dispose()
	{
		foreach (var page in Pages)
			Native.FPDF_ClosePage(page.Handle);
		Native.FPDF_CloseDocument(_document);
		_data.Free();
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The document's pages, in order.
	/// </summary>
	public IReadOnlyList<PdfPage> Pages { get; }

	/// <summary>
	/// Reads the whole stream and loads it as a PDF document.
	/// </summary>
	public static PdfDocument LoadFromStream(Stream stream)
	{
		using var buffer = new MemoryStream();
		stream.CopyTo(buffer);
		return new PdfDocument(buffer.ToArray());
	}
}

/// <summary>
/// One page of a <see cref="PdfDocument"/>, which it keeps alive.
/// </summary>
public sealed class PdfPage
{
	private readonly PdfDocument _document;

	internal PdfPage(PdfDocument document, IntPtr handle)
	{
		_document = document;
		Handle = handle;
	}

	internal IntPtr Handle { get; }

	/// <summary>
	/// Renders the page into the rectangle of a Windows device context (PDFium's FPDF_RenderPage,
	/// which only its Windows build has).
	/// </summary>
	public void Render(IntPtr hdc, (int left, int top, int width, int height) rectangle, PageOrientations orientation, RenderingFlags flags)
	{
		Native.FPDF_RenderPage(hdc, Handle, rectangle.left, rectangle.top, rectangle.width, rectangle.height, (int)orientation, (int)flags);
		GC.KeepAlive(_document);
	}
}

/// <summary>
/// Rotation of a rendered page, as PDFium counts it.
/// </summary>
public enum PageOrientations
{
	Normal = 0,
}

/// <summary>
/// PDFium's FPDF_RENDER flags.
/// </summary>
[Flags]
public enum RenderingFlags
{
	None = 0,
	Grayscale = 0x08,
	Printing = 0x800,
}

internal static class Native
{
	[DllImport("pdfium")]
	public static extern void FPDF_InitLibrary();

	[DllImport("pdfium")]
	public static extern IntPtr FPDF_LoadMemDocument(IntPtr dataBuf, int size, string? password);

	[DllImport("pdfium")]
	public static extern uint FPDF_GetLastError();

	[DllImport("pdfium")]
	public static extern int FPDF_GetPageCount(IntPtr document);

	[DllImport("pdfium")]
	public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

	[DllImport("pdfium")]
	public static extern void FPDF_ClosePage(IntPtr page);

	[DllImport("pdfium")]
	public static extern void FPDF_CloseDocument(IntPtr document);

	[DllImport("pdfium")]
	public static extern void FPDF_RenderPage(IntPtr hdc, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
}
