/*
 * Exercises the particle system, sky, widescreen bars and fullscreen bloom and rescale effects
 * against the GraphicsContext from Setup.Graphics, whose Draws list records each draw with its
 * program, first vertex and count. Each test notes the draw count first, so it reads only the
 * draws its own call added. Uniforms are read back from the program built for a shader.
 * Framebuffer, viewport and depth state are checked afterwards to show what each effect leaves
 * bound.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class EffectsTests
	{
		[Fact]
		public void ParticlesMoveDieAndDraw()
		{
			GraphicsContext gc = Setup.Graphics();
			// FrameTime is static, so a fixed 1/30 second step is set here and 1/60 is put back at
			// the end.
			Time.FrameTime = 1.0f / 30.0f;
			ParticleDefinition def = new ParticleDefinition { MinLife = 3, MaxLife = 4, InitialVelocity = Vector3.Zero, InitialVelocityRange = Vector3.Zero, VelocityDamping = 0 };
			ParticleSystem ps = new ParticleSystem(def, 2);
			Vector3 min, max;
			bool all, flat;
			ps.GetRenderBounds(out min, out max, out all, out flat);
			// An empty system reports min above max, an empty box, and needs no redraw.
			Assert.True(min.X > max.X);
			Assert.False(ps.NeedsRedraw());

			ps.SpawnParticles(new Vector3(0, 1, 0), 5);
			ps.Simulate();
			ps.GetRenderBounds(out min, out max, out all, out flat);
			Assert.Equal(1.0f - 0.05f, (min.Y + max.Y) * 0.5f, 4);	// fallen under gravity
			// Velocity and its range are zero, so both particles sit at X 0 and the width comes
			// from the particle size.
			Assert.InRange(max.X - min.X, 0.4f, 0.8f);

			int draws = gc.Draws.Count;
			ps.Render();
			Assert.Equal(draws + 1, gc.Draws.Count);
			Assert.Same(Setup.ProgramOf(Shaders.Particle3D), gc.Draws[draws].Program);
			Assert.Equal(12, gc.Draws[draws].Count);	// six vertices a particle, two at most
			Assert.True(gc.DepthWrite);

			ps.Simulate();
			ps.Simulate();
			ps.Simulate();
			ps.GetRenderBounds(out min, out max, out all, out flat);
			// Four Simulate steps in all outlive the life of 3 to 4, so the bounds are empty again
			// and Render adds no draw.
			Assert.True(min.X > max.X);
			ps.Render();
			Assert.Equal(draws + 1, gc.Draws.Count);
			Time.FrameTime = 1.0f / 60.0f;
		}

		[Fact]
		public void SkyDrawsTwoHalvesWithoutTheViewTranslation()
		{
			GraphicsContext gc = Setup.Graphics();
			string dir = Setup.TempDir();
			Setup.Png(dir + "/skya.png");
			Setup.Png(dir + "/skyb.png");
			// The a and b PNG files behind the prefix are loaded in that order, so skyb is at
			// index 1.
			HSTexture[] textures = Sky.LoadTextures(dir + "/sky");
			Assert.Equal(dir + "/skyb.png", textures[1].Name);
			Sky sky = new Sky(textures, 10);

			Matrix4 proj = Matrix4.Perspective(1, 1, 1, 100), view = Matrix4.Translation(new Vector3(1, 2, 3)) * Matrix4.RotationZ(0.5f);
			RenderStateManager.SetProjectionMatrix(ref proj);
			RenderStateManager.SetViewMatrix(ref view);
			int draws = gc.Draws.Count;
			sky.Render();
			// The sky is drawn as two halves of 18 vertices from one buffer, the second starting
			// at vertex 18 and leaving the second texture bound.
			Assert.Equal(draws + 2, gc.Draws.Count);
			Assert.Equal(0, gc.Draws[draws].First);
			Assert.Equal(18, gc.Draws[draws + 1].First);
			Assert.Equal(18, gc.Draws[draws + 1].Count);
			Assert.Same(textures[1].PSSTexture, gc.Textures[0]);
			// View is a translation times RotationZ(0.5), and the uniform is proj times the
			// rotation alone, so the sky turns with the camera but does not move with it; the view
			// matrix is restored afterwards.
			Assert.Equal(proj * Matrix4.RotationZ(0.5f), Setup.ProgramOf(Shaders.Standard3DUnlit).UniformValues["ProjectionViewWorldMat"]);
			Assert.Equal(view, RenderStateManager.GetViewMatrix());
			Assert.Equal(DepthFuncMode.LEqual, gc.DepthFunc);
		}

		[Fact]
		public void WidescreenBarsFillTheSpareSides()
		{
			GraphicsContext gc = Setup.Graphics();
			WidescreenBars side = WidescreenBars.BarsForAspectRatio(4, 3);
			// On 960x544 a 4:3 picture is 725.33 wide, leaving 117.33 on each side; a 21:9 picture
			// is 411.43 high, leaving 66.29 above and below.
			Assert.Equal((960 - 544 * 4 / 3.0f) / 2, side.leftBar, 3);
			Assert.Equal(side.leftBar, side.rightBar);
			Assert.Equal(0.0f, side.topBar);
			WidescreenBars top = WidescreenBars.BarsForAspectRatio(21, 9);
			Assert.Equal((544 - 960 * 9 / 21.0f) / 2, top.bottomBar, 3);
			Assert.Equal(0.0f, top.leftBar);

			int draws = gc.Draws.Count;
			side.Render();
			Assert.Equal(draws + 2, gc.Draws.Count);
			Assert.Same(Setup.ProgramOf(Shaders.Standard2DNoTex), gc.Draws[draws].Program);
			// The last draw is the right bar, placed at X 960 minus rightBar, 842.67 here, at
			// depth 0.1.
			Assert.Equal(new Vector3(960 - side.rightBar, 0, 0.1f), RenderStateManager.GetWorldMatrix2D().ColumnW.Xyz);
		}

		[Fact]
		public void FullscreenEffectsRenderTheSceneOffscreen()
		{
			GraphicsContext gc = Setup.Graphics();
			List<FrameBuffer> sceneTargets = new List<FrameBuffer>();
			FullscreenEffect.RenderSceneContentsDelegate scene = () => sceneTargets.Add(gc.GetFrameBuffer());

			FullscreenEffectBloom bloom = new FullscreenEffectBloom(256, 128) { NumPasses = 2 };
			int draws = gc.Draws.Count;
			bloom.Render(scene);
			Assert.NotSame(gc.Screen, sceneTargets[0]);
			// Two passes give four blur draws between the high-pass filter and the merge.
			Shader[] expected = { Shaders.HighPassFilter, Shaders.GaussianBlur, Shaders.GaussianBlur, Shaders.GaussianBlur, Shaders.GaussianBlur, Shaders.BloomMerge };
			Assert.Equal(draws + expected.Length, gc.Draws.Count);
			for (int i = 0; i < expected.Length; i++)
				Assert.Same(Setup.ProgramOf(expected[i]), gc.Draws[draws + i].Program);
			Assert.Same(gc.Screen, gc.GetFrameBuffer());
			Assert.Equal(960, gc.Viewport.Width);
			Assert.Equal(new Vector4(0, 0, 1, 1), Setup.ProgramOf(Shaders.GaussianBlur).UniformValues["TexCoord0OffsetScale"]);
			bloom.Width = 128;	// a smaller blur target: the blur reads only the part of the buffer in use
			bloom.Height = 64;
			gc.SetViewport(0, 0, 480, 272);	// the caller's viewport: the merge draws into it and leaves it set
			bloom.Render(() => { });
			// The buffer stays 256x128, so the scale is 128/256 by 64/128.
			Assert.Equal(new Vector4(0, 0, 0.5f, 0.5f), Setup.ProgramOf(Shaders.GaussianBlur).UniformValues["TexCoord0OffsetScale"]);
			Assert.Equal(new Vector2(0, 2.0f / 128), Setup.ProgramOf(Shaders.GaussianBlur).UniformValues["BlurAxis"]);	// the last pass's 2 texels of the buffer
			Assert.Equal(272, gc.Viewport.Height);

			// When inactive, the effect draws nothing and the scene goes straight to the screen.
			bloom.Active = false;
			draws = gc.Draws.Count;
			bloom.Render(scene);
			Assert.Equal(draws, gc.Draws.Count);
			Assert.Same(gc.Screen, sceneTargets[1]);

			// Width is clamped to the 480-wide buffer and a height of 1 comes back as 2, so the
			// Standard2D blit scales by 480/480 and 2/272 before the screen and its viewport are
			// bound again.
			FullscreenEffectRescale rescale = new FullscreenEffectRescale(480, 272) { Width = 1000, Height = 1 };
			rescale.Render(scene);
			Assert.Equal(480, rescale.Width);
			Assert.Equal(2, rescale.Height);
			Assert.Equal(480, sceneTargets[2].Width);
			Assert.Same(Setup.ProgramOf(Shaders.Standard2D), gc.Draws[gc.Draws.Count - 1].Program);
			Assert.Equal(new Vector4(0, 0, 1, 2 / 272f), Setup.ProgramOf(Shaders.Standard2D).UniformValues["TexCoord0OffsetScale"]);
			Assert.Same(gc.Screen, gc.GetFrameBuffer());
			Assert.Equal(272, gc.Viewport.Height);
		}
	}
}
