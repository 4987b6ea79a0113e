/*
 * Holds program-wide static state and the main loop. Init brings up rendering, shaders, drawing,
 * audio, debug and telemetry systems in a fixed order. Run then loops forever, timing each phase:
 * it pumps system events, applies any queued scene change, updates and simulates the active scene,
 * updates audio and renders. Run also tracks frames per second and writes Time.FrameTime for the
 * next frame. The device type and build identifier are computed on first read and then cached.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Environment;
using System.Reflection;

namespace PSSCommon
{
	public class HSSystem
	{
		public enum DeviceType { Unset, Unknown, Simulator, Vita, XperiaPlay, TabletS, TabletP }
	
		private static DeviceType CachedDeviceType = DeviceType.Unset;
		private static string cachedBuildIdentifier = null;
		private static string extraBuildID = null;

		public static int currentFPS = 0;
		public static bool traceFPS = false;

		public static Random GenericPRNG = new Random();

		public static float timeScaler = 1.0f;

		// Any per-init stuff
		public static void Init(bool loadAll = true)
		{
			Renderer.Init();
			Shaders.InitShaders(loadAll);
			DrawingTools.Init();
			SpriteDrawingTools.Init();
			AudioManager.Init();
			DebugTextManager.Init();
			DebugMenu.Init();
            TelemetryManager.Init();
		}

		public static void Shutdown()
		{
            TelemetryManager.Shutdown();
		}

        // Non-returning main loop, calls out to ActiveScene
		public static void Run()
		{
			ProfileTimer systemTimer = new ProfileTimer("System");
			ProfileTimer simTimer = new ProfileTimer("Sim (Total)");
			ProfileTimer renderTimer = new ProfileTimer("Render (Total)");
			
			int frameCounter = 0;
			DateTime lastFramesTime = DateTime.Now;
			while (true)
			{
				++frameCounter;

				DateTime startTime = DateTime.Now;
				// Once more than a second has passed, the frames counted since the last reset
				// become currentFPS and counting starts again.
				if ((DateTime.Now - lastFramesTime).Ticks > TimeSpan.TicksPerSecond)
				{
					lastFramesTime = DateTime.Now;
					currentFPS = frameCounter;

					if (traceFPS)
					{
						Console.WriteLine("FramesPerSecond:" + frameCounter);
					}

					frameCounter = 0;
				}

				systemTimer.Start();
				SystemEvents.CheckEvents();
				systemTimer.Stop();

				simTimer.Start();

				// Nice and early to avoid a frame of the wrong scene
				HSScene.HandleQueuedSceneChange();

				if (HSScene.GetActiveScene() != null)
				{
					HSScene.GetActiveScene().Update();
					HSScene.GetActiveScene().Simulate();
				}

				 // Sound is a bit of a hybrid system atm
				AudioManager.Update();

				simTimer.Stop();

				renderTimer.Start();

				// Call back out to the active scene for resource deletion etc.
				Renderer.RenderFrame();

				renderTimer.Stop();

				// Calculate delta
				TimeSpan delta = DateTime.Now - startTime;
				// Truncated to whole milliseconds. Over 500 ms falls back to 1/60 s; otherwise the
				// value is floored at 1/60 s. So a 10 ms frame reports about 0.0167 s and a 40 ms
				// frame 0.04 s, before timeScaler multiplies it; 0.5 halves it.
				int delta_ms = (int)(delta.Ticks / TimeSpan.TicksPerMillisecond);

				// Ignore large jumps, lower bound at 60fps
				if (delta_ms > 500)
					Time.FrameTime = 1.0f / 60.0f;
				else
				{
					Time.FrameTime = delta_ms / 1000.0f;
					Time.FrameTime = Math.Max(1.0f / 60.0f, Time.FrameTime);
				}
				Time.FrameTime *= timeScaler;
			}
		}

		public static void DrawProfileStats(SimpleFont font, Vector2 pos, bool includeTimers)
		{
			// Draws one row per item, moving down by the font height each time: FPS, optionally
			// every profiler's average, then GC, texture and sound memory in kilobytes.
			float rowheight = font.Height;
			font.DrawText("FPS: " + currentFPS.ToString("d2"), pos.X, pos.Y);
			pos.Y += rowheight;
			if (includeTimers)
			{
				foreach (ProfileTimer t in ProfileTimer.allTimers)
				{
					font.DrawText(t.Name + ": " + t.averageTimeInMS, pos.X, pos.Y);
					pos.Y += rowheight;
				}
			}
			font.DrawText("GC mem: " + (GC.GetTotalMemory(false) / 1024) + "kb", 
				pos.X, pos.Y, 0.01f, 0xFF0000FF);
			pos.Y += rowheight;
			font.DrawText("Texture mem: " + (HSTexture.TotalMemoryUsed / 1024) + "kb",
				pos.X, pos.Y, 0.01f, 0xFF0000FF);
			pos.Y += rowheight;
			font.DrawText("SFX mem: " + (AudioSample.TotalMemoryUsed / 1024) + "kb",
				pos.X, pos.Y, 0.01f, 0xFF0000FF);
			pos.Y += rowheight;
			// Sorts the shared HSTexture.list in place, largest first. The listing stops once rows
			// pass the bottom of the display.
			HSTexture.list.Sort((HSTexture a, HSTexture b) => b.memory.CompareTo(a.memory));
			foreach (HSTexture t in HSTexture.list)
			{
				string name = t.Name;
				if (name.StartsWith("/Application/Assets/"))
					name = t.Name.Substring("/Application/Assets/".Length);
				font.DrawText(name + ": " + t.memory / 1024 + "kb",
					pos.X, pos.Y, 0.01f, 0xFF0080FF);
				pos.Y += rowheight;
				if (pos.Y > DisplayManager.MainDisplayHeight)
					break;
			}
		}

		public static bool IsSimulator()
		{
			// a drive letter at the start of the command line means we are running within the simulator
			string cm = Environment.CommandLine;
			if (cm.Length > 1 && cm[1] == ':')
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Needs the rendering context, so it runs only after Renderer.Init. The display size is
		/// swapped into landscape order and matched exactly against a fixed set of sizes. Any other
		/// size gives Unknown.
		/// </summary>
		private static DeviceType DetectDevice()
		{
			if (Renderer.Context == null)
				throw new Exception("Cannot detect device type until rendering context exists!");
			
			if (IsSimulator())
				return DeviceType.Simulator;

			int w = DisplayManager.MainDisplayWidth;
			int h = DisplayManager.MainDisplayHeight;
			// Normalise to landscape, in case
			if (h > w)
			{
				int tmp = w;
				w = h;
				h = tmp;
			}

			if (w == 960 && h == 544)
				return DeviceType.Vita;
			if (w == 854 && h == 480)
				return DeviceType.XperiaPlay;
			if (w == 1280 && h == 752)
				return DeviceType.TabletS;
			if (w == 1024 && h == 480)
				return DeviceType.TabletP;
			
			return DeviceType.Unknown;
		}
		public static DeviceType Device
		{
			get
			{
				// Unset means detection has not run yet. If DetectDevice throws, nothing is cached
				// and the next read tries again.
				if (CachedDeviceType == DeviceType.Unset)
				{
					CachedDeviceType = DetectDevice();
					Console.WriteLine("Detected device type as " + CachedDeviceType);
				}
				return CachedDeviceType;
			}
		}

		/// <summary>
		/// Set additional information to be amended to the build identifier, such as SCM branch.
		/// Must be called before BuildIdentifier is accessed
		/// </summary>
		/// <param name="extraID">Extra ID information to be added</param>
		public static void SetExtraBuildID(string extraID)
		{
			// Once the identifier is cached, the extra text could no longer be included, so a late
			// call throws.
			if (cachedBuildIdentifier != null)
			{
				throw new Exception("SetExtraBuildID must be called before BuildIdentifier is read");

			}
			extraBuildID = extraID;
		}

		public static string BuildIdentifier
		{
			get
			{
				if (cachedBuildIdentifier == null)
				{
					// The base is the GUID string of the entry assembly's module version id; any
					// extra ID is appended in parentheses.
					cachedBuildIdentifier = Assembly.GetEntryAssembly().ManifestModule.ModuleVersionId.ToString();
					if (extraBuildID != null)
					{
						cachedBuildIdentifier += " (" + extraBuildID + ")";
					}
				}
				return cachedBuildIdentifier;
			}
		}
	}
}
