/*
 * Turns a string into a textured quad. The constructor draws the message in white onto a
 * transparent image sized by the font, copies it into a new texture, and builds a unit-square
 * triangle strip whose corners map to the texture's corners. Render scales that quad to the text's
 * pixel size and tints it. Dispose releases the texture and the primitive.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class TextObject : IDisposable
	{
		public HSTexture Tex;
		public HSPrimitive Prim;
		public string Message;
		public int Width;
		public int Height;
		public Font OurFont;

		public TextObject(Font font, string message)
		{
			Message = message;
			OurFont = font;
			Width = font.GetTextWidth(message);
			Height = font.Metrics.Height;
			using (Image textimg = new Sce.PlayStation.Core.Imaging.Image(ImageMode.Rgba, 
				new ImageSize(Width, Height), new ImageColor(0,0,0,0)))
			{
				textimg.DrawText(Message, new ImageColor(255, 255, 255, 255), 
					font, new ImagePosition(0, 0));
				Tex = HSTexture.CreateBlank("Message: " + message, Width, Height, PixelFormat.Rgba);
				Tex.PSSTexture.SetPixels(0, textimg.ToBuffer());
			}

			Prim = new HSPrimitive (VertexPCT.Format, HSPrimitive.PrimitiveType.TriStrip);
			VertexPCT[] verts = new VertexPCT[4];
			verts [0].Position = new Vector3 (0, 0, 0);
			verts [0].Colour = Colours.White;
			verts [0].TexCoords0 = new Vector2 (0, 0); // uv
			verts [1].Position = new Vector3 (1, 0, 0);
			verts [1].Colour = Colours.White;
			verts [1].TexCoords0 = new Vector2 (1, 0); // uv
			verts [2].Position = new Vector3 (0, 1, 0);
			verts [2].Colour = Colours.White;
			verts [2].TexCoords0 = new Vector2 (0, 1); // uv
			verts [3].Position = new Vector3 (1, 1, 0);
			verts [3].Colour = Colours.White;
			verts [3].TexCoords0 = new Vector2 (1, 1); // uv
			Prim.SetData<VertexPCT> (ref verts, 4);
		}
		
		public void Dispose()
		{
			if (Tex != null)
			{
				Tex.Dispose();
			}
			if (Prim != null)
			{
				Prim.Dispose();
			}
		}

		/// <summary>
		/// The world matrix stretches the unit quad to Width and Height times scale at pos, so 100
		/// by 20 pixel text at scale 2 covers 200 by 40. Colour modulates the white glyphs.
		/// </summary>
		public void Render(Vector3 pos, uint colour, float scale)
		{
			Shader.ActiveShader = Shaders.Font2D;
			Matrix4 wm = Matrix4.Translation(pos) * 
				Matrix4.Scale(Width * scale, Height * scale, 1.0f);
			RenderStateManager.SetWorldMatrix2D(ref wm);
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, Tex);
			Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, colour);
			Prim.Render();
		}
	}
}
