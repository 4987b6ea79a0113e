/*
 * HSPrimitive owns one vertex buffer whose layout comes from HSVertexFormat flags. SetData fills
 * the buffer, creating a larger one only when the current buffer is too small. Render updates the
 * render state, binds the buffer, binds the active shader's inputs to stream indices, and draws.
 * GetPSSVertexFormat and SetupStreams both walk the flags in the same order: position, colour,
 * normal, tangents, texcoords0, texcoords1. The n-th element declared in the buffer must be the
 * n-th stream bound in the shader, so both methods must keep that order.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class HSPrimitive : IDisposable
	{
		public enum PrimitiveType
		{
			Triangles = 0,
			TriStrip,
			TriFan,
			
			Lines,
			LineStrip,
		};

		/// <summary>
		/// Bytes per vertex, computed once from Format by GetStride.
		/// </summary>
		int			Stride = 0;
		int 		NumVerts = 0;
		HSVertexFormat Format;
		PrimitiveType Type;
		
		VertexBuffer VB;

		public HSPrimitive (HSVertexFormat format, PrimitiveType type)
		{
			NumVerts = 0;
			Format = format;
			Type = type;

			Stride = GetStride(Format);
		}

		public void Dispose()
		{
			if (VB != null)
			{
				VB.Dispose();
				VB = null;
			}
		}
		
		public void SetData<T>(ref T[] data, int num_verts)
			where T : struct
		{
			// A buffer with enough capacity is reused, so a smaller upload keeps the larger buffer
			// and only NumVerts shrinks.
			if (VB == null || VB.VertexCount < num_verts)
			{
				if (VB != null) VB.Dispose();
				// Recreating the buffer drops its previous contents; only the vertices passed in
				// this call are uploaded.
				VB = new VertexBuffer(num_verts, GetPSSVertexFormat(Format));
			}
			
			NumVerts = num_verts;
			VB.SetVertices(data, 0, 0, NumVerts);
		}
		
		public void SetData<T>(ref T[] data, int first_vert, int num_verts)
			where T : struct
		{
			if (VB == null || VB.VertexCount < num_verts)
			{
				if (VB != null) VB.Dispose();
				VB = new VertexBuffer(num_verts, GetPSSVertexFormat(Format));
			}
			
			NumVerts = num_verts;
			VB.SetVertices(data, 0, first_vert, NumVerts);
		}
		
		private void SetupStreams()
		{
			Shader shader = Shader.ActiveShader;

			var curformat = Format;
			
			// Stream indices advance only for attributes that are present. For VertexPCT, for
			// example, position gets 0, colour 1 and texcoords0 2.
			int current_stream = 0;
			
			if ((curformat & HSVertexFormat.Position_Float) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InPosition, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.Position_Float;
			}
			if ((curformat & HSVertexFormat.Colour_U32) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InColour, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.Colour_U32;
			}
			if ((curformat & HSVertexFormat.Normal_Float) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InNormal, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.Normal_Float;
			}
			if ((curformat & HSVertexFormat.Tangents_Float) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InTangent, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.Tangents_Float;
			}
			if ((curformat & HSVertexFormat.TexCoords0_Float) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InTexCoords0, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.TexCoords0_Float;
			}
			if ((curformat & HSVertexFormat.TexCoords1_Float) != 0)
			{
				shader.BindAttribute(Shader.StreamAttribute.InTexCoords1, current_stream);
				current_stream++;
				curformat = curformat & ~HSVertexFormat.TexCoords1_Float;
			}
		}
		
		public void Render()
		{
			Render(0, NumVerts);
		}
		
		public void Render(int first_vertex, int count)
		{
			// Empty draws return before any state change or buffer bind.
			if (count <= 0)
				return;
			
			// Render state is brought up to date before the buffer and streams are bound for the
			// draw.
			RenderStateManager.UpdateState();
			
			Renderer.Context.SetVertexBuffer(0, VB);

			// Setup the streams in the shader
			SetupStreams();
			
			Renderer.Context.DrawArrays(GetPSSPrimitiveType(Type), first_vertex, count);
		}

		/// <summary>
		/// Example: VertexPCT.Format yields Float3, UByte4N, Float2, in the same order SetupStreams
		/// binds them.
		/// </summary>
		private static VertexFormat[] GetPSSVertexFormat(HSVertexFormat format)
		{
			List<VertexFormat> curverts = new List<VertexFormat>();
			
			if ((format & HSVertexFormat.Position_Float) != 0)
			{
				curverts.Add(VertexFormat.Float3);
				format = format & ~HSVertexFormat.Position_Float;
			}
			if ((format & HSVertexFormat.Colour_U32) != 0)
			{
				curverts.Add(VertexFormat.UByte4N);
				format = format & ~HSVertexFormat.Colour_U32;
			}
			if ((format & HSVertexFormat.Normal_Float) != 0)
			{
				curverts.Add(VertexFormat.Float3);
				format = format & ~HSVertexFormat.Normal_Float;
			}
			if ((format & HSVertexFormat.Tangents_Float) != 0)
			{
				curverts.Add(VertexFormat.Float4);
				format = format & ~HSVertexFormat.Tangents_Float;
			}
			if ((format & HSVertexFormat.TexCoords0_Float) != 0)
			{
				curverts.Add(VertexFormat.Float2);
				format = format & ~HSVertexFormat.TexCoords0_Float;
			}
			if ((format & HSVertexFormat.TexCoords1_Float) != 0)
			{
				curverts.Add(VertexFormat.Float2);
				format = format & ~HSVertexFormat.TexCoords1_Float;
			}
			
			return curverts.ToArray();
		}
		
		/// <summary>
		/// Example: VertexPCT is 12 + 4 + 8 = 24 bytes, and VertexPCNT is 12 + 4 + 12 + 8 = 36
		/// bytes.
		/// </summary>
		private static int	GetStride(HSVertexFormat format)
		{
			int NumBytes = 0;
			
			if ((format & HSVertexFormat.Position_Float) != 0)
			{
				NumBytes += 3 * 4;
				format = format & ~HSVertexFormat.Position_Float;
			}
			if ((format & HSVertexFormat.Colour_U32) != 0)
			{
				NumBytes += 4;
				format = format & ~HSVertexFormat.Colour_U32;
			}
			if ((format & HSVertexFormat.Normal_Float) != 0)
			{
				NumBytes += 3 * 4;
				format = format & ~HSVertexFormat.Normal_Float;
			}
			if ((format & HSVertexFormat.Tangents_Float) != 0)
			{
				NumBytes += 4 * 4;
				format = format & ~HSVertexFormat.Tangents_Float;
			}
			if ((format & HSVertexFormat.TexCoords0_Float) != 0)
			{
				NumBytes += 2 * 4;
				format = format & ~HSVertexFormat.TexCoords0_Float;
			}
			if ((format & HSVertexFormat.TexCoords1_Float) != 0)
			{
				NumBytes += 2 * 4;
				format = format & ~HSVertexFormat.TexCoords1_Float;
			}
			
			return NumBytes;
		}
		
		private static DrawMode		GetPSSPrimitiveType(PrimitiveType type)
		{
			switch (type)
			{
				case PrimitiveType.Triangles:
					return DrawMode.Triangles;
				case PrimitiveType.TriStrip:
					return DrawMode.TriangleStrip;
				case PrimitiveType.TriFan:
					return DrawMode.TriangleFan;
				case PrimitiveType.Lines:
					return DrawMode.Lines;
				case PrimitiveType.LineStrip:
					return DrawMode.LineStrip;
				default:
					// Any value outside the five listed types throws, so a new PrimitiveType needs
					// a case here.
					throw new Exception("Unknown primitive type");
			}
		}
		
		public int GetVertCount()
		{
			return NumVerts;
		}
	}
}
