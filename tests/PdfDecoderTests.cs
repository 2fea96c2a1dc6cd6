#region Using directives

using System;
using System.Drawing;
using System.IO;
using System.Text;
using DRARITEC.ImageMan;
using DRARITEC.ImageMan.Codecs;
using DRARITEC.ImageMan.StreamUtils;
using Xunit;

#endregion

public class PdfDecoderTests
{
	#region Helpers
	/// <summary>
	/// Fills x 0-50, y 50-100 in blue, measured from the bottom-left origin. On the 200x100 page
	/// this is the top-left 50x50 pixels at 72 dpi and 100x100 at 144 dpi.
	/// </summary>
	private const string Blue = "0 0 1 rg 0 50 50 50 re f";
	/// <summary>
	/// The Info entry these tests use as the marker for the original-depth path.
	/// </summary>
	private const string ImageMan = "/Info << /Producer (ImageMan) >>";

	/// <summary>
	/// Writes a PDF as text. Each page is "width height|content", optionally followed by
	/// "|image dictionary entries|hex data" for the image /Im that the content draws.
	/// </summary>
	private static SeekableReadOnlyStream Pdf(string trailer, params string[] pages)
	{
		StringBuilder pdf = new StringBuilder("%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
		string kids = "";
		for(int i = 0; i < pages.Length; i++)
		{
			string[] part = pages[i].Split('|');
			// Objects 1 and 2 are the catalog and page tree. Page i takes n, n+1 and n+2 for page,
			// content and image, so page 0 uses 3-5 and page 1 uses 6-8.
			int n = 3 + 3 * i;
			kids += n + " 0 R ";
			pdf.AppendFormat("{0} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 {1}] /Contents {2} 0 R /Resources << /XObject << /Im {3} 0 R >> >> >> endobj\n", n, part[0], n + 1, n + 2);
			pdf.AppendFormat("{0} 0 obj << /Length {1} >> stream\n{2}\nendstream endobj\n", n + 1, part[1].Length, part[1]);
			if(part.Length > 2)
				pdf.AppendFormat("{0} 0 obj << /Type /XObject /Subtype /Image {1} /Filter /ASCIIHexDecode /Length {2} >> stream\n{3}>\nendstream endobj\n", n + 2, part[2], part[3].Length + 1, part[3]);
		}
		pdf.AppendFormat("2 0 obj << /Type /Pages /Kids [{0}] /Count {1} >> endobj\ntrailer << /Root 1 0 R {2}>>\n%%EOF\n", kids, pages.Length, trailer);
		return new SeekableReadOnlyStream(new MemoryStream(Encoding.ASCII.GetBytes(pdf.ToString())));
	}

	/// <summary>
	/// Three pages, each filled by one 2x2 image: 1-bit, 8-bit gray and 4-bit indexed.
	/// </summary>
	private static SeekableReadOnlyStream ImagePdf(string trailer)
	{
		// cm scales the image's unit square to the whole page, so each of the 2x2 pixels covers a
		// 100x100 quadrant at 72 dpi.
		string page = "200 200|200 0 0 200 0 0 cm /Im Do|/Width 2 /Height 2 /BitsPerComponent ";
		// Rows pad to a whole byte, so 40 gives black then white and 80 gives white then black.
		// The indexed bytes 01 23 pick red, lime, blue and yellow.
		return Pdf(trailer,
			page + "1 /ColorSpace /DeviceGray|4080",
			page + "8 /ColorSpace /DeviceGray|4080C0FF",
			page + "4 /ColorSpace [/Indexed /DeviceRGB 3 <FF0000 00FF00 0000FF FFFF00>]|0123");
	}

	private static ImImage Load(PdfDecoder decoder, SeekableReadOnlyStream stream, int page)
	{
		decoder.Stream = stream;
		Assert.True(decoder.Pages > page);
		decoder.Page = page;
		return decoder.Load(null);
	}
	#endregion

	[Fact]
	public void IsImage_FindsPdfIdInFirst250BytesAndKeepsPosition()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			// The id starts at offset 246 and ends at byte 250. One more space pushes it past the
			// first 250 bytes.
			SeekableReadOnlyStream stream = new SeekableReadOnlyStream(new MemoryStream(Encoding.ASCII.GetBytes(new string(' ', 246) + "%PDF-1.4")));
			Assert.True(decoder.IsImage(stream));
			Assert.Equal(0, stream.Position);
			Assert.False(decoder.IsImage(new SeekableReadOnlyStream(new MemoryStream(Encoding.ASCII.GetBytes(new string(' ', 247) + "%PDF-1.4")))));
			Assert.EndsWith("|*.pdf", decoder.FilterString);
		}
	}

	[Fact]
	public void Pages_CountsEachNewStream()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			// With no stream the count is zero.
			Assert.Equal(0, decoder.Pages);
			decoder.Stream = Pdf("", "100 100|", "100 100|");
			Assert.Equal(2, decoder.Pages);
			decoder.Stream = Pdf("", "100 100|");
			Assert.Equal(1, decoder.Pages);
		}
	}

	[Fact]
	public void Load_RendersPageAtDpiAndColorDepth()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			decoder.DPI = 72;
			decoder.ColorDepth = PdfColorDepth.PdfRGBA;
			ImImage image = Load(decoder, Pdf("", "300 300|", "200 100|" + Blue), 1);
			Assert.Equal(new[] { 200, 100, 72 }, new[] { image.Width, image.Height, image.Resolution.X });
			Assert.Equal(PixelFormat.Color24, image.PixelFormat);
			Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(25, 25).ToArgb());
			Assert.Equal(Color.White.ToArgb(), image.GetPixel(175, 10).ToArgb());

			// Load reuses the stream and page already set. Doubling DPI turns 200x100 into
			// 400x200.
			decoder.DPI = 144;
			decoder.ColorDepth = PdfColorDepth.PdfRGBx;
			image = decoder.Load(null);
			Assert.Equal(new[] { 400, 200 }, new[] { image.Width, image.Height });
			Assert.Equal(PixelFormat.Color32, image.PixelFormat);
			Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(50, 50).ToArgb());

			decoder.ColorDepth = PdfColorDepth.PdfMono;
			image = decoder.Load(null);
			Assert.Equal(PixelFormat.Gray4, image.PixelFormat);
			// Mono renders the blue as a dark gray with equal channels.
			Assert.InRange(image.GetPixel(50, 50).R, 1, 100);
			Assert.Equal(image.GetPixel(50, 50).R, image.GetPixel(50, 50).B);
		}
	}

	[Fact]
	public void Password_OpensEncryptedFileAndWrongOneFails()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			decoder.Password = "secret";
			decoder.ColorDepth = PdfColorDepth.PdfRGBA;
			ImImage image = Load(decoder, new SeekableReadOnlyStream(File.OpenRead("data/encrypted.pdf")), 0);
			Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(200, 100).ToArgb());

			decoder.Password = "wrong";
			decoder.Stream = new SeekableReadOnlyStream(File.OpenRead("data/encrypted.pdf"));
			// A wrong password fails as soon as Pages opens the document.
			Assert.Equal("Error loading pdf file.", Assert.Throws<ImageLoadException>(() => decoder.Pages).Message);
		}
	}

	[Fact]
	public void Load_ErrorPaths()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			Assert.Throws<InvalidOperationException>(() => decoder.Load(null));
			decoder.Stream = Pdf("", "100 100|");
			Assert.Equal(1, decoder.Pages);
			// Page is not checked when set. The failure comes at Load, and the message names the
			// page.
			decoder.Page = 5;
			Assert.Equal("Unable to load pdf Page 5.", Assert.Throws<ImageLoadException>(() => decoder.Load(null)).Message);
			decoder.Stream = new SeekableReadOnlyStream(new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 damaged")));
			Assert.Equal("Error loading pdf file.", Assert.Throws<ImageLoadException>(() => decoder.Load(null)).Message);
		}
	}

	[Fact]
	public void Clone_CarriesColorDepthDpiAndPassword()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			decoder.ColorDepth = PdfColorDepth.PdfRGBx;
			decoder.DPI = 300;
			decoder.Password = "secret";
			decoder.LoadImImageAtOriginalColorDepth = false;
			decoder.Stream = Pdf("", "100 100|");
			using(PdfDecoder clone = (PdfDecoder)decoder.Clone())
			{
				Assert.Equal(PdfColorDepth.PdfRGBx, clone.ColorDepth);
				Assert.Equal(300, clone.DPI);
				Assert.Equal("secret", clone.Password);
				// The original-depth switch is back on in the clone, and the stream is not
				// carried.
				Assert.True(clone.LoadImImageAtOriginalColorDepth);
				Assert.Null(clone.Stream);
			}
		}
	}

	[Theory]
	[InlineData("")]
	[InlineData("any")]
	public void Load_ImageManFileComesBackAtOriginalDepth(string password)
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			decoder.Password = password;
			decoder.DPI = 72;
			ImImage image = Load(decoder, ImagePdf(ImageMan), 0);
			Assert.Equal(PixelFormat.Mono_2Bit, image.PixelFormat);
			Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }, new[] { image.GetPixel(50, 40).ToArgb(), image.GetPixel(150, 40).ToArgb() });

			decoder.Page = 1;
			image = decoder.Load(null);
			Assert.Equal(PixelFormat.Gray4, image.PixelFormat);
			Assert.Equal(0x40, image.GetPixel(50, 40).R);

			decoder.Page = 2;
			image = decoder.Load(null);
			Assert.Equal(PixelFormat.Color_16Bit, image.PixelFormat);
			Assert.Equal(new[] { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Yellow.ToArgb() },
				new[] { image.GetPixel(50, 40).ToArgb(), image.GetPixel(150, 40).ToArgb(), image.GetPixel(150, 160).ToArgb() });
		}
	}

	[Fact]
	public void Load_TakesGenericPathWithoutMarkerOrWhenTurnedOff()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			// Without the marker, or with the switch off, the indexed page is rendered instead, so
			// it comes back as Gray4 rather than Color_16Bit.
			Assert.Equal(PixelFormat.Gray4, Load(decoder, ImagePdf(""), 2).PixelFormat);
			decoder.LoadImImageAtOriginalColorDepth = false;
			Assert.Equal(PixelFormat.Gray4, Load(decoder, ImagePdf(ImageMan), 2).PixelFormat);
		}
	}

	[Fact]
	public void Load_WatermarksUnlicensedImage()
	{
		using(PdfDecoder decoder = new PdfDecoder())
		{
			ImImage image = Load(decoder, Pdf("", "300 100|"), 0);
			int dark = 0;
			for(int y = 0; y < image.Height; y++)
				for(int x = 0; x < image.Width; x++)
					if(image.GetPixel(x, y).R < 128)
						dark++;
			// A blank page must come back with at least 200 dark watermark pixels, and no more
			// than a tenth of the image.
			Assert.InRange(dark, 200, image.Width * image.Height / 10);
		}
	}
}
