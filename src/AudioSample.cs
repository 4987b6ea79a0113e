/*
 * Wraps a platform Sound loaded from a file and keeps a static total of the file sizes of all
 * loaded samples. When an AssetSet is current, the constructor registers the sample under its
 * filename, and LoadFromWAV first looks up that same wav-normalised name so a file is loaded only
 * once. The Play methods each create an AudioInstance for the sample and start it.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;

namespace PSSCommon
{
	public class AudioSample : IDisposable
	{
		public Sound PSSSound;
		public string Filename;
		public int MemoryUsed = 0;
		public float MinFalloffDist = 0.0f;
		public float MaxFalloffDist = 100.0f;
		
		/// <summary>
		/// Sum of the file sizes, in bytes, of every sample constructed and not yet disposed.
		/// </summary>
		public static int TotalMemoryUsed = 0;

		public AudioSample(string filename)
		{
			Filename = filename;
			
			PSSSound = new Sound(Filename);

			// Register asset if asset management is enabled
			if (AssetSet.CurrentAssetSet != null)
			{
				AssetSet.CurrentAssetSet.RegisterAsset(filename, this);
			}
			
			var fileinfo = new System.IO.FileInfo(filename);
			// File length is cast to int; MemoryUsed is the value later subtracted in Dispose.
			MemoryUsed = (int)fileinfo.Length;
			TotalMemoryUsed += MemoryUsed;
		}
		
		public void Dispose()
		{
			// The null check makes a second Dispose a no-op, so the total is not reduced twice.
			if (PSSSound != null)
			{
				PSSSound.Dispose();
				PSSSound = null;
				TotalMemoryUsed -= MemoryUsed;
			}
		}
		
		public static AudioSample LoadFromWAV(string filename)
		{
			// Ensure correct extension
			filename = FileUtils.ChangeExtension(filename, "wav");
			
			// If asset management enabled, check to see if it is already there
			if (AssetSet.CurrentAssetSet != null)
			{
				var asset = AssetSet.CurrentAssetSet.GetNamedAsset<AudioSample>(filename);
				if (asset != null)
				{
					return asset;
				}
			}
			
			// Doesn't exist, load it from scratch
			AudioSample sfx = new AudioSample(filename);
			
			return sfx;
		}

		public AudioInstance PlayOneShot()
		{
			return PlayOneShot(1.0f);
		}
		
		public AudioInstance PlayOneShot(float volume)
		{
			AudioInstance inst = AudioInstance.Create(this);
			
			inst.Play(volume);
			
			return inst;
		}
		
		public AudioInstance PlayLoop()
		{
			return PlayLoop(1.0f);
		}

		public AudioInstance PlayLoop(float volume)
		{
			AudioInstance inst = AudioInstance.Create(this);
			
			inst.Play(volume, true);
			
			return inst;
		}
		
		public AudioInstance PlayOneShotSpatial(Vector3 position)
		{
			AudioInstance inst = AudioInstance.Create(this);
			
			// Spatial and Position are set before Play, so the instance starts with its position
			// already known.
			inst.Spatial = true;
			inst.Position = position;
			inst.Play();
			
			return inst;
		}
	}
}
