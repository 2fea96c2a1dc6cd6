#region Using directives

using System;
using System.Drawing;

#endregion

namespace DRARITEC.ImageMan
{
	/// <summary>
	/// Pixel formats, each valued at its bits per pixel. Gray4 is 8 bits with a 256-gray palette.
	/// </summary>
	public enum PixelFormat
	{
		Mono_2Bit = 1,
		Color_16Bit = 4,
		Gray4 = 8,
		Color24 = 24,
		Color32 = 32
	}

	public enum PaletteType
	{
		PaletteGray
	}

	public enum ResolutionUnits
	{
		ResolutionsInch
	}

	public delegate void ProcessEventHandler(object sender, EventArgs e);

	public class ImPalette
	{
		private Color[] _colors;

		/// <summary>
		/// Evenly spaced grays from black to white.
		/// </summary>
		public ImPalette(int count, PaletteType paletteType)
		{
			_colors = new Color[count];
			for(int i = 0; i < count; i++)
			{
				// count must be at least 2 because the step divides by count - 1. With 256 entries
				// each gray equals its index; with 2 entries they are 0 and 255.
				int gray = i * 255 / (count - 1);
				_colors[i] = Color.FromArgb(gray, gray, gray);
			}
		}

		public ImPalette(Color[] colors)
		{
			// The array is kept, not copied, so later changes to it show in the palette.
			_colors = colors;
		}

		public int Count { get { return _colors.Length; } }

		public Color this[int index] { get { return _colors[index]; } }

		public int NearestIndex(Color color)
		{
			// This uses squared RGB distance and ignores alpha. The largest distance, 3 * 255 *
			// 255 = 195075, fits in an int. The strict < keeps the lowest index on ties, and an
			// empty palette returns 0.
			int retVal = 0;
			int best = int.MaxValue;
			for(int i = 0; i < _colors.Length; i++)
			{
				int r = _colors[i].R - color.R, g = _colors[i].G - color.G, b = _colors[i].B - color.B;
				if(r * r + g * g + b * b < best)
				{
					best = r * r + g * g + b * b;
					retVal = i;
				}
			}
			return retVal;
		}
	}

	public class Resolution
	{
		public Resolution(int x, int y, ResolutionUnits units)
		{
			X = x;
			Y = y;
			Units = units;
		}

		public int X { get; private set; }
		public int Y { get; private set; }
		public ResolutionUnits Units { get; private set; }
	}

	public class ImageInfo
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public PixelFormat PixelFormat { get; set; }
	}

	public class ImageLoadException : Exception
	{
		public ImageLoadException(string message) : base(message)
		{
		}
	}
}
