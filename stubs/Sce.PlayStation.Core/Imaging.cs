// Stand-in for the PSM runtime's imaging (Sce.PlayStation.Core.Imaging), written from PSSCommon's own calls.
// No rasteriser: a font's metrics follow from its size and the text's length, and an image's pixels stay blank.
using System;

namespace Sce.PlayStation.Core.Imaging
{
	public enum ImageMode { Rgba }
	public enum FontAlias { System }
	public enum FontStyle { Regular }

	public struct ImageRect
	{
		public int X, Y, Width, Height;
		public ImageRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
	}

	public struct ImageSize
	{
		public int Width, Height;
		public ImageSize(int width, int height) { Width = width; Height = height; }
	}

	public struct ImagePosition
	{
		public int X, Y;
		public ImagePosition(int x, int y) { X = x; Y = y; }
	}

	public struct ImageColor
	{
		public int R, G, B, A;
		public ImageColor(int r, int g, int b, int a) { R = r; G = g; B = b; A = a; }
	}

	public class FontMetrics
	{
		public int Height;
	}

	public class Font : IDisposable
	{
		public int Size;
		public FontMetrics Metrics = new FontMetrics();

		public Font(FontAlias alias, int size, FontStyle style)
		{
			Size = size;
			Metrics.Height = size;
		}

		// Each character is half the font's size wide
		public int GetTextWidth(string text) { return text.Length * Size / 2; }
		public void Dispose() { }
	}

	public class Image : IDisposable
	{
		public ImageSize Size;

		public Image(ImageMode mode, ImageSize size, ImageColor colour) { Size = size; }
		public void DrawText(string text, ImageColor colour, Font font, ImagePosition position) { }
		public byte[] ToBuffer() { return new byte[Size.Width * Size.Height * 4]; }
		public void Dispose() { }
	}
}
