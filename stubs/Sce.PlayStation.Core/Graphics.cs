// Stand-in for the PSM runtime's renderer (Sce.PlayStation.Core.Graphics), written from PSSCommon's own calls.
// It draws no pixels: the context keeps the state it is handed and records each DrawArrays in Draws,
// which is its screen for a test or a program to read. Textures only know their size.
using System;
using System.Collections.Generic;
using System.IO;
using Sce.PlayStation.Core.Imaging;

namespace Sce.PlayStation.Core.Graphics
{
	public enum PixelFormat { None = 0, Rgba, Rgba4444, LuminanceAlpha, Depth16, Depth24Stencil8 }
	public enum PixelBufferOption { None = 0, Renderable }
	public enum MultiSampleMode { None = 0 }
	public enum EnableMode { None = 0, Blend, DepthTest, ScissorTest }
	public enum BlendFuncMode { Add }
	public enum BlendFuncFactor { Zero, One, SrcAlpha, OneMinusSrcAlpha }
	public enum DepthFuncMode { Always, LEqual }
	public enum TextureWrapMode { ClampToEdge, Repeat }
	public enum TextureFilterMode { Nearest, Linear, Disabled }
	public enum DrawMode { Points, Lines, LineStrip, Triangles, TriangleStrip, TriangleFan }
	public enum VertexFormat { None = 0, Float2, Float3, Float4, UByte4N }

	public class DrawCall
	{
		public DrawMode Mode;
		public int First;
		public int Count;
		public ShaderProgram Program;
		public VertexBuffer VertexBuffer;
	}

	public class GraphicsContext : IDisposable
	{
		public FrameBuffer Screen;
		public List<DrawCall> Draws = new List<DrawCall>();
		public int ClearCount = 0;
		public int SwapCount = 0;

		public FrameBuffer FrameBuffer;
		public ImageRect Viewport;
		public ImageRect Scissor;
		public HashSet<EnableMode> EnabledModes = new HashSet<EnableMode>();
		public BlendFuncMode BlendMode;
		public BlendFuncFactor BlendSource, BlendDestination;
		public DepthFuncMode DepthFunc;
		public bool DepthWrite = true;
		public float LineWidth = 1.0f;
		public Vector4 ClearColor;
		public Texture2D[] Textures = new Texture2D[8];
		public VertexBuffer[] VertexBuffers = new VertexBuffer[4];
		public ShaderProgram ShaderProgram;

		public GraphicsContext() : this(960, 544, PixelFormat.Rgba, PixelFormat.Depth24Stencil8, MultiSampleMode.None)
		{
		}

		public GraphicsContext(int width, int height, PixelFormat colorFormat, PixelFormat depthFormat, MultiSampleMode multiSampleMode)
		{
			Screen = new FrameBuffer(width, height, colorFormat);
			FrameBuffer = Screen;
			Viewport = new ImageRect(0, 0, width, height);
			Scissor = Viewport;
		}

		public void Dispose() { }

		public void Enable(EnableMode mode) { EnabledModes.Add(mode); }
		public void Disable(EnableMode mode) { EnabledModes.Remove(mode); }
		public void SetBlendFunc(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst) { BlendMode = mode; BlendSource = src; BlendDestination = dst; }
		public void SetDepthFunc(DepthFuncMode func, bool write) { DepthFunc = func; DepthWrite = write; }
		public void SetLineWidth(float width) { LineWidth = width; }
		public void SetClearColor(Vector4 colour) { ClearColor = colour; }
		public void SetClearColor(float r, float g, float b, float a) { ClearColor = new Vector4(r, g, b, a); }
		/// <summary>
		/// In this stub Clear and SwapBuffers only count their calls; the PSM runtime clears the
		/// buffers and presents the frame.
		/// </summary>
		public void Clear() { ClearCount++; }
		public void SwapBuffers() { SwapCount++; }
		public void SetScissor(int x, int y, int w, int h) { Scissor = new ImageRect(x, y, w, h); }
		public void SetViewport(int x, int y, int w, int h) { Viewport = new ImageRect(x, y, w, h); }
		public ImageRect GetViewport() { return Viewport; }
		public FrameBuffer GetFrameBuffer() { return FrameBuffer; }
		public void SetFrameBuffer(FrameBuffer fb) { FrameBuffer = fb != null ? fb : Screen; }
		public void SetShaderProgram(ShaderProgram program) { ShaderProgram = program; }
		public void SetTexture(int unit, Texture2D tex) { Textures[unit] = tex; }
		public void SetVertexBuffer(int stream, VertexBuffer vb) { VertexBuffers[stream] = vb; }

		// Copies from the current framebuffer: with no pixels, nothing moves
		public void ReadPixels(Texture2D tex, int level, int dstX, int dstY, int srcX, int srcY, int width, int height)
		{
			if (tex == null)
				throw new ArgumentNullException("tex");
		}

		public void DrawArrays(DrawMode mode, int first, int count)
		{
			// This stub only records the call, with the current program and the stream-0 buffer;
			// the PSM runtime renders it into the framebuffer.
			Draws.Add(new DrawCall { Mode = mode, First = first, Count = count, Program = ShaderProgram, VertexBuffer = VertexBuffers[0] });
		}
	}

	public class FrameBuffer : IDisposable
	{
		public int Width;
		public int Height;
		public PixelFormat ColorFormat = PixelFormat.Rgba;
		public Texture2D ColorTarget;
		public DepthBuffer DepthTarget;

		public FrameBuffer() { }

		internal FrameBuffer(int width, int height, PixelFormat format)
		{
			Width = width;
			Height = height;
			ColorFormat = format;
		}

		public void SetColorTarget(Texture2D tex, int level)
		{
			ColorTarget = tex;
			Width = tex.Width;
			Height = tex.Height;
			ColorFormat = tex.Format;
		}

		public void SetDepthTarget(DepthBuffer depth) { DepthTarget = depth; }
		public void Dispose() { }
	}

	public class DepthBuffer : IDisposable
	{
		public int Width, Height;
		public PixelFormat Format;

		public DepthBuffer(int width, int height, PixelFormat format) { Width = width; Height = height; Format = format; }
		public void Dispose() { }
	}

	public class Texture2D : IDisposable
	{
		public int Width, Height;
		public PixelFormat Format;
		public bool Renderable;
		public TextureWrapMode Wrap;
		public TextureFilterMode MagFilter = TextureFilterMode.Linear, MinFilter = TextureFilterMode.Linear, MipFilter = TextureFilterMode.Disabled;
		public byte[] Pixels;

		public Texture2D(int width, int height, bool mipmap, PixelFormat format) : this(width, height, mipmap, format, PixelBufferOption.None)
		{
		}

		public Texture2D(int width, int height, bool mipmap, PixelFormat format, PixelBufferOption option)
		{
			Width = width;
			Height = height;
			Format = format;
			Renderable = option == PixelBufferOption.Renderable;
		}

		// Reads the width and height from the PNG's IHDR header
		public Texture2D(string filename, bool mipmap, PixelFormat format)
		{
			// Only the header is read, so Pixels stays null here; the PSM runtime decodes the
			// whole image into the texture.
			byte[] header = new byte[24];
			using (FileStream f = File.OpenRead(filename))
			{
				if (f.Read(header, 0, 24) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
					throw new InvalidDataException(filename + " is not a PNG file");
			}
			Width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
			Height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
			Format = format;
		}

		public void SetWrap(TextureWrapMode mode) { Wrap = mode; }
		public void SetFilter(TextureFilterMode mag, TextureFilterMode min, TextureFilterMode mip) { MagFilter = mag; MinFilter = min; MipFilter = mip; }
		public void SetPixels(int level, byte[] pixels) { Pixels = pixels; }
		public void Dispose() { }
	}

	public class VertexBuffer : IDisposable
	{
		public int VertexCount;
		public VertexFormat[] Formats;
		public Array Vertices;

		public VertexBuffer(int vertexCount, params VertexFormat[] formats)
		{
			VertexCount = vertexCount;
			Formats = formats;
		}

		// Keeps a copy of count vertices from vertices[from] on, placed at index to
		public void SetVertices(Array vertices, int to, int from, int count)
		{
			if (Vertices == null)
				Vertices = Array.CreateInstance(vertices.GetType().GetElementType(), VertexCount);
			Array.Copy(vertices, from, Vertices, to, count);
		}

		public void Dispose() { }
	}

	// A shader's data is text: one "uniform <Name>" or "attribute <Name>" a line, '#' starting a comment
	public class ShaderProgram : IDisposable
	{
		public List<string> Uniforms = new List<string>();
		public List<string> Attributes = new List<string>();
		public Dictionary<string, object> UniformValues = new Dictionary<string, object>();
		public Dictionary<int, string> AttributeBindings = new Dictionary<int, string>();

		public ShaderProgram(string filename) : this(File.ReadAllBytes(filename))
		{
		}

		public ShaderProgram(byte[] data)
		{
			foreach (string line in System.Text.Encoding.UTF8.GetString(data).Split('\n'))
			{
				string[] words = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length < 2 || words[0].StartsWith("#"))
					continue;
				if (words[0] == "uniform")
					Uniforms.Add(words[1]);
				else if (words[0] == "attribute")
					Attributes.Add(words[1]);
				else
					throw new InvalidDataException("Unknown shader line: " + line);
			}
		}

		public int FindUniform(string name) { return Uniforms.IndexOf(name); }
		public int FindAttribute(string name) { return Attributes.IndexOf(name); }
		public void SetAttributeBinding(int stream, string name) { AttributeBindings[stream] = name; }

		public void SetUniformValue(int index, float val) { UniformValues[Uniforms[index]] = val; }
		public void SetUniformValue(int index, ref Vector2 val) { UniformValues[Uniforms[index]] = val; }
		public void SetUniformValue(int index, ref Vector3 val) { UniformValues[Uniforms[index]] = val; }
		public void SetUniformValue(int index, ref Vector4 val) { UniformValues[Uniforms[index]] = val; }
		public void SetUniformValue(int index, ref Matrix4 val) { UniformValues[Uniforms[index]] = val; }

		public void Dispose() { }
	}
}
