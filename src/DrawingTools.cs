/*
 * Builds three shared primitives once in Init: a unit quad, a textured unit cube and a wireframe
 * unit cube. The draw methods render these primitives with a shader, uniforms and world matrix
 * chosen per call. Most draw methods follow the same order: pick the active shader, bind texture
 * unit 0 and the colour modulate, set the texture-coordinate offset and scale, set a world matrix,
 * then render. The shorter overloads only supply default UVs or shaders and forward to fuller
 * ones. Init must run before any draw method, because each one renders a primitive that Init
 * creates.
 */
using System;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class DrawingTools
	{
		/// <summary>
		/// Unit quad from (0,0) to (1,1) at z 0.1. Every quad draw shares it and sizes and places
		/// it through the world matrix.
		/// </summary>
		static HSPrimitive				BlitPrim;
		/// <summary>
		/// 36-vertex textured cube of side 1 centred on the origin, drawn by Draw3DCube.
		/// </summary>
		static HSPrimitive				CubePrim;
		/// <summary>
		/// Line list of the cube's 12 edges with position and colour only, drawn by Draw3DWireCube.
		/// </summary>
		static HSPrimitive				WireCubePrim;

		public static void Init()
		{
			// The strip order (0,0), (1,0), (0,1), (1,1) yields two triangles that share the
			// diagonal from (1,0) to (0,1). V runs against Y: y 0 carries v 1 and y 1 carries v 0.
			BlitPrim = new HSPrimitive( VertexPCT.Format, HSPrimitive.PrimitiveType.TriStrip );

			var verts = new VertexPCT[4];
			verts[0].Position = new Vector3( 0.0f, 0.0f, 0.1f );
			verts[0].Colour   = Colours.White;
			verts[0].TexCoords0  = new Vector2( 0.0f, 1.0f );
			verts[1].Position = new Vector3( 1.0f, 0.0f, 0.1f );
			verts[1].Colour   = Colours.White;
			verts[1].TexCoords0  = new Vector2( 1.0f, 1.0f );
			verts[2].Position = new Vector3( 0.0f, 1.0f, 0.1f );
			verts[2].Colour   = Colours.White;
			verts[2].TexCoords0  = new Vector2( 0.0f, 0.0f );
			verts[3].Position = new Vector3( 1.0f, 1.0f, 0.1f );
			verts[3].Colour   = Colours.White;
			verts[3].TexCoords0  = new Vector2( 1.0f, 0.0f );

			BlitPrim.SetData( ref verts, 4 /*count*/ );

			
			CubePrim = new HSPrimitive( VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles );

			int vertexCount = 36;			// 6 faces of 2 tris of 3 verts each
			var cubeVerts = new VertexPCT[vertexCount];

			float sz = 1.0f;
			var halfX = new Vector3( sz*0.5f, 0.0f, 0.0f );
			var halfY = new Vector3( 0.0f, sz*0.5f, 0.0f );
			var halfZ = new Vector3( 0.0f, 0.0f, sz*0.5f );

			// Corner index bits choose the sign on each axis: bit 0 is +X, bit 1 is +Y and bit 2
			// is +Z. For example, corner 5 (binary 101) is (+0.5, -0.5, +0.5).
			var cornerPosWorld = new Vector3[8];			// corners of a cube having width 1.0

			cornerPosWorld[0] = -halfX - halfY - halfZ;
			cornerPosWorld[1] =  halfX - halfY - halfZ;
			cornerPosWorld[2] = -halfX + halfY - halfZ;
			cornerPosWorld[3] =  halfX + halfY - halfZ;
			cornerPosWorld[4] = -halfX - halfY + halfZ;
			cornerPosWorld[5] =  halfX - halfY + halfZ;
			cornerPosWorld[6] = -halfX + halfY + halfZ;
			cornerPosWorld[7] =  halfX + halfY + halfZ;

			// With these values every U expression below reduces to a whole number from 0 to 3,
			// and every V to 0 or 1. The multiplier 0, 1 or 2 on UV_SIZ picks a band of U. For
			// example, the second front-right vertex gets U = 1*1 + 1 - 0 = 2.
			const float		LHS_U = 0.0f;
			const float		LHS_V = 0.0f;
			const float		UV_SIZ = 1.0f;
			uint		RGBA = Colours.White;
			// Each labelled pair of triangles is one face: corners 0,4,6,2 form x = -0.5; 4,5,7,6
			// form z = +0.5; 1,3,7,5 form x = +0.5; 0,2,1,3 form z = -0.5; 2,6,7,3 form y = +0.5;
			// and 0,1,4,5 form y = -0.5. The faces share U bands in pairs: x = -0.5 and z = -0.5
			// use 0 to 1, z = +0.5 and y = +0.5 use 1 to 2, and x = +0.5 and y = -0.5 use 2 to 3.
			int idx = 0;
			// top-left
			cubeVerts[idx].Position = cornerPosWorld[0];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[4];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[6];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			// top-right
			cubeVerts[idx].Position = cornerPosWorld[0];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[6];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[2];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, LHS_V);
			idx++;
			// front-right
			cubeVerts[idx].Position = cornerPosWorld[4];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[5];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[7];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			// front-left
			cubeVerts[idx].Position = cornerPosWorld[4];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[7];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[6];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, LHS_V);
			idx++;
			// right-right
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[3];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[7];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, LHS_V);
			idx++;
			// right-left
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[7];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[5];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			// bottom
			// top-left
			cubeVerts[idx].Position = cornerPosWorld[0];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[2];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			// bottom-right
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[2];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[3];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, LHS_V);
			idx++;
			// back-right
			cubeVerts[idx].Position = cornerPosWorld[2];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[6];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[3];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 0.0f + LHS_U, LHS_V);
			idx++;
			// back-left
			cubeVerts[idx].Position = cornerPosWorld[6];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[7];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[3];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 1.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			// top
			// front-left
			cubeVerts[idx].Position = cornerPosWorld[0];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[4];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, LHS_V);
			idx++;
			// front-right
			cubeVerts[idx].Position = cornerPosWorld[1];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, 1.0f - LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[5];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + UV_SIZ - LHS_U, LHS_V);
			idx++;
			cubeVerts[idx].Position = cornerPosWorld[4];
			cubeVerts[idx].Colour   = RGBA;
			cubeVerts[idx].TexCoords0  = new Vector2( UV_SIZ * 2.0f + LHS_U, LHS_V);
			idx++;

			// Checks the hand-written list, so adding or dropping a vertex above throws here
			// instead of uploading an array whose tail is still zeroed.
			if (idx != vertexCount) {
				throw new System.Exception("Cube has wrong number of vertices!");
			}

			CubePrim.SetData( ref cubeVerts, vertexCount );


			//
			// wireframe cube
			//
			WireCubePrim = new HSPrimitive( VertexPC.Format, HSPrimitive.PrimitiveType.Lines );

			vertexCount = 24;		// 12 edges of 2 verts each
			var wireCubeVerts = new VertexPC[vertexCount];

			sz = 1.0f;
			halfX = new Vector3( sz*0.5f, 0.0f, 0.0f );
			halfY = new Vector3( 0.0f, sz*0.5f, 0.0f );
			halfZ = new Vector3( 0.0f, 0.0f, sz*0.5f );

			// The corners are renumbered for this cube. Corners 0 to 3 walk around the z = -0.5
			// face and 4 to 7 walk around the z = +0.5 face in the same turn, so corner k and
			// corner k+4 sit at matching positions.
			cornerPosWorld = new Vector3[8];			// corners of a cube having width 1.0

			cornerPosWorld[0] = -halfX - halfY - halfZ;
			cornerPosWorld[1] =  halfX - halfY - halfZ;
			cornerPosWorld[2] =  halfX + halfY - halfZ;
			cornerPosWorld[3] = -halfX + halfY - halfZ;
			cornerPosWorld[4] = -halfX - halfY + halfZ;
			cornerPosWorld[5] =  halfX - halfY + halfZ;
			cornerPosWorld[6] =  halfX + halfY + halfZ;
			cornerPosWorld[7] = -halfX + halfY + halfZ;

			RGBA = Colours.White;
			// A line list draws each consecutive pair as a separate segment, so shared corners are
			// repeated. The first 8 vertices close the z = -0.5 ring, the next 8 close the z =
			// +0.5 ring, and the last 8 join corner k to corner k+4.
			idx = 0;
			wireCubeVerts[idx].Position = cornerPosWorld[0];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[1];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[1];		// ensure unique pos between units
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[2];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[2];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[3];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[3];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[0];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[4];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[5];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[5];		// ensure unique pos between units
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[6];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[6];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[7];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[7];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[4];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[0];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[4];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[1];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[5];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[2];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[6];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[3];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;
			wireCubeVerts[idx].Position = cornerPosWorld[7];
			wireCubeVerts[idx].Colour   = RGBA;
			idx++;

			// Same count check as for the solid cube, here against 24.
			if (idx != vertexCount) {
				throw new System.Exception("Cube has wrong number of vertices!");
			}
			
			WireCubePrim.SetData( ref wireCubeVerts, vertexCount );
		}

		/// <summary>
		/// Forwards with the Standard2D shader.
		/// </summary>
		public static void BlitBuffer( HSTexture src, int src_width, int src_height, int dest_width, int dest_height, uint colour )
		{
			BlitBuffer( src, src_width, src_height, dest_width, dest_height, colour, Shaders.Standard2D );
		}

		public static void BlitBuffer( HSTexture src, int src_width, int src_height, int dest_width, int dest_height, uint colour, Shader shader )
		{
			Shader.ActiveShader   = shader;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, src );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			// The U and V scales select only the used part of a larger texture. For example, a
			// 480-wide image in a 512-wide texture gives a U scale of 480/512 = 0.9375, with zero
			// offset.
			var tc_offset_scale = new Vector4( 0.0f, 0.0f, (float)src_width/(float)src.Width, (float)src_height/(float)src.Height );
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// The unit quad is stretched to dest_width - 1 by dest_height - 1 from the origin. For
			// example, a 960 by 544 target gives a 959 by 543 quad, and its z stays 0.1.
			var world_matrix = Matrix4.Scale( (float)(dest_width - 1), (float)(dest_height - 1), 1.0f );
			RenderStateManager.SetWorldMatrix2D( ref world_matrix );
			BlitPrim.Render();
		}

		// 2D

		public static void Draw2DQuadCentred( Vector3 centre, Vector2 size, HSTexture tex, uint colour )
		{
			// Xy0 shifts only X and Y by half the size, so the centre's z is kept. For example,
			// centre (100, 50) with size (40, 20) gives top-left (80, 40).
			Draw2DQuad( centre - (size * 0.5f).Xy0, size, tex, colour, new Vector2(0.0f, 1.0f), new Vector2( 1.0f, 0.0f ) );
		}

		public static void Draw2DQuad( Vector3 topLeft, Vector2 size, HSTexture tex, uint colour )
		{
			// The default min (0, 1) and max (1, 0) become offset (0, 1) and scale (1, -1) in the
			// offset/scale uniform.
			Draw2DQuad( topLeft, size, tex, colour, new Vector2( 0.0f, 1.0f ), new Vector2( 1.0f, 0.0f ) );
		}

		public static void Draw2DQuad( Vector3 topLeft, Vector2 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs )
		{
			Draw2DQuad( topLeft, size, tex, colour, minUVs, maxUVs, Shaders.Standard2D );
		}

		public static void Draw2DQuad( Vector3 topLeft, Vector2 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs, Shader shader )
		{
			Shader.ActiveShader   = shader;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			// Packs the UV rectangle as (minU, minV, width, height). For example, min (0.25, 0)
			// with max (0.5, 1) gives (0.25, 0, 0.25, 1).
			var tc_offset_scale = new Vector4( minUVs, maxUVs.X - minUVs.X, maxUVs.Y - minUVs.Y ); 
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// The scale acts on the unit quad first and the translation second. The quad therefore
			// spans topLeft to topLeft + size, at z = topLeft.z + 0.1.
			var world_matrix = Matrix4.Translation( topLeft ) * Matrix4.Scale( new Vector3( size, 1.0f ) );
			RenderStateManager.SetWorldMatrix2D( ref world_matrix );
			BlitPrim.Render();
		}

		public static void Draw2DQuadRotated( Vector3 centre, float rotation, Vector2 size, HSTexture tex, uint colour )
		{
			// Uses whole-texture UVs with the same V order as Draw2DQuad, and the Standard2D
			// shader.
			Draw2DQuadRotated( centre, rotation, size, tex, colour, new Vector2( 0.0f, 1.0f ), new Vector2( 1.0f, 0.0f ), Shaders.Standard2D );
		}

		public static void Draw2DQuadRotated( Vector3 centre, float rotation, Vector2 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs, Shader shader )
		{
			Shader.ActiveShader   = shader;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			var tc_offset_scale = new Vector4( minUVs, maxUVs.X - minUVs.X, maxUVs.Y - minUVs.Y ); 
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// Read right to left: scale the unit quad to size, shift it so its middle sits on the
			// origin, rotate about Z, then move it to centre. For example, size (100, 50) spans
			// (-50, -25) to (50, 25) before rotating, so it turns about its middle.
			var world_matrix =
				Matrix4.Translation( centre ) * 
				Matrix4.RotationZ( rotation ) * 
				Matrix4.Translation( new Vector3(-size*0.5f, 0.0f) ) * 
				Matrix4.Scale( new Vector3( size, 1.0f ) );
			RenderStateManager.SetWorldMatrix2D( ref world_matrix );
			BlitPrim.Render();
		}
			
		// specify the custom pivot for a quad as a normalized percentage of its size, 
		// e.g. pivot of ( 0.5f, 0.5f ) is central pivot point
		public static void Draw2DQuadRotated( Vector3 centre, Vector2 pivot, float rotation, Vector2 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs, Shader shader )
		{
			Shader.ActiveShader   = shader;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			var tc_offset_scale = new Vector4( minUVs, maxUVs.X - minUVs.X, maxUVs.Y - minUVs.Y ); 
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// The shift is -size times pivot per component. For example, size (100, 50) with pivot
			// (0.5, 1) shifts by (-50, -50), so quad point (50, 50) lands on centre and the quad
			// turns around it; pivot (0.5, 0.5) matches the overload above.
			var world_matrix =
				Matrix4.Translation( centre ) * 
				Matrix4.RotationZ( rotation ) * 
				Matrix4.Translation( new Vector3(-size*pivot, 0.0f) ) * 
				Matrix4.Scale( new Vector3( size, 1.0f ) );
			RenderStateManager.SetWorldMatrix2D( ref world_matrix );
			BlitPrim.Render();
		}
		// 2D No Texture

		public static void Draw2DQuadNoTex( Vector3 topLeft, Vector2 size, uint colour )
		{
			// Only the colour modulate is set here, with no texture or offset/scale uniform.
			// Placement matches Draw2DQuad.
			Shader.ActiveShader   = Shaders.Standard2DNoTex;
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			var world_matrix = Matrix4.Translation( topLeft ) * Matrix4.Scale( new Vector3( size, 1.0f ) );
			RenderStateManager.SetWorldMatrix2D( ref world_matrix );
			BlitPrim.Render();
		}

		// 3D

		public static void Draw3DQuad( Matrix4 matrix, Vector2 size, HSTexture tex, uint colour )
		{
			// Defaults to the whole texture, which gives offset (0, 0) and scale (1, 1). The 2D
			// defaults instead pass V from 1 down to 0.
			Draw3DQuad( matrix, size, tex, colour, Vector2.Zero, Vector2.One );
		}

		public static void Draw3DQuad( Matrix4 matrix, Vector2 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs )
		{
			// The shader choice rests on an exact uint match: only exact white gets
			// Standard3DUnlit, and any other value, even one bit off, gets Font3D. Both shaders
			// receive the colour as the modulate uniform.
			if ( colour == Colours.White )
				Shader.ActiveShader = Shaders.Standard3DUnlit;
			else
				Shader.ActiveShader = Shaders.Font3D;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			var tc_offset_scale = new Vector4( minUVs, maxUVs.X - minUVs.X, maxUVs.Y - minUVs.Y ); 
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// The quad is scaled to size and shifted back by half its size, so it is centred on
			// matrix's origin before matrix places it. For example, size (2, 1) spans (-1, -0.5)
			// to (1, 0.5) at z 0.1 in matrix's space.
			var world_matrix = matrix * Matrix4.Translation( (size * -0.5f).Xy0 ) * Matrix4.Scale( new Vector3( size, 1.0f ) );
			// Uses the 3D world-matrix setter, where the 2D methods above use SetWorldMatrix2D.
			RenderStateManager.SetWorldMatrix( ref world_matrix );
			BlitPrim.Render();
		}

		public static void Draw3DCube( Matrix4 matrix, Vector3 size, HSTexture tex, uint colour, Vector2 minUVs, Vector2 maxUVs )
		{
			// Same exact-white shader rule as Draw3DQuad.
			if ( colour == Colours.White )
				Shader.ActiveShader = Shaders.Standard3DUnlit;
			else
				Shader.ActiveShader = Shaders.Font3D;
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			var tc_offset_scale = new Vector4( minUVs, maxUVs.X - minUVs.X, maxUVs.Y - minUVs.Y ); 
			Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, tc_offset_scale );
			// The cube is already centred on the origin, so a scale alone is enough before matrix.
			// For example, size (2, 1, 1) spans x from -1 to 1.
			var world_matrix = matrix * Matrix4.Scale( size );
			RenderStateManager.SetWorldMatrix( ref world_matrix );
			CubePrim.Render();
		}

		public static void Draw3DWireCube( Matrix4 matrix, Vector3 size, uint colour, float lineWidth = 1.0f )
		{
			Shader.ActiveShader = Shaders.Line3D;
			Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, colour );
			// This is the only draw method here that sets the light uniforms, and it sets them to
			// the no-lighting case.
			LightManager.SetLightUniformsForNoLighting();
			var world_matrix = matrix * Matrix4.Scale( size );
			// The line width is set on every call, so leaving out the argument sets it back to 1.0
			// rather than keeping an earlier width.
			RenderStateManager.SetLineWidth( lineWidth );
			RenderStateManager.SetWorldMatrix( ref world_matrix );
			WireCubePrim.Render();
		}
	}
}
