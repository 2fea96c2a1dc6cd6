#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace DRARITEC.ImageMan
{
	/// <summary>
	/// An image held in a top-down DIB section, with a palette for the indexed formats.
	/// </summary>
	public unsafe class ImImage : IDisposable
	{
		#region Private Member Variables
		private IntPtr _dibSection;
		private byte* _bits;
		private int _stride;
		private int _bitsPerPixel;
		private ImPalette _palette;
		#endregion
		#region Constructor and Dispose
		public ImImage(int width, int height, PixelFormat pixelFormat, Color back, ImPalette palette)
		{
			IntPtr bits;
			int colors = palette == null ? 0 : palette.Count;
			byte[] info = new byte[40 + 4 * colors];

			Width = width;
			Height = height;
			PixelFormat = pixelFormat;
			_palette = palette;
			_bitsPerPixel = (int)pixelFormat;
			_stride = (width * _bitsPerPixel + 31) / 32 * 4;
			// BITMAPINFOHEADER with a negative height for a top-down DIB, then the palette as BGR0.
			BitConverter.GetBytes(40).CopyTo(info, 0);
			BitConverter.GetBytes(width).CopyTo(info, 4);
			BitConverter.GetBytes(-height).CopyTo(info, 8);
			BitConverter.GetBytes((short)1).CopyTo(info, 12);
			BitConverter.GetBytes((short)_bitsPerPixel).CopyTo(info, 14);
			BitConverter.GetBytes(colors).CopyTo(info, 32);
			for(int i = 0; i < colors; i++)
			{
				info[40 + 4 * i] = palette[i].B;
				info[41 + 4 * i] = palette[i].G;
				info[42 + 4 * i] = palette[i].R;
			}
			_dibSection = global::PInvoke.NativeMethods.CreateDIBSection(IntPtr.Zero, info, 0, out bits, IntPtr.Zero, 0);
			_bits = (byte*)bits;

			int value = ValueOf(back);
			for(int y = 0; y < height; y++)
				for(int x = 0; x < width; x++)
					SetValue(x, y, value);
		}

		public ImImage(int width, int height, PixelFormat pixelFormat, Color back)
			: this(width, height, pixelFormat, back, null)
		{
		}

		public void Dispose()
		{
			if(_dibSection != IntPtr.Zero)
				global::PInvoke.NativeMethods.DeleteObject(_dibSection);
			_dibSection = IntPtr.Zero;
		}
		#endregion
		#region Attributes
		public IntPtr DibSection { get { return _dibSection; } }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public PixelFormat PixelFormat { get; private set; }
		public Resolution Resolution { get; set; }
		public object AnnotationMarks { get; set; }
		public object Attributes { get; set; }
		public object Tag { get; set; }
		#endregion
		#region Pixels
		public Color GetPixel(int x, int y)
		{
			int value = GetValue(x, y);
			Color retVal = _palette != null ? _palette[value] : Color.FromArgb(unchecked((int)0xFF000000) | value);
			return retVal;
		}

		/// <summary>
		/// The stored value of a colour: the nearest palette index, or the RGB of a 24 or 32-bit pixel.
		/// </summary>
		internal int ValueOf(Color color)
		{
			int retVal = _palette != null ? _palette.NearestIndex(color) : color.ToArgb() & 0xFFFFFF;
			return retVal;
		}

		internal int GetValue(int x, int y)
		{
			int retVal;
			byte* pixel = _bits + y * _stride + x * _bitsPerPixel / 8;
			if(_bitsPerPixel <= 8)
				retVal = (*pixel >> (8 - _bitsPerPixel - x * _bitsPerPixel % 8)) & ((1 << _bitsPerPixel) - 1);
			else
				retVal = pixel[2] << 16 | pixel[1] << 8 | pixel[0];
			return retVal;
		}

		internal void SetValue(int x, int y, int value)
		{
			byte* pixel = _bits + y * _stride + x * _bitsPerPixel / 8;
			if(_bitsPerPixel <= 8)
			{
				int shift = 8 - _bitsPerPixel - x * _bitsPerPixel % 8;
				*pixel = (byte)(*pixel & ~(((1 << _bitsPerPixel) - 1) << shift) | value << shift);
			}
			else
			{
				pixel[0] = (byte)value;
				pixel[1] = (byte)(value >> 8);
				pixel[2] = (byte)(value >> 16);
			}
		}
		#endregion
		#region Conversions
		/// <summary>
		/// A new 1-bit image, each pixel the nearer of black and white. No dithering is done.
		/// </summary>
		public ImImage ConvertToBlackAndWhite(bool dither, object reserved1, object reserved2)
		{
			ImImage retVal = ConvertTo(PixelFormat.Mono_2Bit, new ImPalette(2, PaletteType.PaletteGray));
			return retVal;
		}

		/// <summary>
		/// A new indexed image of the given number of colours, each pixel the nearest entry of the
		/// palette, or, without one, of this image's most frequent colours. No dithering is done.
		/// </summary>
		public ImImage ConvertMappedColorToMappedColor(int colors, bool dither, ImPalette palette, object reserved1, object reserved2)
		{
			if(palette == null)
				palette = MostFrequentColors(colors);
			ImImage retVal = ConvertTo(colors <= 2 ? PixelFormat.Mono_2Bit : colors <= 16 ? PixelFormat.Color_16Bit : PixelFormat.Gray4, palette);
			return retVal;
		}

		private ImImage ConvertTo(PixelFormat pixelFormat, ImPalette palette)
		{
			ImImage retVal = new ImImage(Width, Height, pixelFormat, Color.White, palette);
			Dictionary<int, int> nearest = new Dictionary<int, int>();
			for(int y = 0; y < Height; y++)
			{
				for(int x = 0; x < Width; x++)
				{
					int argb = GetPixel(x, y).ToArgb();
					int index;
					if(!nearest.TryGetValue(argb, out index))
					{
						index = palette.NearestIndex(Color.FromArgb(argb));
						nearest[argb] = index;
					}
					retVal.SetValue(x, y, index);
				}
			}
			return retVal;
		}

		private ImPalette MostFrequentColors(int count)
		{
			Dictionary<int, int> counts = new Dictionary<int, int>();
			for(int y = 0; y < Height; y++)
			{
				for(int x = 0; x < Width; x++)
				{
					int seen;
					int argb = GetPixel(x, y).ToArgb();
					counts.TryGetValue(argb, out seen);
					counts[argb] = seen + 1;
				}
			}
			List<KeyValuePair<int, int>> byCount = new List<KeyValuePair<int, int>>(counts);
			byCount.Sort((a, b) => b.Value.CompareTo(a.Value));
			Color[] colors = new Color[Math.Min(count, byCount.Count)];
			for(int i = 0; i < colors.Length; i++)
				colors[i] = Color.FromArgb(byCount[i].Key);
			ImPalette retVal = new ImPalette(colors);
			return retVal;
		}
		#endregion
	}
}
