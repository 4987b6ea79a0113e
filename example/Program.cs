/*
 * Runs a short scripted scene and prints what it observed. Main starts the system, sets the
 * language, loads the text table and the assets, then makes ExampleScene the active scene and runs
 * it. Activate sets up a camera, two lights and a cube actor, feeds in one finger press, and
 * starts a click and the music. Each Update measures how many draws were recorded since the
 * previous Update. After ten frames it prints the results and exits.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;
using PSSCommon;

namespace Example
{
	// The game's assets, loaded once through the library's asset set
	class ExampleAssets : AssetSet
	{
		public Model Cube;
		public SimpleFont Font;
		public SoundEffect Click;

		protected override void HandleLoad()
		{
			Cube = Model.Load("/Application/cube");
			Font = SimpleFont.Load("/Application/font.fnt");
			Click = new SoundEffect("/Application/click");
		}
	}

	// An actor that draws the cube model and claims touches on it
	class CubeActor : Actor
	{
		public Model Cube;

		public override void GetBoundingBox(out Vector3 min, out Vector3 max)
		{
			min = Cube.minBounds;
			max = Cube.maxBounds;
		}

		public override bool NotifyInitialTouch(TouchManager.Touch touch)
		{
			ExampleScene.TouchedBy = "cube";
			return true;
		}

		public override void Render()
		{
			RenderLocalModel(Cube);
		}
	}

	class ExampleScene : HSScene
	{
		const int FramesToRun = 10;
		public static string TouchedBy = "nothing";

		ExampleAssets Assets;
		Camera Cam = new Camera();
		/// <summary>
		/// This is translated when the scene is constructed, so Main must set the language and load
		/// the text database before it creates the scene.
		/// </summary>
		string Greeting = LocalisationManager.Translate("%GREETING%");
		int Frames = 0;
		int DrawsBefore = 0, DrawsLastFrame = 0;

		public ExampleScene(ExampleAssets assets)
		{
			Assets = assets;
		}

		protected override void Activate()
		{
			Cam.SetLookAt(new Vector3(0, 2, 6), Vector3.Zero, Vector3.UnitY);
			Cam.Activate();
			World.Add(Light.CreateAmbient(0xFF404040));
			World.Add(Light.CreateDir(new Vector3(-1, -2, -1), 0xFFC0C0C0));
			World.Add(new CubeActor { Cube = Assets.Cube });
			// Touches that no actor claims overwrite TouchedBy with "nobody", so the final report
			// shows "cube", "nobody", or the initial "nothing" if no touch event arrived.
			World.UnhandledTouch += touch => TouchedBy = "nobody";

			// One finger on the middle of the screen, where the cube is
			Touch.SetData(new List<TouchData> { new TouchData { ID = 1, Status = TouchStatus.Down, X = 0, Y = 0 } });
			Assets.Click.PlayOneShot();
			AudioManager.PlayBGM("/Application/music");
		}

		public override void Update()
		{
			// Draws only grows, so the difference is this frame's share; for example, a count of
			// 12 after 8 gives DrawsLastFrame = 4.
			DrawsLastFrame = Renderer.Context.Draws.Count - DrawsBefore;
			DrawsBefore = Renderer.Context.Draws.Count;
			// The check runs before Frames++, so the ten calls with Frames 0 to 9 update normally,
			// and the eleventh call prints and exits without updating.
			if (Frames == FramesToRun)
			{
				Console.WriteLine("Frames run: " + Frames);
				Console.WriteLine("Draws in the last frame: " + DrawsLastFrame);
				Console.WriteLine("Translated line: " + Greeting);
				Console.WriteLine("Touch claimed by: " + TouchedBy);
				Console.WriteLine("Music playing: " + AudioManager.IsBGMPlaying());
				Environment.Exit(0);
			}
			// The first call runs while the finger set in Activate is still in place; the list is
			// emptied only after this.
			base.Update();
			Touch.SetData(new List<TouchData>());	// the finger lifts after the first frame
			Frames++;
		}

		public override void Render()
		{
			base.Render();
			Assets.Font.DrawText(Greeting, 16, 16);
		}
	}

	static class Program
	{
		static void Main(string[] args)
		{
			HSSystem.Init();
			LocalisationManager.AddAllowedLanguage("EnglishUK");
			LocalisationManager.currentLanguage = LocalisationManager.GetSystemLanguage("EnglishUK");
			LocalisationManager.LoadTextDB("/Application/text.csv");

			ExampleAssets assets = new ExampleAssets();
			// The assets are loaded before the scene is built, because Activate reads Assets.Cube
			// and Assets.Click.
			assets.Load();
			HSScene.SetActiveScene(new ExampleScene(assets));
			HSSystem.Run();
		}
	}
}
