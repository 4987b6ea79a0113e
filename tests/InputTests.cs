/*
 * Checks the static input and display managers: Camera's single active camera and FOV widening,
 * DisplayManager sizes and render rotation per orientation, TouchManager's mapping of normalised
 * touches to pixels and its tracking by ID, ButtonManager's reading of GamePad data, and
 * AccelerometerManager's smoothed orientation. All of this state is static and shared. Each test
 * therefore sets Renderer.Context or clears touches before it starts, and puts the orientation
 * back to Landscape. Input enters through TouchManager.Update, GamePad.SetData and Motion.SetData.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using PSSCommon;
using Xunit;
using Orientation = PSSCommon.DisplayManager.DeviceOrientation;

namespace PSSCommon.Tests
{
	public class InputTests
	{
		[Fact]
		public void CameraKeepsOneActiveAndWidensFovForNarrowScreens()
		{
			// An 800x600 context is 4:3, narrower than the 960x544 display.
			Renderer.Context = new GraphicsContext(800, 600, PixelFormat.Rgba, PixelFormat.Depth16, MultiSampleMode.None);
			DisplayManager.Orientation = Orientation.Landscape;
			Camera a = new Camera(), b = new Camera();
			a.Activate();
			// Activating b replaces a; deactivating a, which is no longer active, leaves b, and
			// deactivating b leaves none.
			b.Activate();
			Assert.Same(b, Camera.GetActiveCamera());
			a.Deactivate();
			Assert.Same(b, Camera.GetActiveCamera());
			b.Deactivate();
			Assert.Null(Camera.GetActiveCamera());

			a.FOV = 45;
			// FOV is widened by the display aspect over the context aspect: 45 * 1.7647 / 1.3333
			// gives about 59.56.
			Assert.Equal(45 * 1.7647059f / (800f / 600f), a.FOV, 3);
			Renderer.Context = new GraphicsContext();
			// With the parameterless context the FOV is kept as set.
			a.FOV = 45;
			Assert.Equal(45, a.FOV);
		}

		[Fact]
		public void DisplaySizesFollowTheOrientation()
		{
			Renderer.Context = new GraphicsContext();
			// These are the expected RequiredRenderRotation values in radians for each
			// orientation; the portrait ones also swap width and height.
			var expected = new Dictionary<Orientation, float> {
				{ Orientation.Landscape, 0 }, { Orientation.Portrait, -(float)Math.PI / 2 },
				{ Orientation.LandscapeRev, (float)Math.PI }, { Orientation.PortraitRev, (float)Math.PI / 2 } };
			foreach (var pair in expected)
			{
				DisplayManager.Orientation = pair.Key;
				bool portrait = pair.Key == Orientation.Portrait || pair.Key == Orientation.PortraitRev;
				Assert.Equal(portrait ? 544 : 960, DisplayManager.MainDisplayWidth);
				Assert.Equal(portrait ? 960 : 544, DisplayManager.MainDisplayHeight);
				Assert.Equal(portrait ? 544f / 960f : 960f / 544f, DisplayManager.MainDisplayAspectRatio);
				Assert.Equal(pair.Value, DisplayManager.RequiredRenderRotation);
			}
			// 960 * 161 / 220 in integers is 702.
			Assert.Equal(960 * 161 / 220, DisplayManager.PerceptualDisplayHeight);

			// Simulator fake portrait keeps the landscape width and asks for no rotation.
			DisplayManager.IsSimulatorFakePortraitMode = true;
			Assert.Equal(960, DisplayManager.MainDisplayWidth);
			Assert.Equal(0.0f, DisplayManager.RequiredRenderRotation);
			DisplayManager.IsSimulatorFakePortraitMode = false;

			DisplayManager.AutoOrientDisplay = true;
			AccelerometerManager.orientation = Orientation.LandscapeRev;
			// With AutoOrientDisplay on, a frame copies the accelerometer's orientation into
			// DisplayManager.
			Renderer.RenderFrame();
			DisplayManager.AutoOrientDisplay = false;
			Assert.Equal(Orientation.LandscapeRev, DisplayManager.Orientation);
			DisplayManager.Orientation = Orientation.Landscape;
		}

		static TouchData Down(int id, float x, float y, TouchStatus status = TouchStatus.Down)
		{
			return new TouchData { ID = id, X = x, Y = y, Status = status };
		}

		[Fact]
		public void TouchesMapToPixelsAndKeepTheirIds()
		{
			Renderer.Context = new GraphicsContext();
			// Clears touches left by earlier tests, so ID 1 starts new.
			TouchManager.Update(new List<TouchData>());
			var expected = new Dictionary<Orientation, Vector2> {
				{ Orientation.Landscape, new Vector2(720, 136) }, { Orientation.LandscapeRev, new Vector2(240, 408) },
				{ Orientation.Portrait, new Vector2(136, 240) }, { Orientation.PortraitRev, new Vector2(408, 720) } };
			foreach (var pair in expected)
			{
				DisplayManager.Orientation = pair.Key;
				// Touch X and Y run from -0.5 to 0.5; in Landscape, (0.25, -0.25) maps to ((0.25 +
				// 0.5) * 960, (-0.25 + 0.5) * 544) = (720, 136), and the other orientations rotate
				// that point.
				TouchManager.Update(new List<TouchData> { Down(1, 0.25f, -0.25f) });
				Assert.Equal(pair.Value.X, TouchManager.ActiveTouches[0].Position.X);
				Assert.Equal(pair.Value.Y, TouchManager.ActiveTouches[0].Position.Y);
				TouchManager.Update(new List<TouchData>());
			}
			DisplayManager.Orientation = Orientation.Landscape;

			// The Skip entry is dropped, leaving two touches, one at the centre (480, 272) and one
			// at the corner (0, 0).
			TouchManager.Update(new List<TouchData> { Down(1, 0, 0), Down(2, -0.5f, -0.5f), new TouchData { ID = 3, Skip = true } });
			Assert.Equal(2, TouchManager.ActiveTouches.Count);
			// Both touches are new, so a box holding either counts as pressed, and the box's min
			// edge is inclusive.
			Assert.True(TouchManager.WasPointPressed(new Vector2(470, 262), new Vector2(490, 282)));
			Assert.True(TouchManager.WasPointPressed(new Vector2(0, 0), new Vector2(10, 10)));
			Assert.False(TouchManager.IsPointBeingTouched(new Vector2(470, 262), new Vector2(480, 272)));	// max bounds are excluded
			Assert.False(TouchManager.IsPointBeingTouched(new Vector2(500, 300), new Vector2(600, 400)));

			// ID 1 moves to X 0.1, which is 480 + 0.1 * 960 = 576, and ID 2 is lifted and dropped
			// from the list.
			TouchManager.Update(new List<TouchData> { Down(1, 0.1f, 0, TouchStatus.Move), Down(2, 0, 0, TouchStatus.Up) });
			TouchManager.Touch t = Assert.Single(TouchManager.ActiveTouches);
			Assert.Equal(1, t.ID);
			// The touch is no longer new: LastPosition keeps the previous frame's 480,
			// InitialPosition keeps the press point, and WasPointPressed now fails.
			Assert.False(t.New);
			Assert.Equal(480.0f, t.LastPosition.X);
			Assert.Equal(576.0f, t.Position.X);
			Assert.Equal(480.0f, t.InitialPosition.X);
			Assert.True(TouchManager.IsPointBeingTouched(new Vector2(570, 270), new Vector2(580, 280)));
			Assert.False(TouchManager.WasPointPressed(new Vector2(570, 270), new Vector2(580, 280)));

			// A cancelled touch is removed like a lifted one.
			TouchManager.Update(new List<TouchData> { Down(1, 0, 0, TouchStatus.Canceled) });
			Assert.Empty(TouchManager.ActiveTouches);
		}

		[Fact]
		public void ButtonsComeFromThePadAndClearOnSkippedData()
		{
			// Cross is held without a down edge, L is held and pressed this frame, and Start was
			// released this frame.
			GamePad.SetData(new GamePadData { Buttons = GamePadButtons.Cross | GamePadButtons.L, ButtonsDown = GamePadButtons.L, ButtonsUp = GamePadButtons.Start });
			ButtonManager.Update();
			Assert.True(ButtonManager.IsButtonPressed(ButtonManager.Buttons.Cross));
			Assert.False(ButtonManager.IsButtonPressed(ButtonManager.Buttons.Circle));
			Assert.True(ButtonManager.WasButtonPressed(ButtonManager.Buttons.L));
			Assert.False(ButtonManager.WasButtonPressed(ButtonManager.Buttons.Cross));
			Assert.True(ButtonManager.WasButtonReleased(ButtonManager.Buttons.Start));

			// Skip data clears every button even with Cross set; empty data is put back so later
			// reads are not skipped.
			GamePad.SetData(new GamePadData { Skip = true, Buttons = GamePadButtons.Cross });
			ButtonManager.Update();
			GamePad.SetData(new GamePadData());
			Assert.False(ButtonManager.IsButtonPressed(ButtonManager.Buttons.Cross));
			Assert.False(ButtonManager.WasButtonReleased(ButtonManager.Buttons.Start));
		}

		[Fact]
		public void AccelerometerGivesOrientationFromTheThresholds()
		{
			AccelerometerManager.Enabled = true;
			var cases = new Dictionary<Vector3, Orientation> {
				{ new Vector3(0.9f, 0, 0), Orientation.PortraitRev }, { new Vector3(-0.9f, 0, 0), Orientation.Portrait },
				{ new Vector3(0, 0.9f, 0), Orientation.LandscapeRev }, { new Vector3(0, -0.9f, 0), Orientation.Landscape } };
			foreach (var pair in cases)
			{
				Motion.SetData(new MotionData { Acceleration = pair.Key, AngularVelocity = Vector3.UnitZ });
				// Ten updates let the smoothed reading settle past the threshold, while
				// acceleration holds the raw reading.
				for (int i = 0; i < 10; i++)
					AccelerometerManager.Update();
				Assert.Equal(pair.Value, AccelerometerManager.orientation);
				Assert.Equal(pair.Key.X, AccelerometerManager.acceleration.X);
			}
			// the orientation follows the smoothed reading: one spike past a threshold keeps it
			Motion.SetData(new MotionData { Acceleration = new Vector3(0.9f, 0, 0) });
			AccelerometerManager.Update();
			Assert.Equal(Orientation.Landscape, AccelerometerManager.orientation);
			// a reading under every threshold keeps the orientation
			Motion.SetData(new MotionData { Acceleration = new Vector3(0.5f, 0.5f, 0) });
			AccelerometerManager.Update();
			Assert.Equal(Orientation.Landscape, AccelerometerManager.orientation);
			// This reading left AngularVelocity at its zero default.
			Assert.Equal(0.0f, AccelerometerManager.angularVel.Z);

			AccelerometerManager.Enabled = false;
			Motion.SetData(new MotionData { Acceleration = new Vector3(0.9f, 0, 0) });
			// While disabled, Update ignores the new reading and acceleration keeps the earlier
			// 0.5.
			AccelerometerManager.Update();
			Assert.Equal(0.5f, AccelerometerManager.acceleration.X);
			AccelerometerManager.Enabled = true;

			Motion.SetData(new MotionData { Skip = true, Acceleration = new Vector3(0.9f, 0, 0) });
			// Skip data zeroes acceleration but keeps the orientation; empty data is restored
			// afterwards.
			AccelerometerManager.Update();
			Motion.SetData(new MotionData());
			Assert.Equal(0.0f, AccelerometerManager.acceleration.X);
			Assert.Equal(Orientation.Landscape, AccelerometerManager.orientation);
		}
	}
}
