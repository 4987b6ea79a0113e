using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;


namespace PSSCommon
{
	// Not thread-safe, obviously
	public class AudioInstance
	{
		private AudioSample Sample;
		private SoundPlayer PSSPlayer;

		public float Volume = 1.0f;
		public float PlaybackRate = 1.0f;
		public bool Spatial = false;
		public Vector3 Position = Vector3.Zero;

		private bool Looping = false;
		private bool PlayTrigger = false;
		
		private bool Fading = false;
		public float FadeTime = 0.0f;
		public float FadeTimeTotal = 0.0f;

		/// <summary>
		/// Counts created players until Dispose, whether they are playing or not. Update refuses to
		/// start any sound once this reaches 127.
		/// </summary>
		static private int activePlayCount = 0;

		private SoundEffect sourceSoundEffect;

		private AudioInstance(AudioSample sample)
		{
			Sample = sample;
			PSSPlayer = Sample.PSSSound.CreatePlayer();

			// Tracking the number of AudioSamples so we can check we never exceed
			//  the system limit. Note it's still possible to get out-of-sync.
			++activePlayCount; 
		}

		~AudioInstance()
		{
			Dispose();
		}

		public void Dispose()
		{
			if (PSSPlayer != null)
			{
				--activePlayCount;
				PSSPlayer.Dispose();
				PSSPlayer = null;
			}
			if (sourceSoundEffect != null)
			{
				--sourceSoundEffect.instancesPlaying;
				sourceSoundEffect = null;
			}
		}

		public static AudioInstance Create(AudioSample sample, SoundEffect s = null)
		{
			return new AudioInstance(sample) { sourceSoundEffect = s };
		}

		public void Play()
		{
			Play(1.0f, false);
		}
		public void Play(bool loop)
		{
			Play(1.0f, loop);
		}
		public void Play(float volume)
		{
			Play(volume, false);
		}
		public void Play(float volume, bool loop)
		{
			Looping = loop;
			// Only arms the start. The player starts in the next Update, after volume, pan and
			// rate are set.
			PlayTrigger = true;
			Volume = volume;
			AudioManager.AddActiveInstance(this);
		}
		public void Stop()
		{
			if (PSSPlayer != null)
			{
				// We could never call play, in which case we never removed from the sample
				if (sourceSoundEffect != null)
				{
					--sourceSoundEffect.instancesPlaying;
					// Cleared so Dispose does not decrement instancesPlaying a second time.
					sourceSoundEffect = null;
				}

				PlayTrigger = false;
				PSSPlayer.Stop();
			}
		}

		public void FadeOut(float time)
		{
			Fading = true;
			FadeTime = time;
			FadeTimeTotal = time;
		}
		public bool IsFadingOut()
		{
			return Fading;
		}
		public void StopFadeOut()
		{
			Fading = false;
			FadeTime = 0.0f;
			FadeTimeTotal = 0.0f;
		}
		
		public bool IsPlaying()
		{
			// might have called play but not update since then so not yet active on audio system
			if (PlayTrigger)
				return true;
			// otherwise check sample system state
			return PSSPlayer != null && PSSPlayer.Status == SoundStatus.Playing;
		}

		public void Update(float volume_factor, Vector3 listener_pos, Vector3 pan_axis)
		{
			if ( PSSPlayer == null )
				return;

			float fade_amt = 1;
			if ( Fading )
			{
				if ( FadeTime <= 0 )
				{
					Stop();
					return;
				}
				// Counted down before the volume is worked out, so the frame that reaches zero
				// plays silent and Stop runs on the next Update. With FadeTimeTotal 2 and 1 second
				// left, the volume is halved.
				FadeTime -= Time.FrameTime;
				if ( FadeTime <= 0 )
					fade_amt = 0;
				else
					fade_amt = FadeTime / FadeTimeTotal;
			}
			
			if (Spatial)
			{
				Vector3 dir = Position - listener_pos;
				float dist = dir.Length();
				dist = Math.Max(dist, 0.0001f);	// prevent div0 in normalisation
				dir *= (1.0f / dist);
				// Zero at MinFalloffDist and one at MaxFalloffDist, clamped to that range. With 10
				// and 30, a source 20 away plays at half volume.
				float falloff = (dist - Sample.MinFalloffDist) / (Sample.MaxFalloffDist - Sample.MinFalloffDist);
				falloff = Math.Min(Math.Max(falloff, 0.0f), 1.0f);

				// Dot of the unit direction with pan_axis, so it lies in -1..1.
				PSSPlayer.Pan = dir.Dot(pan_axis);
				PSSPlayer.Volume = fade_amt * Volume * volume_factor * (1.0f - falloff);
				PSSPlayer.PlaybackRate = PlaybackRate;
			}
			else
			{
				// spatial has no effect without full initialiszation of many parameters
				// just use 2D sound
				PSSPlayer.Pan = 0.0f;
				PSSPlayer.Volume = fade_amt * Volume * volume_factor;
				PSSPlayer.PlaybackRate = PlaybackRate;
			}

			// do actual play after volume etc set to avoid blip
			if (PlayTrigger)
			{
				// We don't have enough simultaneous voices for this.
				// Work out where you've got too many AudioInstances open.
				if (!(activePlayCount < 127))
					throw new System.Exception("Too many concurrent AudioInstances");

				PSSPlayer.Loop = Looping;
				PSSPlayer.Play();
				PlayTrigger = false;
			}
		}
	}
}
