/*
 * Exercises the drawing layer through the state Renderer.Context records: each test draws with
 * library calls, then reads back the newest entry in the context's Draws list, its texture slots,
 * and the uniform values held on a shader's program. LastDraw and Uniform are the shared readers
 * for these checks. Every test starts from Setup.Graphics. Counts that carry across tests, such as
 * the Draws list and the static texture memory total, are compared against a value taken earlier
 * in the same test.
 */
using System;
using System.IO;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class RenderTests
	{
		/// <summary>
		/// Takes the newest recorded draw, so it has to be called straight after the draw under
		/// test. It fails the test if the program, mode or vertex count differ, then returns the
		/// call for further checks.
		/// </summary>
		static DrawCall LastDraw(Shader shader, DrawMode mode, int count)
		{
			DrawCall d = Renderer.Context.Draws[Renderer.Context.Draws.Count - 1];
			Assert.Same(Setup.ProgramOf(shader), d.Program);
			Assert.Equal(mode, d.Mode);
			Assert.Equal(count, d.Count);
			return d;
		}

		/// <summary>
		/// Reads what the shader's program last received for the named uniform, so the value
		/// reflects the most recent draw made with that shader.
		/// </summary>
		static object Uniform(Shader shader, string name)
		{
			return Setup.ProgramOf(shader).UniformValues[name];
		}

		[Fact]
		public void PrimitivesBindStreamsAndDrawByType()
		{
			GraphicsContext gc = Setup.Graphics();
			Shader.ActiveShader = Shaders.Standard3DPixelLightingNormalMapAO;
			VertexPCNAT2[] full = new VertexPCNAT2[3];
			HSPrimitive prim = new HSPrimitive(VertexPCNAT2.Format, HSPrimitive.PrimitiveType.Triangles);
			prim.SetData(ref full, 3);
			prim.Render();
			// A full position, colour, normal, tangent and two-texcoord vertex binds six
			// attributes in this order, and the buffer carries one format per attribute.
			Assert.Equal(new[] { "InPosition", "InColour", "InNormal", "InTangent", "InTexCoords0", "InTexCoords1" }, gc.ShaderProgram.AttributeBindings.Values);
			Assert.Equal(new[] { VertexFormat.Float3, VertexFormat.UByte4N, VertexFormat.Float3, VertexFormat.Float4, VertexFormat.Float2, VertexFormat.Float2 }, gc.Draws[0].VertexBuffer.Formats);

			Shader.ActiveShader = Shaders.Standard2D;
			VertexPCT[] verts = new VertexPCT[4];
			for (int i = 0; i < 4; i++)
				verts[i].Colour = (uint)i;
			// The loop index doubles as a PrimitiveType value, so this array's order must match
			// that enum's first five values.
			DrawMode[] modes = { DrawMode.Triangles, DrawMode.TriangleStrip, DrawMode.TriangleFan, DrawMode.Lines, DrawMode.LineStrip };
			for (int type = 0; type < modes.Length; type++)
			{
				prim = new HSPrimitive(VertexPCT.Format, (HSPrimitive.PrimitiveType)type);
				// A start of 1 and a count of 2 draw vertices 1 and 2 only. The first buffered
				// vertex having colour 1 shows that the buffer begins at the offset rather than at
				// verts[0].
				prim.SetData(ref verts, 1, 2);
				prim.Render();
				DrawCall d = LastDraw(Shaders.Standard2D, modes[type], 2);
				Assert.Equal(1u, ((VertexPCT[])d.VertexBuffer.Vertices)[0].Colour);
			}

			// A count of zero must add no draw, so the Draws count is taken before and compared
			// after.
			int draws = gc.Draws.Count;
			prim = new HSPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles);
			prim.SetData(ref verts, 0);
			prim.Render();
			Assert.Equal(draws, gc.Draws.Count);

			HSDynamicPrimitive dyn = new HSDynamicPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles);
			VertexBuffer[] used = new VertexBuffer[3];
			// Three SetData and Render rounds on the dynamic primitive: the first two use
			// different vertex buffers and the third reuses the first, so it alternates between
			// two buffers.
			for (int i = 0; i < 3; i++)
			{
				dyn.SetData(ref verts, 3);
				dyn.Render();
				used[i] = gc.Draws[gc.Draws.Count - 1].VertexBuffer;
			}
			Assert.NotSame(used[0], used[1]);
			Assert.Same(used[0], used[2]);
		}

		[Fact]
		public void TexturesLoadFromPngAndCountMemory()
		{
			Setup.Graphics();
			string dir = Setup.TempDir();
			Setup.Png(dir + "/wall.png");
			Setup.Png(dir + "/wall_ao.png");
			// The total is static and may already hold textures from earlier tests, so memory is
			// measured against this baseline.
			int before = HSTexture.TotalMemoryUsed;

			// Asking for wall.bpt yields a texture named wall.png, so the loader swaps the
			// extension. The 16x8 RGBA image adds 16 * 8 * 4 = 512 bytes.
			HSTexture tex = HSTexture.LoadFromPNG(dir + "/wall.bpt");
			Assert.Equal(dir + "/wall.png", tex.Name);
			Assert.Equal(16, tex.Width);
			Assert.Equal(8, tex.Height);
			Assert.Equal(PixelFormat.Rgba, tex.PSSTexture.Format);
			Assert.Equal(before + 16 * 8 * 4, HSTexture.TotalMemoryUsed);
			// Both files are copies of the same PNG, so the LuminanceAlpha format follows from the
			// _ao name alone.
			HSTexture ao = HSTexture.LoadFromPNG(dir + "/wall_ao.png");
			Assert.Equal(PixelFormat.LuminanceAlpha, ao.PSSTexture.Format);
			Assert.Equal(before + 16 * 8 * 6, HSTexture.TotalMemoryUsed);	// luminance-alpha: 2 bytes a pixel

			// Disposing the bound texture also empties slot 1, and disposing both textures brings
			// the total back to the baseline.
			tex.Bind(1);
			Assert.Same(tex.PSSTexture, Renderer.Context.Textures[1]);
			tex.Dispose();
			ao.Dispose();
			Assert.Null(Renderer.Context.Textures[1]);
			Assert.Equal(before, HSTexture.TotalMemoryUsed);
			Assert.Throws<FileNotFoundException>(() => HSTexture.LoadFromPNG(dir + "/missing.png"));

			// The 64x32 target and the full 960x544 screen capture are both RGBA: (2048 + 522240)
			// * 4 = 2097152 bytes over the baseline.
			HSTexture target = HSTexture.CreateRenderTarget("target", 64, 32, PixelFormat.Rgba);
			Assert.True(target.PSSTexture.Renderable);
			HSTexture copy = HSTexture.CreateFromRenderContext();
			Assert.Equal(960, copy.PSSTexture.Width);
			copy.CaptureFromRenderContext();
			Assert.Equal(before + (64 * 32 + 960 * 544) * 4, HSTexture.TotalMemoryUsed);
			target.Dispose();
			copy.Dispose();
		}

		[Fact]
		public void DrawingToolsDrawOnceWithTheirShaderAndMatrix()
		{
			Setup.Graphics();
			HSTexture tex = HSTexture.CreateBlank("t", 16, 16, PixelFormat.Rgba);
			Matrix4 view2D = RenderStateManager.GetViewMatrix2D();
			Vector2 size = new Vector2(30, 40);

			// The world matrix scales before it translates, so the unit quad spans (10, 20) to
			// (40, 60) on screen.
			DrawingTools.Draw2DQuad(new Vector3(10, 20, 0), size, tex, 0xff0000ff);
			LastDraw(Shaders.Standard2D, DrawMode.TriangleStrip, 4);
			Assert.Equal(view2D * Matrix4.Translation(new Vector3(10, 20, 0)) * Matrix4.Scale(30, 40, 1), Uniform(Shaders.Standard2D, "ViewWorld2DMat"));
			Assert.Equal(new Vector4(1, 0, 0, 1), Uniform(Shaders.Standard2D, "VertexColourModulate"));
			Assert.Same(tex.PSSTexture, Renderer.Context.Textures[0]);

			// Centring subtracts half the size: (100 - 15, 100 - 20) = (85, 80).
			DrawingTools.Draw2DQuadCentred(new Vector3(100, 100, 0), size, tex, 0xffffffff);
			Assert.Equal(new Vector3(85, 80, 0), RenderStateManager.GetWorldMatrix2D().ColumnW.Xyz);
			Assert.Equal(new Vector4(0, 1, 1, -1), Uniform(Shaders.Standard2D, "TexCoord0OffsetScale"));	// image top at the quad's top
			// A quarter turn maps the corner offset (-15, -20) to (20, -15), putting the origin at
			// (120, 85). Only X is checked, to three places.
			DrawingTools.Draw2DQuadRotated(new Vector3(100, 100, 0), (float)Math.PI / 2, size, tex, 0xffffffff);
			Assert.Equal(new Vector3(120, 85, 0).X, RenderStateManager.GetWorldMatrix2D().ColumnW.X, 3);
			Assert.Equal(new Vector4(0, 1, 1, -1), Uniform(Shaders.Standard2D, "TexCoord0OffsetScale"));	// upright, as Draw2DQuad
			// With the explicit zero offset, the translation stays at the given position (100,
			// 100) instead of being moved to a corner.
			DrawingTools.Draw2DQuadRotated(new Vector3(100, 100, 0), Vector2.Zero, (float)Math.PI / 2, size, tex, 0xffffffff, Vector2.Zero, Vector2.One, Shaders.Standard2D);
			Assert.Equal(new Vector3(100, 100, 0), RenderStateManager.GetWorldMatrix2D().ColumnW.Xyz);
			DrawingTools.Draw2DQuadNoTex(Vector3.Zero, size, 0xffffffff);
			LastDraw(Shaders.Standard2DNoTex, DrawMode.TriangleStrip, 4);

			Matrix4 m = Matrix4.Translation(new Vector3(1, 2, 3));
			// The quad is centred on m's translation (1, 2, 3): 1 - 2/2 = 0, 2 - 4/2 = 0, and z
			// stays 3.
			DrawingTools.Draw3DQuad(m, new Vector2(2, 4), tex, 0xffffffff);
			LastDraw(Shaders.Standard3DUnlit, DrawMode.TriangleStrip, 4);
			Assert.Equal(new Vector3(0, 0, 3), RenderStateManager.GetWorldMatrix().ColumnW.Xyz);
			// Changing only the top byte of the colour to 0x80 moves the same quad onto the Font3D
			// shader.
			DrawingTools.Draw3DQuad(m, new Vector2(2, 4), tex, 0x80ffffff);
			LastDraw(Shaders.Font3D, DrawMode.TriangleStrip, 4);
			// The cube is a triangle list of 36 vertices (6 faces of two triangles each), with
			// world = m * Scale(size).
			DrawingTools.Draw3DCube(m, new Vector3(2, 2, 2), tex, 0xffffffff, Vector2.Zero, Vector2.One);
			LastDraw(Shaders.Standard3DUnlit, DrawMode.Triangles, 36);
			Assert.Equal(m * Matrix4.Scale(2, 2, 2), RenderStateManager.GetWorldMatrix());
			// The 12 edges of the wire cube are drawn as 24 line vertices, and the line width is
			// left at 3 on the context.
			DrawingTools.Draw3DWireCube(m, new Vector3(2, 2, 2), 0xffffffff, 3.0f);
			LastDraw(Shaders.Line3D, DrawMode.Lines, 24);
			Assert.Equal(3.0f, Renderer.Context.LineWidth);
			// The expected scale (0.5, 1) matches 8/16 and 16/16 against the 16x16 texture.
			DrawingTools.BlitBuffer(tex, 8, 16, 100, 50, 0xffffffff);
			Assert.Equal(new Vector4(0, 0, 0.5f, 1), Uniform(Shaders.Standard2D, "TexCoord0OffsetScale"));
		}

		[Fact]
		public void SpritesBatchWithUVsFromTheirIndex()
		{
			Setup.Graphics();
			HSTexture tex = HSTexture.CreateBlank("sprites", 16, 8, PixelFormat.Rgba);
			// A 4 by 2 grid makes each cell a quarter of the width (0.25) and half of the height
			// (0.5) in UV. Starting a second batch before ending the first throws.
			SpriteDrawingTools.StartDrawingSprites(Matrix4.Identity, tex, 4, 2);
			Assert.ThrowsAny<Exception>(() => SpriteDrawingTools.StartDrawingSprites(Matrix4.Identity, tex, 4, 2));
			// At position (10, 10) with size 4, the first vertex lies half the size back, at (8,
			// 8, 0).
			SpriteDrawingTools.DrawSprite(new Vector2(10, 10), new Vector2(4, 4), 1, 1, 0xffffffff);
			// A negative height flips the sprite, so vertex 6 (the first vertex of this sprite)
			// takes the opposite V edge from vertex 0.
			SpriteDrawingTools.DrawSprite(new Vector2(10, 10), new Vector2(4, -4), 1, 1, 0xffffffff);
			SpriteDrawingTools.DrawCircularWipeSprite(new Vector2(10, 10), new Vector2(4, 4), 0, 0, 0xffffffff, 0.0f);
			SpriteDrawingTools.EndDrawingSprites();
			// Two sprites of six vertices each make 12, so a wipe with angle 0 adds no vertices to
			// the batch.
			DrawCall d = LastDraw(Shaders.Standard3DUnlit, DrawMode.Triangles, 12);
			VertexPCT[] v = (VertexPCT[])d.VertexBuffer.Vertices;
			Assert.Equal(new Vector3(8, 8, 0), v[0].Position);
			// UVs are inset by half a texel: U = 0.25 + 0.5/16 at column 1's left edge, and V runs
			// from 1 - 0.5/8 down to 0.5 + 0.5/8 for row 1.
			Assert.Equal(0.25f + 0.5f / 16, v[0].TexCoords0.X);
			Assert.Equal(1.0f - 0.5f / 8, v[0].TexCoords0.Y);
			Assert.Equal(0.5f - 0.5f / 16, v[5].TexCoords0.X);
			Assert.Equal(0.5f + 0.5f / 8, v[5].TexCoords0.Y);
			Assert.Equal(0.5f + 0.5f / 8, v[6].TexCoords0.Y);	// flipped

			float[] angles = { 0.0005f, (float)(2 * Math.PI), (float)Math.PI / 2, (float)Math.PI };
			// A tiny angle draws nothing, and a zero count must also skip the draw itself. A
			// quarter turn and a full turn both take two triangles; a half turn takes three.
			// EndDrawingSprites2D draws with Standard2D.
			int[] counts = { 0, 6, 6, 9 };
			for (int i = 0; i < angles.Length; i++)
			{
				int draws = Renderer.Context.Draws.Count;
				SpriteDrawingTools.StartDrawingSprites(Matrix4.Identity, tex, 1, 1);
				SpriteDrawingTools.DrawCircularWipeSprite(new Vector2(0, 0), new Vector2(2, 2), 0, 0, 0xffffffff, angles[i]);
				SpriteDrawingTools.EndDrawingSprites2D();
				Assert.Equal(draws + (counts[i] > 0 ? 1 : 0), Renderer.Context.Draws.Count);
				if (counts[i] > 0)
					LastDraw(Shaders.Standard2D, DrawMode.Triangles, counts[i]);
			}
			// a quarter wipe ends at the middle of the right edge
			v = (VertexPCT[])Renderer.Context.Draws[Renderer.Context.Draws.Count - 2].VertexBuffer.Vertices;
			// Draws.Count - 2 picks the quarter-turn draw, because the half-turn draw came after
			// it. On a 2x2 sprite at the origin, vertex 5 lies at (1, 0).
			Assert.Equal(1.0f, v[5].Position.X, 4);
			Assert.Equal(0.0f, v[5].Position.Y, 4);
		}
	}
}
