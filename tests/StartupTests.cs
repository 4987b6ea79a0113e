/*
 * Checks start-up and frame-level behaviour: HSSystem.Init building a 960x544 Vita context with
 * every shader loaded, Run picking up a queued scene, RenderStateManager setting only the uniforms
 * a shader declares, and ProfileTimer averaging. CountingScene counts its lifecycle calls and
 * throws StopRunning once Update passes StopAfter, which is how the Run test gets out of
 * HSSystem.Run.
 */
using System;
using System.Reflection;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class StartupTests
	{
		class StopRunning : Exception { }

		class CountingScene : HSScene
		{
			public int Updates, Simulates, Activations, Deactivations, StopAfter = int.MaxValue;
			protected override void Activate() { Activations++; }
			protected override void Deactivate() { Deactivations++; }
			public override void Update()
			{
				// The pre-increment makes update number StopAfter + 1 throw before base.Update.
				// With StopAfter at 3, three frames finish and the fourth throws.
				if (++Updates > StopAfter)
					throw new StopRunning();
				base.Update();
			}
			public override void Simulate() { Simulates++; base.Simulate(); }
		}

		[Fact]
		public void InitMakesTheContextAndLoadsEveryShader()
		{
			GraphicsContext gc = Setup.Graphics();
			Assert.Equal(960, gc.Screen.Width);
			Assert.Equal(544, gc.Screen.Height);
			Assert.Equal(HSSystem.DeviceType.Vita, HSSystem.Device);
			// Reflection covers every public static Shader field, so any shader added to Shaders
			// is checked without editing this loop.
			foreach (FieldInfo f in typeof(Shaders).GetFields())
				if (f.FieldType == typeof(Shader))
					Assert.NotNull(f.GetValue(null));
			Assert.Same(Shaders.Standard3D, Shader.ActiveShader);
			int loaded = 0;
			// LoadOtherShaders calls the callback once per shader it loads, and 16 calls are
			// expected.
			Shaders.LoadOtherShaders(() => loaded++);
			Assert.Equal(16, loaded);

			HSSystem.SetExtraBuildID("branch");
			Assert.EndsWith(" (branch)", HSSystem.BuildIdentifier);
			// Setting the extra ID a second time throws.
			Assert.ThrowsAny<Exception>(() => HSSystem.SetExtraBuildID("late"));

			Renderer.lockTo30FPS = true;
			// The first locked frame only sets the starting point, so the timer covers the second
			// frame alone, which must last at least 16 ms.
			Renderer.RenderFrame();
			System.Diagnostics.Stopwatch frame = System.Diagnostics.Stopwatch.StartNew();
			Renderer.RenderFrame();
			Renderer.lockTo30FPS = false;
			Assert.True(frame.ElapsedMilliseconds >= 16);
		}

		[Fact]
		public void RunTakesTheQueuedSceneAndRunsFrames()
		{
			GraphicsContext gc = Setup.Graphics();
			CountingScene first = new CountingScene(), queued = new CountingScene { StopAfter = 3 };
			HSScene.SetActiveScene(first);
			HSScene.QueueNewActiveScene(queued);
			// FrameTime starts at zero and a timeScaler of 2 doubles it, so afterwards it is at
			// least 2/60.
			Time.FrameTime = 0;
			HSSystem.timeScaler = 2.0f;
			try
			{
				Assert.Throws<StopRunning>(() => HSSystem.Run());
			}
			finally
			{
				HSSystem.timeScaler = 1.0f;
			}
			// The queued scene replaces first before any frame updates it. Three full frames mean
			// three simulates, three clears and three swaps.
			Assert.Equal(0, first.Updates);
			Assert.Equal(1, first.Deactivations);
			Assert.Equal(1, queued.Activations);
			Assert.Same(queued, HSScene.GetActiveScene());
			Assert.Equal(3, queued.Simulates);
			Assert.Equal(3, gc.ClearCount);
			Assert.Equal(3, gc.SwapCount);
			Assert.True(Time.FrameTime >= 2.0f / 60.0f);
		}

		[Fact]
		public void UpdateStateSetsOnlyTheUniformsAShaderHas()
		{
			Setup.Graphics();
			Matrix4 proj = Matrix4.Perspective(1, 1.5f, 1, 100), view = Matrix4.Translation(new Vector3(0, 0, -5));
			Matrix4 world = Matrix4.Translation(new Vector3(1, 2, 3));
			RenderStateManager.SetProjectionMatrix(ref proj);
			RenderStateManager.SetViewMatrix(ref view);
			RenderStateManager.SetWorldMatrix(ref world);
			RenderStateManager.SetDefault2DTransforms(960, 544);

			Shader.ActiveShader = Shaders.Standard3D;
			RenderStateManager.UpdateState();
			ShaderProgram program = Renderer.Context.ShaderProgram;
			Assert.Equal(proj * view * world, program.UniformValues["ProjectionViewWorldMat"]);
			// The view translation (0, 0, -5) puts the camera at (0, 0, 5). Taking off the world
			// translation (1, 2, 3) gives the local position (-1, -2, 2).
			Vector3 camera = (Vector3)program.UniformValues["LocalCameraPos"];
			Assert.Equal(-1.0f, camera.X, 4);
			Assert.Equal(2.0f, camera.Z, 4);
			// Standard3D has no 2D matrix uniform, so UpdateState leaves it unset on that program.
			Assert.False(program.UniformValues.ContainsKey("ViewWorld2DMat"));

			Shader.ActiveShader = Shaders.Standard2D;
			RenderStateManager.UpdateState();
			program = Renderer.Context.ShaderProgram;
			Assert.True(program.UniformValues.ContainsKey("ViewWorld2DMat"));
			Assert.False(program.UniformValues.ContainsKey("ProjectionViewWorldMat"));

			DisplayManager.Orientation = DisplayManager.DeviceOrientation.Portrait;
			RenderStateManager.SetDefault2DTransforms(544, 960);
			DisplayManager.Orientation = DisplayManager.DeviceOrientation.Landscape;
			// The 2D view built in portrait is kept after switching back to landscape: an ortho of
			// 0..543 by 959..0, followed by a -90 degree turn about Z.
			Assert.Equal(Matrix4.RotationZ(-(float)Math.PI / 2) * Matrix4.Ortho(0, 543, 959, 0, 0, -1), RenderStateManager.GetViewMatrix2D());
			RenderStateManager.SetAdditiveBlending();
			Assert.Equal(BlendFuncFactor.One, Renderer.Context.BlendDestination);
			RenderStateManager.SetNormalBlending();
			Assert.Equal(BlendFuncFactor.OneMinusSrcAlpha, Renderer.Context.BlendDestination);
			// Forced Z write sets the depth test to Always. SetDepthWrite(false) turns writing off
			// and puts the test back to LEqual.
			RenderStateManager.EnableForceZWrite();
			Assert.Equal(DepthFuncMode.Always, Renderer.Context.DepthFunc);
			RenderStateManager.SetDepthWrite(false);
			Assert.Equal(DepthFuncMode.LEqual, Renderer.Context.DepthFunc);
			Assert.False(Renderer.Context.DepthWrite);
			RenderStateManager.DisableDepthTest();
			Assert.DoesNotContain(EnableMode.DepthTest, Renderer.Context.EnabledModes);

			// A shader loaded from file reports only the uniforms its own program declares.
			Shader own = Shader.LoadFromFile("TestShader");
			Assert.True(own.HasUniform(Shader.ShaderUniform.WorldMat));
			Assert.False(own.HasUniform(Shader.ShaderUniform.ProjectionViewWorldMat));
		}

		[Fact]
		public void ProfileTimerAveragesOverItsCycle()
		{
			// With a cycle of 3, the average stays 0 until the third Stop and then holds the mean
			// of those three timings.
			ProfileTimer timer = new ProfileTimer("test", 3);
			Assert.Contains(timer, ProfileTimer.allTimers);
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(0.0f, timer.averageTimeInMS);
				timer.Start();
				double work = 0;
				for (int j = 1; j < 100000; j++)
					work += Math.Sqrt(j);
				timer.Stop();
				Assert.True(work > 0);
			}
			Assert.InRange(timer.averageTimeInMS, 0.0001f, 1000.0f);
		}
	}
}
