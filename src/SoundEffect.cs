/*
 * Keeps one or more audio samples for a single effect and plays a randomly chosen one at a random
 * rate between the two variation bounds. It refuses to start when maxInstances is reached.
 * instancesPlaying grows on every play, and each AudioInstance is created with this effect passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sce.PlayStation.Core;

namespace PSSCommon {
	// helper wrapper for plural audio sample effects
	public class SoundEffect {
		private List<AudioSample> samples = new List<AudioSample>();
		public int count = 0;
		public float MinRateVariation = 1.0f;
		public float MaxRateVariation = 1.0f;
		public float Volume = 1.0f;

		public int instancesPlaying = 0;
		/// <summary>
		/// Zero, the default, means no limit.
		/// </summary>
		public int maxInstances = 0;		

		public SoundEffect(float volume = 1.0f, float minRate = 1.0f, float maxRate = 1.0f) {
			MinRateVariation = minRate;
			MaxRateVariation = maxRate;
			Volume = volume;
		}

		public SoundEffect(string filename_base, float volume = 1.0f, float minRate = 1.0f, float maxRate = 1.0f, bool include_variants = true) : this(volume, minRate, maxRate) {
			if (include_variants)
				AddWAVs(filename_base);
			else
				AddWAV(filename_base);
		}

		public void AddWAV(string filename) {
			filename = FileUtils.ChangeExtension(filename, "wav");
			AudioSample wav = new AudioSample(filename);
			samples.Add(wav);
			count++;
		}

		public void AddWAVs(string filename_base, int maxIndex = 99) {
			// Probes base1, base2 and so on as .wav files and stops at the first missing index, so
			// if base1 is missing nothing is added.
			for (int wav = 1; wav <= maxIndex; wav++) {
				string filename = filename_base + wav;
				filename = FileUtils.ChangeExtension(filename, "wav");
				if (File.Exists(filename)) {
					AudioSample wav_samples = new AudioSample(filename);
					samples.Add(wav_samples);
					count++;
				} else {
					break; // stop looking
				}
			}
		}

		public AudioInstance PlayOneShot(bool loop = false) {
			// Returns null without playing when the cap is reached or no samples were added.
			if (maxInstances > 0 && instancesPlaying >= maxInstances) {
				return null;
			}
			if (samples.Count > 0 ) {
				int wav = HSSystem.GenericPRNG.Next() % samples.Count;
				AudioInstance instance = AudioInstance.Create(samples[wav], this);
				instancesPlaying++;
				instance.Volume = Volume;
				// Uniform over min..max: bounds of 0.9 and 1.1 with a draw of 0.5 give a rate of
				// 1.0, and equal bounds give a fixed rate.
				instance.PlaybackRate = (float)HSSystem.GenericPRNG.NextDouble() * (MaxRateVariation - MinRateVariation) + MinRateVariation;
				instance.Play(Volume, loop);
				return instance;
			} else return null;
		}

		public AudioInstance PlayOneShotSpatial(Vector3 position, bool loop = false) {
			if (maxInstances > 0 && instancesPlaying >= maxInstances) {
				return null;
			}
			if (samples.Count > 0) {
				int wav = HSSystem.GenericPRNG.Next() % samples.Count;
				AudioInstance instance = AudioInstance.Create(samples[wav], this);
				instancesPlaying++;
				instance.Volume = Volume;
				instance.PlaybackRate = (float)HSSystem.GenericPRNG.NextDouble() * (MaxRateVariation - MinRateVariation) + MinRateVariation;
				// Same as PlayOneShot, but marks the instance spatial and places it before
				// playing.
				instance.Spatial = true;
				instance.Position = position;
				instance.Play(Volume, loop);
				return instance;
			} else return null;
		}
	}
}
