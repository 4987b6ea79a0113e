/*
 * Batches textured, coloured quads cut from one sprite sheet into a shared static vertex array and
 * draws them with one render call. Init must run first to create the array and the dynamic
 * primitive. Each batch then runs StartDrawingSprites, any number of DrawSprite or
 * DrawCircularWipeSprite calls, and then EndDrawingSprites (3D unlit) or EndDrawingSprites2D.
 * Because all state is static, only one batch can be open at a time: a non-null tex marks an open
 * block, and both End methods clear it.
 */
using System;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	// Class to help manually services sprite draw requests.
	// Sprites are batched up by texture for optimal drawing
	public class SpriteDrawingTools
	{
		/// <summary>
		/// World matrix for the whole batch, applied only when the batch is ended.
		/// </summary>
		private static Matrix4		drawMat;
		private static HSTexture	tex;
		/// <summary>
		/// Grid size of the sheet in cells, used to turn a sprite's column and row into a UV range.
		/// </summary>
		private static int			numSpritesOnPageX, numSpritesOnPageY;

		private static VertexPCT[]				verts;
		private static HSDynamicPrimitive		prim;
		/// <summary>
		/// Number of vertices written in the current batch; it is passed to SetData as the count to
		/// upload.
		/// </summary>
		private static int						vertIndex;

		public static void Init()
		{
			// Starting capacity of 6144 vertices; the draw methods double it whenever a sprite
			// might not fit.
			verts = new VertexPCT[512 * 12];
			prim = new HSDynamicPrimitive( VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles );
		}

		// starts a group of drawing sprites from the passed in texture
		public static void StartDrawingSprites( Matrix4 mat, HSTexture texture, int spritesOnPageX, int spritesOnPageY )
		{
			// tex doubles as the open-block flag, so a second Start without an End throws rather
			// than mixing two textures in one batch.
			if ( tex != null )
			{
				throw new ApplicationException( "Attempt to draw inside an exist sprite draw block!" );
			}

			drawMat = mat;
			tex = texture;
			numSpritesOnPageX = spritesOnPageX;
			numSpritesOnPageY = spritesOnPageY;

			// Rewinding the index drops the previous batch's vertices but reuses the array.
			vertIndex = 0;
		}
		
		// Adds a sprite drawer to the batch
		public static void DrawSprite( Vector2 centrePos,
									   Vector2 size,
									   int spriteXIndex,
									   int spriteYIndex,
									   uint col )
		{
			// A negative height turns on flipY; the negative height also makes vDisp point the
			// other way.
			DrawSprite( centrePos, size, spriteXIndex, spriteYIndex, col, (size.Y<0.0f) );
		}
		// Adds a sprite drawer to the batch
		public static void DrawSprite( Vector2 centrePos,
									   Vector2 size,
									   int spriteXIndex,
									   int spriteYIndex,
									   uint col,
									   bool flipY )
		{
			// Makes room for the six vertices below; Array.Resize keeps the vertices already
			// written.
			if ( vertIndex+6 >= verts.Length )
			{
				Array.Resize( ref verts, verts.Length * 2 );
			}

			// Set up some textures params and code.
			float		spriteWidthInUV = 1.0f / (float)numSpritesOnPageX;
			float		spriteHeightInUV = 1.0f / (float)numSpritesOnPageY;
			// Half-texel inset keeps sampling inside the cell, e.g. 4 columns on a 256-wide
			// texture give cell width 0.25 and inset about 0.00195, so column 1 spans U 0.25195 to
			// 0.49805.
			float		insetFixU = 0.5f / (float)tex.Width;
			float		insetFixV = 0.5f / (float)tex.Height;
			float		leftU = ((float)spriteXIndex		* spriteWidthInUV) + insetFixU;
			float		rightU = (((float)spriteXIndex+1.0f)	* spriteWidthInUV) - insetFixU;
			// Vertices at fTopCorner's row take V from the row+1 edge, and those offset by +size.Y
			// take V from the row edge.
			float		topV = (((float)spriteYIndex+1.0f)	* spriteHeightInUV) - insetFixV;
			float		botV = ((float)spriteYIndex		* spriteHeightInUV) + insetFixV;
			if ( flipY )
			{
				float swap = topV;
				topV = botV;
				botV = swap;
			}
			
			// Calc screen pos
			Vector3		fTopCorner = (centrePos.Xy0) - (size * 0.5f).Xy0;
			Vector3		hDisp = new Vector3( size.X, 0.0f, 0.0f );
			Vector3		vDisp = new Vector3( 0.0f, size.Y, 0.0f );
			
			// Positions
			verts[vertIndex].Position = fTopCorner;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( leftU, topV );
			vertIndex++;
			verts[vertIndex].Position = fTopCorner+hDisp;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( rightU, topV );
			vertIndex++;
			verts[vertIndex].Position = fTopCorner+vDisp;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( leftU, botV );
			vertIndex++;
			verts[vertIndex].Position = fTopCorner+hDisp;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( rightU, topV );
			vertIndex++;
			verts[vertIndex].Position = fTopCorner+vDisp;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( leftU, botV );
			vertIndex++;
			verts[vertIndex].Position = fTopCorner+hDisp+vDisp;
			verts[vertIndex].Colour = col;
			verts[vertIndex].TexCoords0 = new Vector2( rightU, botV );
			vertIndex++;
		}
		
		// Adds a sprite drawer to the batch
		public static void DrawCircularWipeSprite( Vector2 centrePos, Vector2 size, int spriteXIndex, int spriteYIndex, uint col, float angle )
		{
			// Angle is in radians; near-zero or negative angles add no vertices.
			if ( angle <= 0.001f )
			{
				// do nothing
				return;
			}
			else if ( angle >= Math.PI * 2.0 - 0.001 )
			{
				// not actually a wipe - just draw sprite normally so no dodgy edges
				DrawSprite( centrePos, size, spriteXIndex, spriteYIndex, col );
				return;
			}

			// Overly complicated drawing routine to draw a rectangle with a central beam following the given angle,
			// sizes and tex coords along the ray directions and perpendicular directions
			if ( vertIndex+15 >= verts.Length )
			{
				Array.Resize( ref verts, verts.Length * 2 );
			}

			// Set up some textures params and code.
			float		spriteWidthInUV = 1.0f / (float)numSpritesOnPageX;
			float		spriteHeightInUV = 1.0f / (float)numSpritesOnPageY;
			float		insetFixU = 0.5f / (float)tex.Width;
			float		insetFixV = 0.5f / (float)tex.Height;
			float		leftU = ((float)spriteXIndex		* spriteWidthInUV) + insetFixU;
			float		rightU = (((float)spriteXIndex+1.0f)	* spriteWidthInUV) - insetFixU;
			float		topV = (((float)spriteYIndex+1.0f)	* spriteHeightInUV) - insetFixV;
			float		botV = ((float)spriteYIndex		* spriteHeightInUV) + insetFixV;
			
			// Extra flipping code, in case spriteSize is -ve
			if ( size.Y < 0.0f )
			{
				float swap = topV;
				topV = botV;
				botV = swap;
			}

			// Precalcs
			Vector3	centre = centrePos.Xy0;
			Vector3	halfHorizDisp = new Vector3( size.X * 0.5f, 0.0f, 0.0f );
			Vector3	halfVertDisp = new Vector3( 0.0f, size.Y * 0.5f, 0.0f );
			Vector2 uvCentre = new Vector2( (leftU+rightU) * 0.5f, (topV+botV) * 0.5f );
			Vector2 halfHorizUVDisp = new Vector2( (rightU-leftU) * 0.5f, 0.0f );
			Vector2 halfVertUVDisp = new Vector2( 0.0f, (botV-topV) * 0.5f );
			
			// create ray
			float	sinAngle = (float)Math.Sin((double)angle);
			float	cosAngle = (float)Math.Cos((double)angle);

			int	endQuadrant;
			Vector3	endPoint;
			// The larger component decides which edge the ray hits, and dividing by it scales that
			// component to ±1. For example, angle π/2 gives sin 1 and cos about 0, so the right
			// edge is hit at (1, ~0) with endQuadrant 1.
			if ( Math.Abs(sinAngle) < Math.Abs(cosAngle) )
			{
				// Vertical side of the quad
				if ( cosAngle >= 0.0f )
				{
					// Top side of quad
					endPoint = new Vector3( sinAngle/cosAngle, 1.0f, 0.0f );
					// The +Y edge is split at its midpoint: 0 for the +X half near the start, 4
					// for the −X half near a full turn.
					endQuadrant = (sinAngle<0.0f) ? 4 : 0;
				}
				else
				{
					// Bottom side of quad
					endPoint = new Vector3( sinAngle/-cosAngle, -1.0f, 0.0f );
					endQuadrant = 2;
				}
			}
			else
			{
				// Horizontal side of the quad
				if ( sinAngle < 0.0f )
				{
					// Left side of quad
					endPoint = new Vector3( -1.0f, cosAngle/-sinAngle, 0.0f );
					endQuadrant = 3;
				}
				else
				{
					// Right side of quad
					endPoint = new Vector3( 1.0f, cosAngle/sinAngle, 0.0f );
					endQuadrant = 1;
				}
			}
			
			// Calc UVs and Vertices for end point of wipe sprite
			Vector2 uvEndPoint = uvCentre + endPoint.X * halfHorizUVDisp + endPoint.Y * halfVertUVDisp;
			endPoint = centre + endPoint.X * halfHorizDisp + endPoint.Y * halfVertDisp;
			
			// Draw edges of quad up to start
			// Quadrant 0
			if ( endQuadrant >= 0 )
			{
				// Positions
				verts[vertIndex].Position = centre;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre;
				vertIndex++;
				verts[vertIndex].Position = centre+halfVertDisp;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre+halfVertUVDisp;
				vertIndex++;
				if ( endQuadrant == 0 )
				{
					verts[vertIndex].Position = endPoint;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvEndPoint;
					vertIndex++;
				}
				else
				{
					verts[vertIndex].Position = centre+halfHorizDisp+halfVertDisp;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvCentre + halfHorizUVDisp + halfVertUVDisp;
					vertIndex++;
				}
			}
			
			// Quadrant 1
			if ( endQuadrant >= 1 )
			{
				// Positions
				verts[vertIndex].Position = centre;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre;
				vertIndex++;
				verts[vertIndex].Position = centre+halfHorizDisp+halfVertDisp;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre + halfHorizUVDisp + halfVertUVDisp;
				vertIndex++;
				if ( endQuadrant == 1 )
				{
					verts[vertIndex].Position = endPoint;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvEndPoint;
					vertIndex++;
				}
				else
				{
					verts[vertIndex].Position = centre+halfHorizDisp-halfVertDisp;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvCentre + halfHorizUVDisp - halfVertUVDisp;
					vertIndex++;
				}
			}
			
			// Quadrant 2
			if ( endQuadrant >= 2 )
			{
				// Positions
				verts[vertIndex].Position = centre;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre;
				vertIndex++;
				verts[vertIndex].Position = centre+halfHorizDisp-halfVertDisp;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre + halfHorizUVDisp - halfVertUVDisp;
				vertIndex++;
				if ( endQuadrant == 2 )
				{
					verts[vertIndex].Position = endPoint;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvEndPoint;
					vertIndex++;
				}
				else
				{
					verts[vertIndex].Position = centre-halfHorizDisp-halfVertDisp;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvCentre - halfHorizUVDisp - halfVertUVDisp;
					vertIndex++;
				}
			}

			// Quadrant 3
			if ( endQuadrant >= 3 )
			{
				// Positions
				verts[vertIndex].Position = centre;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre;
				vertIndex++;
				verts[vertIndex].Position = centre-halfHorizDisp-halfVertDisp;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre - halfHorizUVDisp - halfVertUVDisp;
				vertIndex++;
				if ( endQuadrant == 3 )
				{
					verts[vertIndex].Position = endPoint;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvEndPoint;
					vertIndex++;
				}
				else
				{
					verts[vertIndex].Position = centre-halfHorizDisp+halfVertDisp;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvCentre - halfHorizUVDisp + halfVertUVDisp;
					vertIndex++;
				}
			}
			
			// Quadrant 4
			if ( endQuadrant >= 4 )
			{
				// Positions
				verts[vertIndex].Position = centre;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre;
				vertIndex++;
				verts[vertIndex].Position = centre-halfHorizDisp+halfVertDisp;
				verts[vertIndex].Colour = col;
				verts[vertIndex].TexCoords0 = uvCentre - halfHorizUVDisp + halfVertUVDisp;
				vertIndex++;
				if ( endQuadrant == 4 )
				{
					verts[vertIndex].Position = endPoint;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvEndPoint;
					vertIndex++;
				}
				else
				{
					verts[vertIndex].Position = centre+halfVertDisp;
					verts[vertIndex].Colour = col;
					verts[vertIndex].TexCoords0 = uvCentre + halfVertUVDisp;
					vertIndex++;
				}
			}
		}
		
		/// <summary>
		/// Uploads the batch and draws it with the unlit 3D shader using the stored matrix and
		/// texture.
		/// </summary>
		public static void EndDrawingSprites()
		{
			// An empty batch draws nothing but is still closed below.
			if ( vertIndex > 0 )
			{
				prim.SetData( ref verts, vertIndex );

				Shader.ActiveShader = Shaders.Standard3DUnlit;				
				RenderStateManager.SetWorldMatrix( ref drawMat );
				LightManager.SetLightUniformsForNoLighting();
				Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
				Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, Colours.White );
				// Zero offset and unit scale leave the per-vertex UVs as computed.
				Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4( 0.0f, 0.0f, 1.0f, 1.0f ) );

				prim.Render();
			}
			// Clearing tex closes the block so StartDrawingSprites may be called again.
			tex = null;
		}
		
		/// <summary>
		/// Same as EndDrawingSprites, but uses the 2D shader and 2D world matrix and sets no light
		/// uniforms.
		/// </summary>
		public static void EndDrawingSprites2D()
		{
			if ( vertIndex > 0 )
			{
				prim.SetData( ref verts, vertIndex );

				Shader.ActiveShader = Shaders.Standard2D;				
				RenderStateManager.SetWorldMatrix2D( ref drawMat );
				Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, tex );
				Shader.ActiveShader.SetUniformCol( Shader.ShaderUniform.VertexColourModulate, Colours.White );
				Shader.ActiveShader.SetUniform( Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4( 0.0f, 0.0f, 1.0f, 1.0f ) );

				prim.Render();
			}
			tex = null;
		}

	}
}
