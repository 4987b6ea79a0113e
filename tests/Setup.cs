using System;
using System.IO;
using System.Reflection;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

// The library keeps static state (renderer, active scene, camera, asset set, touches): run tests one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PSSCommon.Tests
{
	static class Setup
	{
		// A fresh 960x544 context with the shaders and drawing tools loaded, landscape, no scene or camera
		public static GraphicsContext Graphics()
		{
			// Clearing the context makes Init build a new one.
			Renderer.Context = null;
			DisplayManager.Orientation = DisplayManager.DeviceOrientation.Landscape;
			DisplayManager.IsSimulatorFakePortraitMode = false;
			HSSystem.Init();
			// Drops any scene and camera that earlier tests left active.
			HSScene.SetActiveScene(null);
			if (Camera.GetActiveCamera() != null)
				Camera.GetActiveCamera().Deactivate();
			return Renderer.Context;
		}

		// The stand-in's program behind a library shader, to read what it was given
		public static ShaderProgram ProgramOf(Shader shader)
		{
			// The program sits in a non-public field, so it is reached through reflection.
			return (ShaderProgram)typeof(Shader).GetField("PSSShader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shader);
		}

		// A copy of the blank 16x8 PNG under the given path
		public static string Png(string path)
		{
			File.Copy("/Application/blank16x8.png", path, true);
			return path;
		}

		public static void Near(Sce.PlayStation.Core.Vector3 expected, Sce.PlayStation.Core.Vector3 actual, float tolerance = 0.001f)
		{
			// Compares by distance, since float results rarely match exactly.
			Assert.True((expected - actual).Length() < tolerance, "expected " + expected + ", got " + actual);
		}

		// Runs the action with the machine's culture set to the given one, then puts it back
		public static void InCulture(string name, Action action)
		{
			System.Globalization.CultureInfo machine = System.Globalization.CultureInfo.CurrentCulture;
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);
			// The finally restores the culture even when the action throws.
			try { action(); }
			finally { System.Globalization.CultureInfo.CurrentCulture = machine; }
		}

		// A new empty folder for files a test writes
		public static string TempDir()
		{
			// A GUID in the name keeps each test's folder separate.
			string dir = Path.Combine(Path.GetTempPath(), "pssc-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
