#region Using directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace DRARITEC.ImageMan.Codecs
{
	public enum PdfColorDepth
	{
		PdfMono,
		PdfGray,
		PdfRGBA,
		PdfRGBx
	}

	/// <summary>
	/// How one page's image is stored in a PDF that this library family wrote.
	/// </summary>
	internal class PDFColorInformation
	{
		internal PdfColorDepth _pdfColorDepth;
		internal PixelFormat _pdfPixelFormat;
		internal ImPalette _palette;
	}

	/// <summary>
	/// Starts PDFium with the first decoder and ends it with the last.
	/// </summary>
	internal static class PDFDecoderInit
	{
		private static int _count;
		private static readonly object _lock = new object();

		public static void Init()
		{
			lock(_lock)
			{
				if(_count++ == 0)
					global::PInvoke.NativeMethods.FPDF_InitLibrary();
			}
		}

		public static void FreePDF()
		{
			lock(_lock)
			{
				if(--_count == 0)
					global::PInvoke.NativeMethods.FPDF_DestroyLibrary();
			}
		}
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int LoadDataCallBak(IntPtr param, uint position, IntPtr pBuf, uint size);

	/// <summary>
	/// Laid out as PDFium's FPDF_FILEACCESS.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct PDFLoadData
	{
		public int filelen;
		public LoadDataCallBak callback;
		public IntPtr param;
	}
}
