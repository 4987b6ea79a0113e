/*
 * Tests EntityWorld bookkeeping, rendering and touch routing, using BoxActor from the scene tests.
 * The first test checks that a duplicate add, or a remove or queued add through a world that does
 * not own the entity, throws, and that Simulate applies queued adds and removes dead entities. The
 * second checks culling, draw order and dirty-region redraw, along with the scissor each actor
 * sees. The third checks that a touch goes front to back until an actor claims it, with unclaimed
 * touches raised through UnhandledTouch.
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
	public class WorldTests
	{
		[Fact]
		public void WorldAddsRemovesAndSimulates()
		{
			List<string> log = new List<string>();
			EntityWorld world = new EntityWorld(), other = new EntityWorld();
			BoxActor a = new BoxActor("a", log, Vector3.Zero), b = new BoxActor("b", log, Vector3.Zero), late = new BoxActor("late", log, Vector3.Zero);
			world.Add(a);
			world.Add(b);
			// An entity belongs to one world: a second Add throws, and so do Remove and
			// QueueForAdd on a different world.
			Assert.ThrowsAny<Exception>(() => world.Add(a));
			Assert.ThrowsAny<Exception>(() => other.Remove(a));
			Assert.ThrowsAny<Exception>(() => other.QueueForAdd(a));

			world.QueueForAdd(late);
			b.ShouldDie = true;
			// One Simulate removes and disposes the dead b and clears its World. late is appended
			// after the simulation pass, so it is not simulated this time.
			world.Simulate();
			Assert.Equal(new Entity[] { a, late }, world.AllEntities);
			Assert.Null(b.World);
			Assert.Equal(1, b.Disposals);
			Assert.Equal(0, late.Simulates);
			Assert.Equal(1, a.Simulates);

			// A paused world does not call its entities' Simulate.
			world.Paused = true;
			world.Simulate();
			Assert.Equal(1, a.Simulates);

			// Dispose empties the list, disposes each entity once and detaches them.
			world.Dispose();
			Assert.Empty(world.AllEntities);
			Assert.Equal(1, a.Disposals);
			Assert.Null(late.World);
		}

		[Fact]
		public void RenderCullsSortsAndDrawsOnlyWhatIsDirty()
		{
			Setup.Graphics();
			SceneTests.LookAtOrigin();
			List<string> log = new List<string>();
			EntityWorld world = new EntityWorld();
			// From the camera at z = 10, near is 8 away, far 12 and opaque 14. offscreen, at x =
			// 100, falls outside the view.
			BoxActor near = new BoxActor("near", log, new Vector3(0, 0, 2)), far = new BoxActor("far", log, new Vector3(1, 0, -2));
			BoxActor opaque = new BoxActor("opaque", log, new Vector3(-1, 0, -4)) { renderOpaque = true };
			BoxActor offscreen = new BoxActor("offscreen", log, new Vector3(100, 0, 0));
			world.Add(near);
			world.Add(far);
			world.Add(opaque);
			world.Add(offscreen);
			world.Render();
			// opaque first, then the rest from far to near; nothing off screen
			Assert.Equal(new[] { "opaque", "far", "near" }, log);

			world.ClearEntityRedrawFlags();
			log.Clear();
			// After the flags are cleared, nothing has changed, so this pass draws no actor.
			world.Render(true, false);
			Assert.Empty(log);

			// moving one actor scissors to where it was and is; what overlaps that is drawn again
			Vector4 before = far.InternalScreenspaceFootprint;
			// Moving far 1 unit to the right shifts its footprint right. The scissor runs from the
			// old left edge to the new right edge, and the context scissor is back to the full 960
			// width afterwards.
			far.Matrix = Matrix4.Translation(new Vector3(2, 0, -2));
			world.Render(true, false);
			Assert.Contains("far", log);
			Assert.DoesNotContain("offscreen", log);
			Vector4 after = far.InternalScreenspaceFootprint;
			Assert.True(after.X > before.X);
			Assert.Equal((int)before.X, far.ScissorAtRender.X);
			Assert.Equal((int)(after.Z - before.X), far.ScissorAtRender.Width);
			Assert.Equal(960, Renderer.Context.Scissor.Width);

			world.ClearEntityRedrawFlags();
			log.Clear();
			// The region 470..490 by 262..282 surrounds the screen centre where near sits, so near
			// is redrawn with a 20-pixel scissor starting at 470.
			world.AddExtraDirtyRegion(new Vector4(470, 262, 490, 282));
			world.Render(true, false);
			Assert.Contains("near", log);
			Assert.DoesNotContain("offscreen", log);
			Assert.Equal(470, near.ScissorAtRender.X);
			Assert.Equal(20, near.ScissorAtRender.Width);
		}

		[Fact]
		public void TouchGoesToTheNearestTouchableThatClaimsIt()
		{
			Setup.Graphics();
			SceneTests.LookAtOrigin();
			List<string> log = new List<string>();
			EntityWorld world = new EntityWorld();
			BoxActor front = new BoxActor("front", log, new Vector3(0, 0, 2)), back = new BoxActor("back", log, new Vector3(0, 0, -2));
			world.Add(back);
			world.Add(front);
			List<TouchManager.Touch> unhandled = new List<TouchManager.Touch>();
			world.UnhandledTouch += t => unhandled.Add(t);

			Action<float, float> touch = (x, y) =>
			{
				// The empty update ends any earlier touch, so every call gives Simulate a new
				// initial touch to route.
				TouchManager.Update(new List<TouchData>());
				TouchManager.Update(new List<TouchData> { new TouchData { ID = 1, Status = TouchStatus.Down, X = x, Y = y } });
				world.Simulate();
			};
			touch(0, 0);
			// front is nearer the camera, so it is asked first and claims the touch; back is never
			// asked.
			Assert.Equal(new[] { "touch front" }, log);
			Assert.Empty(unhandled);

			front.Claims = false;
			log.Clear();
			touch(0, 0);
			// With front declining, the touch falls through to back.
			Assert.Equal(new[] { "touch front", "touch back" }, log);
			Assert.Empty(unhandled);

			log.Clear();
			// (-0.4, 0.4) maps to (96, 489.6) pixels, away from both boxes, so no actor is asked
			// and the touch goes to UnhandledTouch.
			touch(-0.4f, 0.4f);
			Assert.Empty(log);
			Assert.Single(unhandled);

			// a touchable with 2D bounds is hit by its screen pixels
			Button2D button = new Button2D();
			world.Add(button);
			// (-0.45, -0.45) maps to (48, 27.2) pixels, inside the button's 0..100 square, so the
			// button claims the touch and unhandled stays at one.
			touch(-0.45f, -0.45f);
			Assert.Equal(1, button.Touches);
			Assert.Single(unhandled);
		}

		class Button2D : Entity, ITouchable
		{
			public int Touches;
			public bool NotifyInitialTouch(TouchManager.Touch touch) { Touches++; return true; }
			/// <summary>
			/// The 2D bounds are read as screen pixels, and the identity touch matrix leaves them
			/// as they are.
			/// </summary>
			public void GetTouchBounds(out Vector3 min, out Vector3 max, out bool boundsAre2D)
			{
				min = Vector3.Zero;
				max = new Vector3(100, 100, 0);
				boundsAre2D = true;
			}
			public Matrix4 GetTouchMatrix() { return Matrix4.Identity; }
		}
	}
}
