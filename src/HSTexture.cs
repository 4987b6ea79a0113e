/*
 * Wraps a Texture2D with a name, size and estimated byte count, and keeps every instance in a
 * static list with a running memory total. The private constructor registers each instance and
 * adds its estimate. Dispose unbinds texture units 0 to 2, releases the GPU texture, and removes
 * the entry once. Textures are made blank, as render targets, as a copy of the back buffer, or
 * loaded from PNG. A PNG load first asks the current asset set for the file name, so loading the
 * same name again returns the registered instance.
 */
using System;
using System.Collections.Generic;
using PSSCommon;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class HSTexture : IDisposable
	{
		public String		Name;
		public int			Width;
		public int			Height;
		
		public Texture2D	PSSTexture;

		public int			memory = 0;

		static public int	TotalMemoryUsed = 0;
		static public List<HSTexture> list = new List<HSTexture>();

		HSTexture(String name, int width, int height)
		{
			Name = name;
			Width = width;
			Height = height;
			// The estimate assumes 4 bytes per pixel whatever pixel format is later chosen.
			memory = Width * Height * 4;
			TotalMemoryUsed += memory;
			list.Add(this);
		}

		public void Dispose()
		{
			if(PSSTexture != null)
			{
				// Clears units 0, 1 and 2 so the context no longer points at the texture being
				// released.
				for(int i=0; i<3; i++)
					Unbind(i);
				PSSTexture.Dispose();
				PSSTexture = null;
			}
			// The Contains check keeps a second Dispose from subtracting the memory twice.
			if(list.Contains(this))
			{
				TotalMemoryUsed -= memory;
				list.Remove(this);
			}
		}
		
		public static HSTexture CreateBlank(String name, int width, int height, PixelFormat format)
		{
			HSTexture tex = new HSTexture(name, width, height);
			tex.PSSTexture = new Texture2D(width, height, false, format);
			tex.PSSTexture.SetWrap(TextureWrapMode.Repeat);
			return tex;
		}

		public static HSTexture CreateRenderTarget(String name, int width, int height, PixelFormat format)
		{
			HSTexture tex = new HSTexture(name, width, height);
			// The Renderable option is what lets this texture be used as a drawing target.
			tex.PSSTexture = new Texture2D(width, height, false, format, PixelBufferOption.Renderable);
			tex.PSSTexture.SetWrap(TextureWrapMode.Repeat);
			return tex;
		}

		public static HSTexture CreateFromRenderContext()
		{
			HSTexture tex = new HSTexture("BackBufferCopy", DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
			PixelFormat format = PixelFormat.Rgba;
		    // Matches the current frame buffer's colour format when one is set, and otherwise uses
		    // Rgba.
		    if(Renderer.Context.GetFrameBuffer() != null)
				format = Renderer.Context.GetFrameBuffer().ColorFormat;
			tex.PSSTexture = new Texture2D(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, false, format);
			return tex;
		}

		public void CaptureFromRenderContext()
		{
			// Copies the whole display area to the texture origin, so the texture should be at
			// least display-sized, as CreateFromRenderContext makes it.
			Renderer.Context.ReadPixels(PSSTexture, 0, 0, 0, 0, 0, DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
		}

		public static HSTexture LoadFromPNG(String filename, PixelFormat format = PixelFormat.None)
		{
			// All references to bitmap texture should be PNG so fix up any files that
			// are trying to reference a BPT file.
			filename = FileUtils.ChangeExtension(filename, "png");

			if(PSSCommon.AssetSet.CurrentAssetSet != null)
			{
				HSTexture tex = PSSCommon.AssetSet.CurrentAssetSet.GetNamedAsset<HSTexture>(filename);
				if(tex != null)
				{
					return tex;
				}
			}

			Console.WriteLine("Loading texture "+filename);

			// Size 0 makes the constructor add nothing to the total; the real size and estimate
			// are filled in after the file loads.
			HSTexture texture = new HSTexture(filename, 0, 0);

			// check what our colour format should be
			if(format==0)
			{
				format = PixelFormat.Rgba;
				if(filename.EndsWith("_ao.png"))
					format = PixelFormat.LuminanceAlpha;
				else if(filename.EndsWith("_alpha_c.png"))
					format = PixelFormat.LuminanceAlpha;
			}

			texture.PSSTexture = new Texture2D(filename, false, format);
			texture.PSSTexture.SetWrap(TextureWrapMode.Repeat);
			texture.Width = texture.PSSTexture.Width;
			texture.Height = texture.PSSTexture.Height;
			// The estimate is 2 bytes per pixel for LuminanceAlpha and 4 otherwise. For example, a
			// 256x256 _ao.png counts as 131072 bytes.
			texture.memory = texture.Width * texture.Height;
			if(format != PixelFormat.LuminanceAlpha)
				texture.memory *= 4;
			else
				texture.memory *= 2;
			TotalMemoryUsed += texture.memory;

			// register ourselves in the current asset set
			if(PSSCommon.AssetSet.CurrentAssetSet != null)
			{
				PSSCommon.AssetSet.CurrentAssetSet.RegisterAsset<HSTexture>(filename, texture);
			}

			return texture;
		}
		
		public void Bind(int tex_unit)
		{
			Renderer.Context.SetTexture(tex_unit, PSSTexture);
		}
		
		static public void Unbind(int tex_unit)
		{
			Renderer.Context.SetTexture(tex_unit, null);
		}

		public override string ToString ()
		{
			return "Texture "+Name+" ("+Width+","+Height+")";
		}
	}
}
