/*
 * xUnit tests run PSSCommon's audio layer against the stubbed Sce.PlayStation.Core.Audio players,
 * which make no sound but time each play from the WAV or MP3 header. Wav and Mp3 write silent
 * files whose stub-measured length equals the seconds asked for, so WaitUntil can wait for a clip
 * to end. Private reads non-public fields by reflection to inspect the SoundPlayer or BgmPlayer
 * behind an AudioInstance or AudioManager. AudioManager, Time and the AudioSample memory total are
 * static and shared, so memory is measured as a difference and frame time and volumes are set back
 * after being changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class AudioTests
	{
		// A silent 8 kHz 8-bit mono WAV of the given length
		public static string Wav(string path, double seconds)
		{
			int samples = (int)(8000 * seconds);
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				// The RIFF size 36 + samples counts all bytes after its own 8: 4 for WAVE, 24 for
				// the fmt chunk and 8 plus the samples for the data chunk.
				w.Write("RIFF".ToCharArray()); w.Write(36 + samples); w.Write("WAVEfmt ".ToCharArray());
				// The stub Sound reads the byte rate 8000 from this chunk and divides the data
				// size by it, so the measured length is samples / 8000 seconds.
				w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
				w.Write("data".ToCharArray()); w.Write(samples); w.Write(new byte[samples]);
			}
			return path;
		}

		// A silent 32 kbps MPEG-1 layer III stream of the given length
		public static string Mp3(string path, double seconds)
		{
			// The stub Bgm's length is bytes × 8 / (kbps × 1000); header byte 2's high nibble 1
			// selects 32 kbps from its MPEG-1 table, so 4000 bytes make one second and 0.5 s gives
			// 2000 bytes.
			byte[] data = new byte[(int)(4000 * seconds)];
			data[0] = 0xff; data[1] = 0xfb; data[2] = 0x10; data[3] = 0xc4;
			File.WriteAllBytes(path, data);
			return path;
		}

		/// <summary>
		/// Pass a Type to read a static field, such as AudioManager's, or an object to read its
		/// instance field.
		/// </summary>
		static T Private<T>(object owner, string field)
		{
			Type type = owner as Type ?? owner.GetType();
			return (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner is Type ? null : owner);
		}

		static SoundPlayer Player(AudioInstance inst) { return Private<SoundPlayer>(inst, "PSSPlayer"); }

		/// <summary>
		/// Polls every 5 ms for up to 3 seconds, then asserts once more, so a condition that calls
		/// AudioManager.Update runs once more after it first holds.
		/// </summary>
		static void WaitUntil(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done() && watch.ElapsedMilliseconds < 3000)
				System.Threading.Thread.Sleep(5);
			Assert.True(done());
		}

		class SoundSet : AssetSet
		{
			public AudioSample First, Second;
			public string File;
			protected override void HandleLoad()
			{
				First = AudioSample.LoadFromWAV(File);
				Second = AudioSample.LoadFromWAV(File);
			}
		}

		[Fact]
		public void SamplesLoadFromWavAndCountMemory()
		{
			string dir = Setup.TempDir();
			Wav(dir + "/beep.wav", 0.1);
			// The total is shared with other tests, so the change is measured from this value.
			int before = AudioSample.TotalMemoryUsed;
			// Only the .wav exists; the asserts expect the load to use it, record that name and
			// return one object for both loads.
			SoundSet set = new SoundSet { File = dir + "/beep.ogg" };
			set.Load();
			Assert.Equal(dir + "/beep.wav", set.First.Filename);
			Assert.Same(set.First, set.Second);
			// 844 is the 44-byte header plus the 800 sample bytes Wav writes for 0.1 s.
			Assert.Equal(44 + 800, set.First.MemoryUsed);
			Assert.Equal(before + 844, AudioSample.TotalMemoryUsed);
			set.Dispose();
			Assert.Equal(before, AudioSample.TotalMemoryUsed);
			Assert.Throws<FileNotFoundException>(() => AudioSample.LoadFromWAV(dir + "/missing"));
		}

		[Fact]
		public void InstancesPlayAfterVolumeIsSetPanAndFade()
		{
			// Drops sound effects left by earlier tests so counts and volumes below start from
			// none.
			AudioManager.StopAllSFX();
			AudioManager.Update();
			Camera listener = new Camera();
			listener.Activate();
			string dir = Setup.TempDir();
			AudioSample sample = AudioSample.LoadFromWAV(Wav(dir + "/hum.wav", 1.0));

			AudioInstance plain = sample.PlayOneShot(0.5f);
			Assert.True(plain.IsPlaying());
			// The instance counts as playing at once, but its stub player starts only on the next
			// AudioManager.Update, which also pushes rate and volume to it.
			Assert.Equal(SoundStatus.Stopped, Player(plain).Status);
			plain.PlaybackRate = 1.5f;
			// EffectVolume 0.5 is read during this Update, so the 0.5 one-shot reaches the player
			// as 0.25 and keeps that after EffectVolume returns to 1, since no Update follows
			// before the asserts.
			AudioManager.EffectVolume = 0.5f;
			AudioManager.Update();
			Assert.Equal(1.5f, Player(plain).PlaybackRate);
			AudioManager.EffectVolume = 1.0f;
			Assert.Equal(SoundStatus.Playing, Player(plain).Status);
			Assert.Equal(0.25f, Player(plain).Volume);
			Assert.False(Player(plain).Loop);
			Assert.True(sample.PlayLoop().IsPlaying());

			AudioInstance right = sample.PlayOneShotSpatial(new Vector3(50, 0, 0)), left = sample.PlayOneShotSpatial(new Vector3(-25, 0, 0));
			AudioManager.Update();
			Assert.Equal(1.0f, Player(right).Pan);
			Assert.Equal(0.5f, Player(right).Volume, 4);
			Assert.Equal(-1.0f, Player(left).Pan);
			Assert.Equal(0.75f, Player(left).Volume, 4);

			// At frame time 0.1 a 0.2 s fade halves the 0.5 level per Update: 0.5 → 0.25 → 0, and
			// only the Update after reaching zero stops it.
			Time.FrameTime = 0.1f;
			plain.FadeOut(0.2f);
			AudioManager.Update();
			Assert.Equal(0.25f, Player(plain).Volume, 4);
			AudioManager.Update();
			Assert.Equal(0.0f, Player(plain).Volume);
			Assert.True(plain.IsPlaying());
			AudioManager.Update();
			Assert.False(plain.IsPlaying());
			Time.FrameTime = 1.0f / 60.0f;

			right.Stop();
			Assert.False(right.IsPlaying());
			// With a duration StopAllSFX only starts fades; without one it stops at once, and the
			// next Update removes and disposes stopped instances.
			AudioManager.StopAllSFX(1.0f);
			Assert.True(left.IsFadingOut());
			AudioManager.StopAllSFX();
			Assert.False(left.IsPlaying());
			AudioManager.Update();
			Assert.Null(Player(left));	// finished instances are removed and disposed
			listener.Deactivate();

			// 130 held instances plus one more one-shot are expected to make Update throw; they
			// are then stopped and disposed and Update runs again so later tests start without
			// them.
			AudioInstance[] held = new AudioInstance[130];
			for (int i = 0; i < held.Length; i++)
				held[i] = AudioInstance.Create(sample);
			AudioInstance extra = sample.PlayOneShot();
			Assert.ThrowsAny<Exception>(() => AudioManager.Update());
			extra.Stop();
			foreach (AudioInstance inst in held)
				inst.Dispose();
			AudioManager.Update();
		}

		[Fact]
		public void SoundEffectsPickVariantsWithinTheirLimits()
		{
			string dir = Setup.TempDir();
			Wav(dir + "/step1.wav", 0.05);
			Wav(dir + "/step2.wav", 0.05);
			Wav(dir + "/step4.wav", 0.05);
			// Files 1, 2 and 4 exist but the expected count is 2, so numbering ends at the first
			// missing file; maxInstances 1 allows one play at a time.
			SoundEffect effect = new SoundEffect(dir + "/step", 0.8f, 0.5f, 1.5f) { maxInstances = 1 };
			Assert.Equal(2, effect.count);

			AudioInstance first = effect.PlayOneShot();
			Assert.InRange(first.PlaybackRate, 0.5f, 1.5f);
			Assert.Equal(0.8f, first.Volume);
			Assert.Null(effect.PlayOneShot());
			Assert.Null(effect.PlayOneShotSpatial(Vector3.Zero));
			Assert.Equal(1, effect.instancesPlaying);
			// This Update starts the stub player, whose 0.05 s clock must run out before IsPlaying
			// turns false; a polled Update then frees the slot.
			AudioManager.Update();
			WaitUntil(() => { AudioManager.Update(); return !first.IsPlaying(); });
			Assert.Equal(0, effect.instancesPlaying);
			Assert.NotNull(effect.PlayOneShot());
			AudioManager.StopAllSFX();
			AudioManager.Update();
		}

		[Fact]
		public void MusicPlaysLoopsQueuesAndStops()
		{
			string dir = Setup.TempDir();
			Mp3(dir + "/theme.mp3", 0.5);
			Mp3(dir + "/short.mp3", 0.05);
			// Asked for theme.wav, the manager is expected to play theme.mp3, the only file
			// present.
			AudioManager.PlayBGM(dir + "/theme.wav");
			Assert.Equal(dir + "/theme.mp3", AudioManager.GetCurrentBGM());
			BgmPlayer player = Private<BgmPlayer>(typeof(AudioManager), "BGMPlayer");
			Assert.True(player.Loop);
			// Playing the same track again, named without an extension, is expected to keep the
			// existing player.
			AudioManager.PlayBGM(dir + "/theme");
			Assert.Same(player, Private<BgmPlayer>(typeof(AudioManager), "BGMPlayer"));

			AudioManager.MasterVolume = 0.5f;
			AudioManager.BGMVolume = 0.5f;
			AudioManager.BGMFade = 0.5f;
			// The applied volume is master × music × fade: 0.5 × 0.5 × 0.5 = 0.125.
			AudioManager.Update();
			Assert.Equal(0.125f, player.Volume);
			AudioManager.MasterVolume = 1.0f;
			AudioManager.BGMVolume = 1.0f;

			AudioManager.StopBGM();
			Assert.False(AudioManager.IsBGMPlaying());
			Assert.Equal("", AudioManager.GetCurrentBGM());
			// Queueing with nothing playing starts the track at once.
			AudioManager.QueueBGM(dir + "/short");
			Assert.True(AudioManager.IsBGMPlaying());
			AudioManager.StopBGM();

			// The short track plays once without looping; after its 0.05 s stub clock runs out, a
			// polled Update is expected to switch to the queued theme.
			AudioManager.PlayBGM(dir + "/short", false);
			AudioManager.QueueBGM(dir + "/theme.mp3");
			Assert.Equal(dir + "/short.mp3", AudioManager.GetCurrentBGM());
			WaitUntil(() => { AudioManager.Update(); return AudioManager.GetCurrentBGM() == dir + "/theme.mp3"; });
			Assert.True(AudioManager.IsBGMPlaying());
			AudioManager.StopBGM();
		}
	}
}
