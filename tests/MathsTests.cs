/*
 * Checks Camera projection and unprojection, Utils.TransformBounds, and the oriented-box overlap
 * test in CollisionUtils.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class MathsTests
	{
		[Fact]
		public void CameraProjectsTargetToCentreAndUnprojectsBack()
		{
			Renderer.Context = new GraphicsContext();
			DisplayManager.Orientation = DisplayManager.DeviceOrientation.Landscape;
			Camera cam = new Camera();
			cam.SetLookAt(new Vector3(3, 4, 10), new Vector3(1, 2, 0), Vector3.UnitY);

			Vector3 centre = cam.Project(new Vector3(1, 2, 0));
			// The look-at target lands at the centre of the 960x544 landscape screen, with depth
			// between 0 and 1.
			Assert.Equal(480.0f, centre.X, 2);
			Assert.Equal(272.0f, centre.Y, 2);
			Assert.InRange(centre.Z, 0.0f, 1.0f);

			Vector3 p = new Vector3(2, 3, -1);
			Vector3 screen = cam.Project(p);
			// Screen Y grows downward, so a point above the target has a smaller Y.
			Assert.True(screen.X > 480 && screen.Y < 272);	// right of and above the target
			Setup.Near(p, cam.Unproject(screen), 0.01f);
		}

		[Fact]
		public void TransformBoundsRotatesAndTranslates()
		{
			Vector3 min = new Vector3(0, 0, 0), max = new Vector3(2, 1, 1);
			Matrix4 m = Matrix4.Translation(new Vector3(10, 0, 0)) * Matrix4.RotationZ((float)Math.PI / 2);
			// Turned 90 degrees about Z, X 0..2 becomes Y 0..2 and Y 0..1 becomes X -1..0, which
			// the translation moves to 9..10.
			Utils.TransformBounds(ref min, ref max, ref m);
			Setup.Near(new Vector3(9, 0, 0), min);
			Setup.Near(new Vector3(10, 2, 1), max);
		}

		[Fact]
		public void OrientedBoxesOverlapOnlyWhenTheyMeet()
		{
			Vector3 unit = new Vector3(1, 1, 1);
			Vector3 rodMin = new Vector3(-3, -0.2f, -1), rodMax = new Vector3(3, 0.2f, 1);
			// a rod turned 30 degrees anticlockwise whose lower end reaches into the cube's top left corner
			Matrix4 touching = Matrix4.Translation(new Vector3(2, 2.2f, 0)) * Matrix4.RotationZ((float)Math.PI / 6);
			// At +30 degrees the rod's lower end is near (-0.60, 0.70), inside the cube; at -30
			// degrees its ends are near (4.60, 0.70) and (-0.60, 3.70), both outside.
			Assert.True(CollisionUtils.TestOOBBWithOOBB(Matrix4.Identity, -unit, unit, touching, rodMin, rodMax));
			// the same rod turned the other way points away from the cube
			Matrix4 clear = Matrix4.Translation(new Vector3(2, 2.2f, 0)) * Matrix4.RotationZ(-(float)Math.PI / 6);
			Assert.False(CollisionUtils.TestOOBBWithOOBB(Matrix4.Identity, -unit, unit, clear, rodMin, rodMax));
		}
	}
}
