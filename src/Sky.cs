/*
 * Builds a cube of 36 vertices, two triangles on each of six faces, centred on the origin with
 * edge length size, and draws it around the camera by removing the view translation. Each texture
 * holds three faces in side-by-side thirds: the first 18 vertices map -X, +Z and +X onto columns
 * 0, 1 and 2 of Texture[0], and the last 18 map -Z, +Y and -Y onto Texture[1]. LoadTextures
 * supplies the pair in that slot order, and GetRenderBounds reports full-screen coverage so the
 * world gives the sky a full-display footprint.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	// Skybox
	// 
	// One skybox is a good enough approximation of space 
	// for most games
	//
	public class Sky : Entity
	{
		HSPrimitive Prim;
		HSTexture[] Texture = new HSTexture[2];
		
		/// <summary>
		/// The textures array needs at least two entries and only the first two are used; size is
		/// the full edge length, so the corners sit at plus or minus size/2.
		/// </summary>
		public Sky(HSTexture[] textures, float size = 1000)
		{
			Texture[0] = textures[0];
			Texture[1] = textures[1];
			Prim = new HSPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles);
			int numVertices = 36;
			VertexPCT[] vx = new VertexPCT[numVertices];
			Vector3 s1 = new Vector3(size / 2, 0, 0);
			Vector3 s2 = new Vector3(0, size / 2, 0);
			Vector3 s3 = new Vector3(0, 0, size / 2);
			
			// Corner i takes +half on X when bit 0 of i is set, on Y for bit 1 and on Z for bit 2,
			// and -half otherwise; e.g. pos[5] is (+,-,+).
			Vector3[] pos = new Vector3[8];
			pos[0] = -s1 - s2 - s3;
			pos[1] = s1 - s2 - s3;
			pos[2] = -s1 + s2 - s3;
			pos[3] = s1 + s2 - s3;
			pos[4] = -s1 - s2 + s3;
			pos[5] = s1 - s2 + s3;
			pos[6] = -s1 + s2 + s3;
			pos[7] = s1 + s2 + s3;
			
			// Inset the texture coordinates by half a texel
			float tx = 0.5f / Texture[0].Width;
			// Both textures get insets computed from Texture[0]'s size; e.g. a width of 512 gives
			// tx of about 0.00098, which keeps samples off the neighbouring face's column.
			float ty = 0.5f / Texture[0].Height;			
			// Each texture is cut into three equal columns; adding tu*k selects column k, so
			// column 1 spans u from 1/3 + tx to 2/3 - tx.
			float tu = 1.0f / 3.0f;
			
			uint c = Colours.White;
			
			// First face is the -X side, whose corners all have negative x, in column 0 of
			// Texture[0]; v alternates between ty and 1-ty for its two edges.
			int i = 0;
			vx[i].Position = pos[4];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, 1-ty);	
			++i;
			
			vx[i].Position = pos[0];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[6];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[6];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[0];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, 1-ty);
			++i;
	
			vx[i].Position = pos[2];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, ty);
			++i;
	
			// Second face is the +Z side, in column 1 of Texture[0].
			vx[i].Position = pos[5];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, 1-ty);
			++i;
	
			vx[i].Position = pos[4];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[7];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[7];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[4];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[6];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, ty);
			++i;
			
			// Third face is the +X side, in column 2, ending Texture[0]'s 18 vertices.
			vx[i].Position = pos[3];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[7];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, ty);
			++i;
			
			vx[i].Position = pos[7];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, ty);
			++i;
			
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[5];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, 1-ty);
			++i;
			
			// Fourth face starts the Texture[1] half: the -Z side in column 0.
			vx[i].Position = pos[2];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[0];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[2];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tu-tx, ty);
			++i;
	
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[3];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*0+tx, ty);
			++i;
			
			// Fifth face is the +Y side, in column 1 of Texture[1].
			vx[i].Position = pos[6];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[2];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, ty);
			++i;
			
			vx[i].Position = pos[3];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[7];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[6];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[3];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*1+tu-tx, ty);
			++i;
			
			// Sixth face is the -Y side, in column 2 of Texture[1].
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[0];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, 1-ty);
			++i;
			
			vx[i].Position = pos[4];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, ty);
			++i;
			
			vx[i].Position = pos[5];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, ty);
			++i;
			
			vx[i].Position = pos[1];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tu-tx, 1-ty);
			++i;
			
			vx[i].Position = pos[4];
			vx[i].Colour = c;
			vx[i].TexCoords0 = new Vector2(tu*2+tx, ty);
			++i;
			
			// Catches a list shorter than 36; a longer one would already fail on the array index.
			if (i != numVertices) {
				throw new Exception("Skybox has wrong number of vertices!");
			}
			Prim.SetData(ref vx, numVertices);
			// Under the world's render comparator the largest key sorts last among opaque entities
			// and first among non-opaque ones.
			RenderSortKey = float.MaxValue;
		}

		// Base filename should include path and the leading part of the filename.
		// Common suffixes "a.png" and "b.png" will be added to yield the two texture files
		public static HSTexture[] LoadTextures(string base_filename)
		{
			HSTexture[] textures = new HSTexture[2];
			// Slot 0 textures the first three faces drawn and slot 1 the last three.
			textures[0] = HSTexture.LoadFromPNG(base_filename + "a.png");
			textures[1] = HSTexture.LoadFromPNG(base_filename + "b.png");
			return textures;
		}
		
		public override void Render() 
		{
			Shader.ActiveShader = Shaders.Standard3DUnlit;
			Matrix4 view = RenderStateManager.GetViewMatrix();
			Matrix4 skyView = view;
			// Zeroing the translation column keeps the cube centred on the camera, so moving the
			// camera never moves it relative to the sky while rotation still applies.
			skyView.ColumnW = new Vector4(0,0,0,1); 
			Matrix4 identity = Matrix4.Identity;
			
			RenderStateManager.SetWorldMatrix(ref identity);
			RenderStateManager.SetViewMatrix(ref skyView);
			// Forced depth writing stays on for both draws and is switched off again afterwards.
			RenderStateManager.EnableForceZWrite();
			Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, Colours.White);
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4(0, 0, 1, 1));
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, Texture[0]);
			// Two draws of 18 vertices each, switching textures between the halves.
			Prim.Render(0, 18);
			
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, Texture[1]);
			Prim.Render(18, 18);
			
			RenderStateManager.DisableForceZWrite();
			// Restores the original view so entities drawn after the sky use the camera
			// translation again.
			RenderStateManager.SetViewMatrix(ref view);
		}
		
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			// This doesn't matter much, since the sky is always sorted first to
			// ensure it never causes clipping of other entities.  We just need
			// a safeguard to make sure the whole viewport is redrawn when we need to.
			min = Vector3.Zero;
			max = Vector3.Zero;
			// Because of this flag the world gives the sky a full-display footprint, so whenever
			// it needs a redraw the dirty rectangle widens to the whole screen.
			coversEntireScreen = true;
			boundsAre2D = false;
		}
	}
}
