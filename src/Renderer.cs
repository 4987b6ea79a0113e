/*
 * Owns the static graphics context and runs one frame in order: optional orientation update,
 * clear, default render state, active scene render, optional frame pacing, then buffer swap. Init
 * must run before RenderFrame or any other use of Context. On the simulator, Init creates a
 * fixed-size context, shaped for portrait when the orientation is portrait; otherwise the context
 * takes the device defaults. Each stage is timed by its own ProfileTimer, and a stopwatch measures
 * the time since the previous swap for the frame lock.
 */
using PSSCommon;
using System.Diagnostics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System.Threading;

namespace PSSCommon
{
	public class Renderer
	{
		public static GraphicsContext Context;

		public static bool lockTo30FPS = false;
		
		public static Vector4		ClearColour = new Vector4(0.0f, 0.0f, 0.0f, 1.0f);
		public static bool			DoScreenClear = true;

		static ProfileTimer clear = new ProfileTimer("Clear");
		static ProfileTimer renderSetup = new ProfileTimer("RenderSetup");
		static ProfileTimer context = new ProfileTimer("ContextSwap");
		static ProfileTimer ui = new ProfileTimer("UI");
		static ProfileTimer sceneRender = new ProfileTimer("SceneRender");

		static Stopwatch frameTimer = new Stopwatch();

		public static void Init()
		{
			// Just for simulator builds, we want to use a fake resolution so everything isn't really tiny
			if(HSSystem.IsSimulator())
			{
				if(DisplayManager.Orientation == DisplayManager.DeviceOrientation.Portrait || DisplayManager.Orientation == DisplayManager.DeviceOrientation.PortraitRev)
				{
					Context = new GraphicsContext(480, 854, PixelFormat.Rgba, PixelFormat.Depth24Stencil8, MultiSampleMode.None);
					// This flag makes DisplayManager report the context's own width and height
					// without swapping them or rotating.
					DisplayManager.IsSimulatorFakePortraitMode = true;
				}
				else
				{
					Context = new GraphicsContext(1280, 725, PixelFormat.Rgba, PixelFormat.Depth24Stencil8, MultiSampleMode.None);
				}
			}
			
			if(Context == null)
			{
				Context = new GraphicsContext();
			}

			frameTimer.Start();
		}
		
		public static void RenderFrame()
		{
			if(DisplayManager.AutoOrientDisplay)
			{
				DisplayManager.Orientation = AccelerometerManager.orientation;
			}	

			clear.Start();
			if(DoScreenClear)
			{
				Context.SetClearColor(ClearColour);
				Context.Clear();
			}
			clear.Stop();
			
			renderSetup.Start();
				RenderStateManager.SetDefaultState();
				// Invalidating here makes the first UpdateState in the scene upload every matrix,
				// and makes shader selection start from none.
				RenderStateManager.InvalidateAllCachedState();
			renderSetup.Stop();
			
			sceneRender.Start();
			if(HSScene.GetActiveScene() != null)
			{
				HSScene.GetActiveScene().Render();
			}
			sceneRender.Stop();
							
			// The 3D renderer may have clobbered state, so reset it all to sane defaults
			RenderStateManager.InvalidateAllCachedState();

			if(lockTo30FPS)
			{
				// Waits until at least 17 ms, about one 60 Hz frame, have passed since the last
				// swap, sleeping 1 ms at a time.
				while(frameTimer.ElapsedMilliseconds < 17)
				{
					Thread.Sleep(1);
				}
			}

			context.Start();
			Context.SwapBuffers();
			context.Stop();
			
			// Restarted after the swap so the next wait is measured from this swap.
			frameTimer.Reset();
			frameTimer.Start();
		}

		public static void SetScissorRegion(Vector2 minBounds, Vector2 maxBounds)
		{
			Context.Enable(EnableMode.ScissorTest);
			// Scissor Y counts from the bottom, so the top-left based bounds are flipped. For
			// example, bounds 10,20 to 110,70 on a 544 high display give x 10, y 474, width 100,
			// height 50.
			Context.SetScissor(	(int)minBounds.X,
								(int)((DisplayManager.MainDisplayHeight - maxBounds.Y)),
								(int)(maxBounds.X - minBounds.X),
								(int)(maxBounds.Y - minBounds.Y));
		}

		public static void UnsetScissionRegion()
		{
			// Resets the rectangle to the full display but leaves the scissor test enabled.
			Context.SetScissor(0, 0, DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
		}
	}
}
