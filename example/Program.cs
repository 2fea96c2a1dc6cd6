#region Using directives

using System;
using System.IO;
using DRARITEC.ImageMan;
using DRARITEC.ImageMan.Codecs;
using DRARITEC.ImageMan.StreamUtils;

#endregion

// Usage: example FILE.pdf [PASSWORD]
// Prints whether the decoder takes the file, its page count, and each page as loaded.
class Program
{
	static void Main(string[] args)
	{
		using(SeekableReadOnlyStream stream = new SeekableReadOnlyStream(File.OpenRead(args[0])))
		using(PdfDecoder decoder = new PdfDecoder())
		{
			// IsImage leaves the stream at its start, so the same stream can be given to the
			// decoder next.
			Console.WriteLine("IsImage: {0}", decoder.IsImage(stream));
			// The password must be set before Pages opens the document. A wrong one throws
			// ImageLoadException there.
			decoder.Password = args.Length > 1 ? args[1] : "";
			decoder.Stream = stream;
			try
			{
				int pages = decoder.Pages;
				Console.WriteLine("Pages: {0}", pages);
				for(int page = 0; page < pages; page++)
				{
					// Pages are numbered from 0.
					decoder.Page = page;
					using(ImImage image = decoder.Load(null))
						Console.WriteLine("Page {0}: {1} x {2}, {3}, {4} x {5} dpi", page, image.Width, image.Height, image.PixelFormat, image.Resolution.X, image.Resolution.Y);
				}
			}
			catch(ImageLoadException e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
}
