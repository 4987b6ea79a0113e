/*
 * A static registry of shader programs loaded from embedded resources. InitShaders loads
 * Standard2D first and makes it active, so text can be drawn during loading. Unless loadAll is
 * false, it then loads the rest and switches to Standard3D. LoadOtherShaders can also be called on
 * its own with a callback for progress reporting. Every Shader field apart from Standard2D stays
 * null until LoadOtherShaders runs.
 */
using System;
using Sce.PlayStation.Core; 
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class Shaders
	{
		[FlagsAttribute]
		public enum RenderingFeatures : int
		{
			None                = 0,
			DiffuseTexture      = 1 << 0,
			NormalMap           = 1 << 1,
			AOMap               = 1 << 2,
			Lighting            = 1 << 3,
			SpecularLighting    = 1 << 4,
			
			/// <summary>
			/// All sets every non-sign bit of the int, so it includes any combination of the
			/// defined flags.
			/// </summary>
			All                 = 0x7FFFFFFF,
		}
		/// <summary>
		/// Defaults to All, so no feature flag is excluded unless this is narrowed.
		/// </summary>
		public static RenderingFeatures AllowedRenderingFeatures = RenderingFeatures.All;
		
		// Standard shaders
		public static Shader Standard3D = null;
		public static Shader Standard3DUnlit = null;
		public static Shader Standard3DNoTex = null;
		public static Shader Standard3DAO = null;
		public static Shader Standard3DPixelLighting = null;
		public static Shader Standard3DPixelLightingAO = null;
		public static Shader Standard3DPixelLightingNormalMap = null;
		public static Shader Standard3DPixelLightingNormalMapAO = null;
		public static Shader Line3D = null;
		public static Shader Font2D = null;
		public static Shader Font3D = null;
		public static Shader Particle3D = null;
		public static Shader Standard2D = null;
		public static Shader Standard2DNoTex = null;
		
		public static Shader GaussianBlur = null;
		public static Shader HighPassFilter = null;
		public static Shader BloomMerge = null;
		
		public static void InitShaders(bool loadAll = true)
		{
			// Need basic 2D shader for rendering loading screen text
			Standard2D = Shader.LoadFromResource("PSSCommon.Shaders.Standard2D");
			Shader.ActiveShader = Standard2D;
			
			if (loadAll)
			{
				LoadOtherShaders();
				// Standard3D is made active only after LoadOtherShaders has assigned it; before
				// that it is null.
				Shader.ActiveShader = Standard3D;
			}
		}
		
		public delegate void LoadProgressCallback();
		/// <summary>
		/// The callback runs once after each of the 16 loads, so a caller can report progress as a
		/// count out of 16.
		/// </summary>
		public static void LoadOtherShaders(LoadProgressCallback callback = null)
		{
			Standard2DNoTex = Shader.LoadFromResource("PSSCommon.Shaders.Standard2DNoTex");
			if (callback != null) callback();
			Standard3D = Shader.LoadFromResource("PSSCommon.Shaders.Standard3D");
			if (callback != null) callback();
			Standard3DUnlit = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DUnlit");
			if (callback != null) callback();
			Standard3DNoTex = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DNoTex");
			if (callback != null) callback();
			Standard3DAO = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DAO");
			if (callback != null) callback();
			Standard3DPixelLighting = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DPixelLighting");
			if (callback != null) callback();
			Standard3DPixelLightingAO = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DPixelLightingAO");
			if (callback != null) callback();
			Standard3DPixelLightingNormalMap = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DPixelLightingNormalMap");
			if (callback != null) callback();
			Standard3DPixelLightingNormalMapAO = Shader.LoadFromResource("PSSCommon.Shaders.Standard3DPixelLightingNormalMapAO");
			if (callback != null) callback();
			Line3D = Shader.LoadFromResource("PSSCommon.Shaders.Line3D");
			if (callback != null) callback();
			Font2D = Shader.LoadFromResource("PSSCommon.Shaders.Font2D");
			if (callback != null) callback();
			Font3D = Shader.LoadFromResource("PSSCommon.Shaders.Font3D");
			if (callback != null) callback();
			Particle3D = Shader.LoadFromResource("PSSCommon.Shaders.Particle3D");
			if (callback != null) callback();
			GaussianBlur = Shader.LoadFromResource("PSSCommon.Shaders.GaussianBlur");
			if (callback != null) callback();
			HighPassFilter = Shader.LoadFromResource("PSSCommon.Shaders.HighPassFilter");
			if (callback != null) callback();
			BloomMerge = Shader.LoadFromResource("PSSCommon.Shaders.BloomMerge");
			if (callback != null) callback();
		}
	}
}
