#region Using directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace PInvoke
{
	/// <summary>
	/// The Windows GDI and memory calls and the PDFium calls that the decoders make.
	/// </summary>
	public static unsafe class NativeMethods
	{
		#region gdi32
		/// <summary>
		/// With IntPtr.Zero this gives a memory DC compatible with the screen. A bitmap must be
		/// selected into it before anything is drawn.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
		[DllImport("gdi32.dll")]
		public static extern bool DeleteDC(IntPtr hdc);
		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateDIBSection(IntPtr hdc, byte[] pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
		#endregion
		#region kernel32
		[DllImport("kernel32.dll")]
		public static extern IntPtr GlobalAlloc(uint uFlags, uint dwBytes);
		[DllImport("kernel32.dll")]
		public static extern IntPtr GlobalLock(IntPtr hMem);
		/// <summary>
		/// Maps a pointer from GlobalLock back to its handle, for unlocking and freeing.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern IntPtr GlobalHandle(void* pMem);
		[DllImport("kernel32.dll")]
		public static extern bool GlobalUnlock(IntPtr hMem);
		[DllImport("kernel32.dll")]
		public static extern IntPtr GlobalFree(IntPtr hMem);
		#endregion
		#region pdfium
		/// <summary>
		/// Must run before any other FPDF call. FPDF_DestroyLibrary comes only after every page and
		/// document is closed.
		/// </summary>
		[DllImport("pdfium")]
		public static extern void FPDF_InitLibrary();
		[DllImport("pdfium")]
		public static extern void FPDF_DestroyLibrary();
		/// <summary>
		/// The password is a null-terminated byte string. A zero return means the document did not
		/// open.
		/// </summary>
		[DllImport("pdfium")]
		public static extern IntPtr FPDF_LoadCustomDocument(IntPtr pFileAccess, byte* password);
		[DllImport("pdfium")]
		public static extern int FPDF_GetPageCount(IntPtr document);
		[DllImport("pdfium")]
		public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
		/// <summary>
		/// Sizes are in points of 1/72 inch, so 200 points at 144 dpi gives 400 pixels.
		/// </summary>
		[DllImport("pdfium")]
		public static extern double FPDF_GetPageWidth(IntPtr page);
		[DllImport("pdfium")]
		public static extern double FPDF_GetPageHeight(IntPtr page);
		[DllImport("pdfium")]
		public static extern void FPDF_ClosePage(IntPtr page);
		[DllImport("pdfium")]
		public static extern void FPDF_CloseDocument(IntPtr document);
		[DllImport("pdfium")]
		public static extern void FPDF_RenderPage(IntPtr hdc, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
		#endregion
	}
}
