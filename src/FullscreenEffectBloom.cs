/*
 * Post-process that draws the scene through a render delegate into an offscreen colour and depth
 * target and high-pass filters that image down into a smaller bloom buffer. It then blurs the
 * bloom buffer by alternating between two bloom buffers. Finally it draws the offscreen image back
 * to the caller's framebuffer with the blurred bloom bound as a second texture. Render saves and
 * restores the caller's framebuffer and viewport around this, and Width and Height may change
 * between frames within the allocated maximum.
 */
using System;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;

namespace PSSCommon {
public class FullscreenEffectBloom : FullscreenEffect {
	public bool Active = true; // is the effect running or not?
	public int Width;			// blur target width
	public int Height;			// blur target height
	public int NumPasses = 3;	// number of Gaussian blur passes in each axis

	public float BlurMinSize = 1.0f;		// blur size of the first pass
	public float BlurMaxSize = 3.0f;		// blur size reached after the last pass

	public float FilterCutoff = 0.5f;	// source pixels lower than this will not contribute to the blur effect
	public float FilterBoost = 1.0f;	// boost on input pixels to contribute bloom even in dark areas
	public float BloomFactor = 5.0f;	// final multiplier on bloom effect before rendering
	public float TemporalBlur = 0.3f;	// amount to blur this frame with previous frame

	// internals go here
	int MaxWidth;
	/// <summary>
	/// Allocated size of both bloom buffers; Render clamps Width and Height to these.
	/// </summary>
	int MaxHeight;
	FrameBuffer OffscreenFB;
	HSTexture OffscreenBuffer;
	DepthBuffer OffscreenDepthBuffer;

	/// <summary>
	/// Ping-pong pair: each blur pass reads [0] into [1] horizontally and then [1] back into [0]
	/// vertically, so the result always ends in [0].
	/// </summary>
	FrameBuffer[] BloomFB = new FrameBuffer[2];
	HSTexture[] BloomBuffer = new HSTexture[2];

	HSPrimitive BlitPrim;

	public FullscreenEffectBloom(int max_width, int max_height) {
		MaxWidth = max_width;
		MaxHeight = max_height;
		Width = max_width;
		Height = max_height;

		// Sized to the main display, while Render draws at the current framebuffer's size;
		// BlitBuffer's texcoord scale samples only the used corner.
		OffscreenBuffer = HSTexture.CreateRenderTarget("Bloom offscreen buffer", DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, PixelFormat.Rgba);

		OffscreenDepthBuffer = new DepthBuffer(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, PixelFormat.Depth16);

		OffscreenFB = new FrameBuffer();
		OffscreenFB.SetColorTarget(OffscreenBuffer.PSSTexture, 0);
		OffscreenFB.SetDepthTarget(OffscreenDepthBuffer);

		for (int i = 0; i < 2; i++) {
			BloomBuffer[i] = HSTexture.CreateRenderTarget("Bloom buffer " + i, max_width, max_height, PixelFormat.Rgba);
			BloomFB[i] = new FrameBuffer();
			BloomFB[i].SetColorTarget(BloomBuffer[i].PSSTexture, 0);
		}

		// Unit quad from (0,0) to (1,1) that BlitBuffer and GaussianBlur scale to the target size;
		// the vertices at y 0 take v 1 and those at y 1 take v 0.
		BlitPrim = new HSPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.TriStrip);
		VertexPCT[] verts = new VertexPCT[4];
		verts[0].Position = new Sce.PlayStation.Core.Vector3(0, 0, 0.1f);
		verts[0].Colour = Colours.White;
		verts[0].TexCoords0 = new Vector2(0, 1);
		verts[1].Position = new Sce.PlayStation.Core.Vector3(1, 0, 0.1f);
		verts[1].Colour = Colours.White;
		verts[1].TexCoords0 = new Vector2(1, 1);
		verts[2].Position = new Sce.PlayStation.Core.Vector3(0, 1, 0.1f);
		verts[2].Colour = Colours.White;
		verts[2].TexCoords0 = new Vector2(0, 0);
		verts[3].Position = new Sce.PlayStation.Core.Vector3(1, 1, 0.1f);
		verts[3].Colour = Colours.White;
		verts[3].TexCoords0 = new Vector2(1, 0);
		BlitPrim.SetData(ref verts, 4);
	}

	public override void Render(RenderSceneContentsDelegate render_delegate) {
		
		if (!Active) {
			render_delegate();
			return;
		}

		ImageRect screen_viewport = Renderer.Context.GetViewport();

		// Clamped each frame, e.g. Width 0 becomes 2, and Width 800 with a MaxWidth of 480 becomes
		// 480.
		Width = Math.Min(Math.Max(Width, 2), MaxWidth);
		Height = Math.Min(Math.Max(Height, 2), MaxHeight);

		// render the scene
		FrameBuffer original_fb = Renderer.Context.GetFrameBuffer();
		int fb_width = original_fb.Width;
		int fb_height = original_fb.Height;

		Renderer.Context.SetFrameBuffer(OffscreenFB);
		Renderer.Context.SetViewport(0, 0, fb_width, fb_height);

		RenderStateManager.SetDefault2DTransforms(fb_width, fb_height);

		Renderer.Context.SetClearColor(0.0f, 0.3f, 0.8f, 1.0f);
		Renderer.Context.Clear();

		// Resets render state and drops cached values after the framebuffer switch, so the
		// delegate draws from a known default state.
		RenderStateManager.SetDefaultState();
		RenderStateManager.InvalidateAllCachedState();

		render_delegate();

		// now filter down, render and blur
		Renderer.Context.Disable(EnableMode.DepthTest);

		Renderer.Context.SetFrameBuffer(BloomFB[0]);
		Renderer.Context.SetViewport(0, 0, Width, Height);
		RenderStateManager.SetDefault2DTransforms(Width, Height);

		Shader.ActiveShader = Shaders.HighPassFilter;
		// Scales the part above the cutoff back to full range: cutoff 0.5 and boost 1 give 2.0,
		// while a cutoff of 1 divides by zero.
		float f_boost = FilterBoost * (1.0f / (1.0f - FilterCutoff));
		// Alpha byte comes from TemporalBlur with RGB at 255: 0.3 gives 0.7*255 = 178.5, truncated
		// to 178 (0xB2), so 0xB2FFFFFF, which SetUniformCol turns into an alpha of about 0.70.
		uint vertex_col = 0x00FFFFFF | (uint)((1.0f - TemporalBlur) * 255.0f) << 24;
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.FilterParams, new Vector2(FilterCutoff, f_boost));
		
		// Downsamples the framebuffer-sized scene into the Width by Height corner of
		// BloomBuffer[0].
		BlitBuffer(OffscreenBuffer, fb_width, fb_height, Width, Height, vertex_col);

		GaussianBlur();

		Renderer.Context.SetFrameBuffer(original_fb);
		Renderer.Context.SetViewport(screen_viewport.X, screen_viewport.Y, screen_viewport.Width, screen_viewport.Height);
		RenderStateManager.SetDefault2DTransforms(original_fb.Width, original_fb.Height);

		Shader.ActiveShader = Shaders.BloomMerge;
		HSTexture buf = BloomBuffer[0];
		// Only the Width by Height corner of the bloom buffer holds data, e.g. 240 of 480 gives a
		// scale of 0.5.
		Vector4 tex1_offset_scale = new Vector4(0, 0, (float)Width / (float)buf.Width, (float)Height / (float)buf.Height);
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture1, 1, buf);
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord1OffsetScale, tex1_offset_scale);
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.FilterParams, new Vector2(BloomFactor, 0.0f));

		BlitBuffer(OffscreenBuffer, fb_width, fb_height, original_fb.Width, original_fb.Height, Colours.White);

		Renderer.Context.Enable(EnableMode.DepthTest);
	}

	void BlitBuffer(HSTexture src, int src_width, int src_height, int dest_width, int dest_height, uint colour) {
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, src);
		Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, colour);
		Vector4 tex0_offset_scale = new Vector4(0, 0, (float)src_width / (float)src.Width, (float)src_height / (float)src.Height);
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, tex0_offset_scale);

		// The quad spans 0..1, so scaling by size minus one puts its far corner at dest minus one,
		// e.g. 479 by 271 for a 480 by 272 target.
		Matrix4 model_world = Matrix4.Scale(dest_width - 1, dest_height - 1, 1.0f);
		RenderStateManager.SetWorldMatrix2D(ref model_world);
		BlitPrim.Render();
	}

	void GaussianBlur() {
		// With fewer than one pass, the filtered image in BloomBuffer[0] is merged unblurred.
		if (NumPasses < 1)
			return;

		float blur_size = BlurMinSize;
		// Example: min 1, max 3 and three passes give a step of 0.667 and drawn sizes of 1, 1.667
		// and 2.333; the size after the last add is never drawn.
		float blur_step = (BlurMaxSize - BlurMinSize) / NumPasses;

		// first pass renders using the buffer we just made
		Renderer.Context.SetViewport(0, 0, Width, Height);
		RenderStateManager.SetDefault2DTransforms(Width, Height);

		Shader.ActiveShader = Shaders.GaussianBlur;
		// Texcoord scale and world matrix are set once because both bloom buffers share one size;
		// the loop changes only the target, axis and source.
		Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4(0, 0, (float)Width / (float)BloomBuffer[0].Width, (float)Height / (float)BloomBuffer[0].Height));
		Matrix4 model_world = Matrix4.Scale(Width - 1, Height - 1, 1.0f);
		RenderStateManager.SetWorldMatrix2D(ref model_world);

		// render this buffer blurring into the other
		for (int i = 0; i < NumPasses; i++) {
			Renderer.Context.SetFrameBuffer(BloomFB[1]);
			// The axis is in texture-coordinate units, blur_size texels wide, e.g. 1.0/480 for a
			// 480-wide buffer.
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.BlurAxis, new Vector2(blur_size / BloomBuffer[0].Width, 0.0f));
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, BloomBuffer[0]);
			BlitPrim.Render();

			Renderer.Context.SetFrameBuffer(BloomFB[0]);
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.BlurAxis, new Vector2(0.0f, blur_size / BloomBuffer[0].Height));
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, BloomBuffer[1]);
			BlitPrim.Render();

			blur_size += blur_step;
		}
	}

}
}
