// Stand-in for the PSM runtime's audio device (Sce.PlayStation.Core.Audio), written from PSSCommon's own calls.
// No sound is made. A Sound knows its length from the WAV header, a Bgm from the MP3's first frame header (bitrate)
// and the file's size. A player is Playing from Play until Stop or, unless Loop, until that length has passed;
// volume, pan and rate are kept as set.
using System;
using System.Diagnostics;
using System.IO;

namespace Sce.PlayStation.Core.Audio
{
	public enum SoundStatus { Stopped, Playing }
	public enum BgmStatus { Stopped, Playing }

	public class Sound : IDisposable
	{
		public double Length;	// seconds

		public Sound(string filename)
		{
			byte[] data = File.ReadAllBytes(filename);
			if (data.Length < 12 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF")
				throw new InvalidDataException(filename + " is not a WAV file");
			int byteRate = 0;
			for (int pos = 12; pos + 8 <= data.Length; )
			{
				string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
				int size = BitConverter.ToInt32(data, pos + 4);
				if (id == "fmt ")
					byteRate = BitConverter.ToInt32(data, pos + 16);
				else if (id == "data" && byteRate > 0)
					Length = (double)size / byteRate;
				pos += 8 + size + (size & 1);
			}
		}

		public SoundPlayer CreatePlayer() { return new SoundPlayer(Length); }
		public void Dispose() { }
	}

	public class SoundPlayer : IDisposable
	{
		private PlayClock Clock;
		public float Volume = 1.0f;
		public float Pan = 0.0f;
		public float PlaybackRate = 1.0f;
		public bool Loop { get { return Clock.Loop; } set { Clock.Loop = value; } }

		internal SoundPlayer(double length) { Clock = new PlayClock(length); }

		public SoundStatus Status { get { return Clock.Playing ? SoundStatus.Playing : SoundStatus.Stopped; } }
		public void Play() { Clock.Play(); }
		public void Stop() { Clock.Stop(); }
		public void Dispose() { Clock.Stop(); }
	}

	public class Bgm : IDisposable
	{
		private static readonly int[] Mpeg1Layer3Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
		private static readonly int[] Mpeg2Layer3Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

		public double Length;	// seconds

		public Bgm(string filename)
		{
			byte[] data = File.ReadAllBytes(filename);
			int pos = 0;
			if (data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
				pos = 10 + ((data[6] & 0x7f) << 21 | (data[7] & 0x7f) << 14 | (data[8] & 0x7f) << 7 | (data[9] & 0x7f));
			for (; pos + 4 <= data.Length; pos++)
			{
				if (data[pos] != 0xff || (data[pos + 1] & 0xe0) != 0xe0 || ((data[pos + 1] >> 1) & 3) != 1)
					continue;
				int index = data[pos + 2] >> 4;
				if (index == 0 || index == 15)
					continue;
				int kbps = ((data[pos + 1] >> 3) & 3) == 3 ? Mpeg1Layer3Kbps[index] : Mpeg2Layer3Kbps[index];
				Length = (data.Length - pos) * 8.0 / (kbps * 1000.0);
				return;
			}
			throw new InvalidDataException(filename + " has no MP3 frame");
		}

		public BgmPlayer CreatePlayer() { return new BgmPlayer(Length); }
		public void Dispose() { }
	}

	public class BgmPlayer : IDisposable
	{
		private PlayClock Clock;
		public float Volume = 1.0f;
		public bool Loop { get { return Clock.Loop; } set { Clock.Loop = value; } }

		internal BgmPlayer(double length) { Clock = new PlayClock(length); }

		public BgmStatus Status { get { return Clock.Playing ? BgmStatus.Playing : BgmStatus.Stopped; } }
		public void Play() { Clock.Play(); }
		public void Stop() { Clock.Stop(); }
		public void Dispose() { Clock.Stop(); }
	}

	// Times a play: running from Play until Stop, or until the length has passed when not looping
	class PlayClock
	{
		private double Length;
		private Stopwatch Watch = new Stopwatch();
		public bool Loop;

		public PlayClock(double length) { Length = length; }
		public void Play() { Watch.Restart(); }
		public void Stop() { Watch.Reset(); }
		public bool Playing { get { return Watch.IsRunning && (Loop || Watch.Elapsed.TotalSeconds < Length); } }
	}
}
