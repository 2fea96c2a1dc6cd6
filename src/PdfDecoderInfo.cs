#region Using directives

using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace DRARITEC.ImageMan.Codecs
{
	public unsafe partial class PdfDecoder
	{
		#region GetImageInfo
		/// <summary>
		/// The current page's size at the DPI, and the pixel format of the color depth. Without a
		/// stream the info stays empty.
		/// </summary>
		public override ImageInfo GetImageInfo()
		{
			ImageInfo retVal = new ImageInfo();
			if(_stream != null && LoadFpdf() && LoadPage())
			{
				retVal.Width = (int)(global::PInvoke.NativeMethods.FPDF_GetPageWidth((IntPtr)_pdfPage) * _dpi / 72);
				retVal.Height = (int)(global::PInvoke.NativeMethods.FPDF_GetPageHeight((IntPtr)_pdfPage) * _dpi / 72);
				if(_colorDepth == PdfColorDepth.PdfRGBA)
					retVal.PixelFormat = PixelFormat.Color24;
				else if(_colorDepth == PdfColorDepth.PdfRGBx)
					retVal.PixelFormat = PixelFormat.Color32;
				else
					retVal.PixelFormat = PixelFormat.Gray4;
			}
			return retVal;
		}
		#endregion
		#region ParseIfImageManPdfFile
		/// <summary>
		/// For a file that this library family wrote, lists how each image object is stored, in file
		/// order, one image a page. For any other file the list is null.
		/// </summary>
		private void ParseIfImageManPdfFile()
		{
			long oldPosition = _stream.Position;
			byte[] data = new byte[_stream.Length];
			_stream.Position = 0;
			_stream.Read(data, 0, data.Length);
			_stream.Position = oldPosition;
			string text = Encoding.GetEncoding(28591).GetString(data);

			_pdfColorInformation = null;
			if(text.IndexOf("ImageMan", StringComparison.Ordinal) < 0)
				return;
			_pdfColorInformation = new ArrayList();
			// Each object's dictionary, up to its stream data.
			foreach(Match obj in Regex.Matches(text, @"\bobj\b(.*?)\b(stream|endobj)\b", RegexOptions.Singleline))
			{
				string dictionary = obj.Groups[1].Value;
				if(!Regex.IsMatch(dictionary, @"/Subtype\s*/Image\b"))
					continue;
				PDFColorInformation info = new PDFColorInformation();
				Match indexed = Regex.Match(dictionary, @"/ColorSpace\s*\[\s*/Indexed\s*/DeviceRGB\s*\d+\s*(<([0-9A-Fa-f\s]*)>)?");
				if(indexed.Success)
				{
					info._pdfColorDepth = PdfColorDepth.PdfRGBx;
					info._pdfPixelFormat = PixelFormat.Color_16Bit;
					if(indexed.Groups[2].Success)
						info._palette = HexPalette(Regex.Replace(indexed.Groups[2].Value, @"\s", ""));
				}
				else if(Regex.IsMatch(dictionary, @"/ColorSpace\s*/DeviceGray"))
				{
					if(Regex.IsMatch(dictionary, @"/BitsPerComponent\s*1\b"))
					{
						info._pdfColorDepth = PdfColorDepth.PdfMono;
						info._pdfPixelFormat = PixelFormat.Mono_2Bit;
					}
					else
					{
						info._pdfColorDepth = PdfColorDepth.PdfGray;
						info._pdfPixelFormat = PixelFormat.Gray4;
						info._palette = new ImPalette(256, PaletteType.PaletteGray);
					}
				}
				else
				{
					info._pdfColorDepth = PdfColorDepth.PdfRGBA;
					info._pdfPixelFormat = PixelFormat.Color24;
				}
				_pdfColorInformation.Add(info);
			}
		}

		private static ImPalette HexPalette(string hex)
		{
			Color[] colors = new Color[hex.Length / 6];
			for(int i = 0; i < colors.Length; i++)
				colors[i] = Color.FromArgb(Convert.ToInt32(hex.Substring(6 * i, 6), 16) | unchecked((int)0xFF000000));
			ImPalette retVal = new ImPalette(colors);
			return retVal;
		}
		#endregion
	}
}
