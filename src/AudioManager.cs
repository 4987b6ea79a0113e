/*
 * A static audio hub that is driven once per frame by Update. Update copies the active camera's x
 * axis and position as the listener, then passes the master×effect volume and listener to each
 * registered AudioInstance. It then removes and disposes instances that have stopped, starts any
 * queued background track once the current one ends, and reapplies the BGM volume. PlayBGM
 * replaces the current track at once, while QueueBGM defers the change until the playing track
 * finishes.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;

namespace PSSCommon
{
	public class AudioManager
	{
		// Master volume, result of all multiplications between audio classes
		static float MasterVolumeValue = 1.0f;
		// Effect volume, used to modulate volume of all sound effects
		static float EffectVolumeValue = 1.0f;
		// BGM volume
		static float BGMVolumeValue = 1.0f;

		// Background music
		static Bgm BGMTrack;
		static BgmPlayer BGMPlayer;
		
		/// <summary>
		/// Multiplier on the BGM volume, applied in Update; PlayBGM resets it to 1 for each new
		/// track.
		/// </summary>
		static public float BGMFade = 1.0f;
		
		/// <summary>
		/// Listener pose used when no camera is active; Update otherwise overwrites both from the
		/// camera matrix every frame.
		/// </summary>
		static Vector3 ListenerPosition = Vector3.Zero;
		static Vector3 ListenerXAxis = new Vector3(1,0,0);
		
		static List<AudioInstance> ActiveInstances = new List<AudioInstance>();

		static string CurrentBGM = "";
		static string QueuedBGM = null;
		
		public static void Init()
		{
		}
		
		public static void Update()
		{
			Camera cam = Camera.GetActiveCamera();
			if (cam != null)
			{
				ListenerXAxis = cam.Matrix.ColumnX.Xyz;
				ListenerPosition = cam.Matrix.ColumnW.Xyz;
			}
			
			// Combined effect gain, e.g. master 0.5 and effect 0.8 give 0.4 for every instance.
			float EffectiveVolume = MasterVolume * EffectVolume;
			
			// Update all the instances
			foreach (AudioInstance inst in ActiveInstances)
			{
				inst.Update(EffectiveVolume, ListenerPosition, ListenerXAxis);
			}
			
			// Remove any that have stopped playing
			var ToKill = ActiveInstances.FindAll(x => !x.IsPlaying());
			foreach (AudioInstance inst in ToKill)
			{
				ActiveInstances.Remove(inst);
				inst.Dispose();
			}
			
			//
			// Update BGM
			//
				
			if (BGMPlayer != null)
			{
				// A queued track starts only after the current one has ended, so a looping track
				// keeps the queue waiting until it is stopped.
				if (IsBGMPlaying() == false)
				{
					if (QueuedBGM != null)
					{
						PlayBGM(QueuedBGM);
						QueuedBGM = null;
					}
				}
				
				// Example: master 1.0, BGM 0.6 and fade 0.5 give a player volume of 0.3.
				BGMPlayer.Volume = MasterVolumeValue * BGMVolumeValue * BGMFade;
			}
		}
		
		public static void AddActiveInstance(AudioInstance instance)
		{
			// Duplicates are ignored so that an instance is not updated twice per frame.
			if (ActiveInstances.Contains(instance) == false)
			{
				ActiveInstances.Add(instance);	
			}
		}
		
		/// <summary>
		/// A positive fade_time starts a fade on instances not already fading; zero or less stops
		/// them immediately. In both cases, removal happens in the next Update.
		/// </summary>
		public static void StopAllSFX(float fade_time = 0)
		{
			foreach (AudioInstance inst in ActiveInstances)
			{
				if (fade_time > 0)
				{
					if (inst.IsFadingOut() == false)
					{
						inst.FadeOut(fade_time);
					}
				}
				else
				inst.Stop();
			}
		}
		
		// BGM
		public static void PlayBGM(string filename, bool loop = true)
		{
			// The extension is forced to mp3 before the comparison, so "theme.wav" and "theme.mp3"
			// count as the same track.
			filename = FileUtils.ChangeExtension(filename, "mp3");
			
			// CurrentBGM is cleared only by StopBGM, so asking for the current name again leaves
			// playback untouched.
			if (CurrentBGM == filename)
			{
				return;
			}
			
			StopBGM();
			
			QueuedBGM = null;
			CurrentBGM = filename;
			
			BGMTrack = new Bgm(filename);
			BGMPlayer = BGMTrack.CreatePlayer();
			BGMPlayer.Volume = MasterVolumeValue * BGMVolumeValue;
			
			BGMPlayer.Loop = loop;
			BGMPlayer.Play();
			
			BGMFade = 1.0f;
		}
		
		public static void QueueBGM(string filename)
		{
			// The stored name keeps its original extension; PlayBGM converts it when the queue is
			// drained.
			if ((BGMPlayer != null) && (BGMPlayer.Status == BgmStatus.Playing))
			{
				QueuedBGM = filename;
			}
			else
			{
				PlayBGM(filename);
			}
		}
		
		public static void StopBGM()
		{
			if (BGMPlayer != null)
			{
				BGMPlayer.Stop();
				BGMPlayer.Dispose();
				BGMTrack.Dispose();
				
				BGMTrack = null;
				BGMPlayer = null;
			}
			
			// Cleared even when no player exists, so the next PlayBGM call with any name is never
			// skipped.
			CurrentBGM = "";
		}

		public static bool IsBGMPlaying()
		{
			if (BGMPlayer == null)
			{
				return false;
			}
			
			return BGMPlayer.Status == BgmStatus.Playing;
		}

		public static float MasterVolume
		{
			get { return MasterVolumeValue; }
			set { MasterVolumeValue = value; }
		}

		public static float EffectVolume
		{
			get { return EffectVolumeValue; }
			set { EffectVolumeValue = value; }
		}		
		
		public static float BGMVolume
		{
			get { return BGMVolumeValue; }
			set { BGMVolumeValue = value; }
		}
		
		public static string GetCurrentBGM()
		{
			return CurrentBGM;
		}
	}
}
