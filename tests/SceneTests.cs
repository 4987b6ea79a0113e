/*
 * Drives scene switching, per-frame update and simulate, fullscreen effects and cached rendering,
 * recording the order of calls in a shared string log. BoxActor adds its name to that log when it
 * renders or is first touched, counts its update, simulate and dispose calls, and keeps the frame
 * buffer and scissor that were current when it rendered. LoggingScene logs activation changes and
 * exposes the protected composite cache. LoggingEffect logs its name and then calls the delegate
 * it is given, so effect order appears in the log ahead of the scene's own draw.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	// An actor with a box of the given half size that logs its calls
	class BoxActor : Actor
	{
		public string Name;
		public List<string> Log;
		/// <summary>
		/// Half the side of the cube that GetBoundingBox reports, centred on the actor's own
		/// origin.
		/// </summary>
		public float HalfSize = 1;
		/// <summary>
		/// The value NotifyInitialTouch returns; false passes the touch on to the next candidate.
		/// </summary>
		public bool Claims = true;
		public int Updates, Simulates, Disposals;
		public FrameBuffer RenderedInto;
		public Sce.PlayStation.Core.Imaging.ImageRect ScissorAtRender;

		public BoxActor(string name, List<string> log, Vector3 pos)
		{
			Name = name;
			Log = log;
			// The actor's position is held only in the translation of Matrix.
			Matrix = Matrix4.Translation(pos);
		}
		public override void GetBoundingBox(out Vector3 min, out Vector3 max)
		{
			min = new Vector3(-HalfSize, -HalfSize, -HalfSize);
			max = new Vector3(HalfSize, HalfSize, HalfSize);
		}
		public override bool NotifyInitialTouch(TouchManager.Touch touch) { Log.Add("touch " + Name); return Claims; }
		public override void Update() { Updates++; }
		public override void Simulate() { Simulates++; }
		public override void Dispose() { Disposals++; }
		public override void Render()
		{
			Log.Add(Name);
			// Render target and scissor change around this call, so they are captured here for the
			// asserts that run afterwards.
			RenderedInto = Renderer.Context.GetFrameBuffer();
			ScissorAtRender = Renderer.Context.Scissor;
		}
	}

	public class SceneTests
	{
		class LoggingScene : HSScene
		{
			public string Name;
			public List<string> Log;
			public LoggingScene(string name, List<string> log) { Name = name; Log = log; }
			protected override void Activate() { Log.Add("activate " + Name); }
			protected override void Deactivate() { Log.Add("deactivate " + Name); }
			public HSTexture Cache { get { return CompositeCache; } }
		}

		class LoggingEffect : FullscreenEffect
		{
			public string Name;
			public List<string> Log;
			public override void Render(RenderSceneContentsDelegate render_delegate)
			{
				Log.Add(Name);
				render_delegate();
			}
		}

		/// <summary>
		/// Activates a camera 10 units along +Z looking at the origin. The world and debug-text
		/// tests use it to map positions onto the 960x544 screen.
		/// </summary>
		public static Camera LookAtOrigin()
		{
			Camera cam = new Camera();
			cam.SetLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.UnitY);
			cam.Activate();
			return cam;
		}

		[Fact]
		public void ScenesSwitchInOrderAndUpdateReadsTheDevices()
		{
			Setup.Graphics();
			List<string> log = new List<string>();
			LoggingScene a = new LoggingScene("a", log), b = new LoggingScene("b", log), c = new LoggingScene("c", log);
			// Setting a scene directly deactivates the previous one at once. A queued scene leaves
			// b active until HandleQueuedSceneChange, and a second call finds nothing queued and
			// logs nothing.
			HSScene.SetActiveScene(a);
			HSScene.SetActiveScene(b);
			HSScene.QueueNewActiveScene(c);
			Assert.Same(b, HSScene.GetActiveScene());
			HSScene.HandleQueuedSceneChange();
			HSScene.HandleQueuedSceneChange();
			Assert.Equal(new[] { "activate a", "deactivate a", "activate b", "deactivate b", "activate c" }, log);
			Assert.Same(c, HSScene.GetActiveScene());

			BoxActor actor = new BoxActor("box", log, Vector3.Zero);
			c.World.Add(actor);
			// The touch at (0.25, -0.25) lands at (720, 136): (0.25 + 0.5) * 960 and (-0.25 + 0.5)
			// * 544.
			Touch.SetData(new List<TouchData> { new TouchData { ID = 7, Status = TouchStatus.Down, X = 0.25f, Y = -0.25f } });
			GamePad.SetData(new GamePadData { Buttons = GamePadButtons.Cross, ButtonsDown = GamePadButtons.Cross });
			Motion.SetData(new MotionData { Acceleration = new Vector3(0, -0.9f, 0.3f) });
			AccelerometerManager.Enabled = true;
			c.Update();
			// Inputs are cleared right after Update, so the asserts below read only what Update
			// took in.
			Touch.SetData(new List<TouchData>());
			GamePad.SetData(new GamePadData());
			Motion.SetData(new MotionData());

			TouchManager.Touch t = Assert.Single(TouchManager.ActiveTouches);
			Assert.Equal(7, t.ID);
			Assert.Equal(720.0f, t.Position.X);
			Assert.Equal(136.0f, t.Position.Y);
			Assert.True(ButtonManager.WasButtonPressed(ButtonManager.Buttons.Cross));
			Assert.Equal(0.3f, AccelerometerManager.acceleration.Z);
			Assert.Equal(1, actor.Updates);
			c.Simulate();
			Assert.Equal(1, actor.Simulates);
		}

		[Fact]
		public void RenderChainsEffectsInOrderBeforeTheScene()
		{
			Setup.Graphics();
			List<string> log = new List<string>();
			LoggingScene scene = new LoggingScene("s", log);
			// Each effect's delegate runs the next effect, and the last delegate runs the world.
			// The box is therefore logged once, after both effect names.
			scene.World.simpleRenderingMode = true;
			scene.World.Add(new BoxActor("scene", log, Vector3.Zero));
			scene.ActiveFullscreenEffects.Add(new LoggingEffect { Name = "first", Log = log });
			scene.ActiveFullscreenEffects.Add(new LoggingEffect { Name = "second", Log = log });
			scene.Render();
			Assert.Equal(new[] { "first", "second", "scene" }, log);
			// Rendering clears the actor's redraw flag.
			Assert.False(scene.World.AllEntities[0].NeedsRedraw());
		}

		[Fact]
		public void CachedRenderingDrawsThroughTheCompositeCache()
		{
			GraphicsContext gc = Setup.Graphics();
			List<string> log = new List<string>();
			LoggingScene scene = new LoggingScene("s", log);
			BoxActor actor = new BoxActor("box", log, Vector3.Zero);
			scene.World.Add(actor);
			LookAtOrigin();
			// With caching on, the world is drawn into the CompositeCache texture, then copied to
			// the screen with one Standard2D strip, and the screen is left as the current frame
			// buffer.
			scene.EnabledCachedRendering();

			scene.Render();
			Assert.Equal(new[] { "box" }, log);
			Assert.Same(scene.Cache.PSSTexture, actor.RenderedInto.ColorTarget);
			DrawCall composite = gc.Draws[gc.Draws.Count - 1];
			Assert.Equal(DrawMode.TriangleStrip, composite.Mode);
			Assert.Same(Setup.ProgramOf(Shaders.Standard2D), composite.Program);
			Assert.Same(scene.Cache.PSSTexture, gc.Textures[0]);
			Assert.Same(gc.Screen, gc.GetFrameBuffer());

			// nothing changed: the cache is drawn again without rendering the world
			scene.Render();
			// The log still holds only the first render of the box, while there are two strips:
			// one composite per Render.
			Assert.Single(log);
			Assert.Equal(2, gc.Draws.FindAll(d => d.Mode == DrawMode.TriangleStrip).Count);
			scene.DisableCachedRendering();
		}
	}
}
