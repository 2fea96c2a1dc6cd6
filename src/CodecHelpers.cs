#region Using directives

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

#endregion

namespace DRARITEC.ImageMan.Codecs
{
	internal static class CodecHelpers
	{
		/// <summary>
		/// Writes the text, formatted with the library's version, in black across the middle of the
		/// image. It is drawn on a bitmap first, so that indexed images take it as well.
		/// </summary>
		public static void WatermarkImage(ImImage image, string format)
		{
			string text = string.Format(format, typeof(CodecHelpers).Assembly.GetName().Version);
			int[] pixels = new int[image.Width * image.Height];
			using(Bitmap bitmap = new Bitmap(image.Width, image.Height))
			{
				using(Graphics graphics = Graphics.FromImage(bitmap))
				using(Font font = new Font(FontFamily.GenericSansSerif, 100f, GraphicsUnit.Pixel))
				{
					// Scaled so that the text spans nine tenths of the width.
					float scale = image.Width * 0.9f / graphics.MeasureString(text, font).Width;
					using(Font scaled = new Font(FontFamily.GenericSansSerif, 100f * scale, GraphicsUnit.Pixel))
					using(StringFormat centered = new StringFormat())
					{
						centered.Alignment = StringAlignment.Center;
						centered.LineAlignment = StringAlignment.Center;
						graphics.Clear(Color.White);
						graphics.DrawString(text, scaled, Brushes.Black, new RectangleF(0, 0, image.Width, image.Height), centered);
					}
				}
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
				for(int y = 0; y < image.Height; y++)
					Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width, image.Width);
				bitmap.UnlockBits(data);
			}
			int black = image.ValueOf(Color.Black);
			for(int y = 0; y < image.Height; y++)
				for(int x = 0; x < image.Width; x++)
					if((pixels[y * image.Width + x] & 0xFF) < 128)
						image.SetValue(x, y, black);
		}
	}
}
