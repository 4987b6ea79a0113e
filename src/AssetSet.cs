/*
 * Groups a derived class's resources under one object. Load runs HandleLoad once and then drains
 * HandleSteppedLoad, calling the optional progress callback after each. While it runs, the set
 * publishes itself in the static CurrentAssetSet so loaders such as Shader can register into it
 * and reuse earlier entries. Dispose walks the runtime type's instance fields by reflection,
 * disposes each IDisposable value or array element, and then disposes everything registered by
 * name.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;

namespace PSSCommon {
	public abstract class AssetSet : IDisposable {
		/// <summary>
		/// Non-null only while a set's Load is running, and cleared when it ends; Shader's
		/// constructor and loaders read it to register and look up assets.
		/// </summary>
		public static AssetSet CurrentAssetSet = null;

		public delegate void LoadProgressCallback();

		public bool Loaded = false;

		private Dictionary<string, object> KnownAssets = new Dictionary<string, object>();
		
		public AssetSet() {

		}

		public void Load(LoadProgressCallback progressCallback = null) {
			// Loaded is set only after every step has finished, so calling Load again on a
			// finished set does nothing.
			if (Loaded) return;
			
			CurrentAssetSet = this;
			HandleLoad();
			if (progressCallback != null) progressCallback();

			// The yielded values are ignored; the callback fires once after HandleLoad plus once
			// per yield, so a loader that yields three times gives four calls.
			foreach (int step in HandleSteppedLoad()) {
				if (progressCallback != null) progressCallback();
			}
			CurrentAssetSet = null;
			
			Loaded = true;
		}
	
		protected virtual void HandleLoad() {

		}

		protected virtual IEnumerable<int> HandleSteppedLoad() {
			yield break;
		}

		public void Dispose() {
			// dispose of each named field of the set
			FieldInfo[] fields = this.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields) {
                object val = field.GetValue(this);
                if (val != null) {
                    Type field_type = val.GetType();
                    // The test uses the value's runtime type, so boxed int, float and bool fields
                    // such as Loaded are skipped.
                    if (field_type.IsPrimitive) {
                        continue;
                    } else if (field_type.IsArray) {
                        // Arrays of primitives are skipped; null or non-disposable elements fail
                        // the as-cast and are passed over.
                        if (!field_type.GetElementType().IsPrimitive) {
                            Array assets = (Array)val;
                            foreach (object asset in assets) {
                                IDisposable asset_disposable = asset as IDisposable;
                                if (asset_disposable != null) {
                                    asset_disposable.Dispose();
                                }
                            }
                        }
                    } else {
                        IDisposable data_disposable = val as IDisposable;
                        if (data_disposable != null) {
                            data_disposable.Dispose();
                        }
                    }
                } 
            }

			// dispose of all the "unnamed" assets we know about
			foreach (var asset in KnownAssets.Values) {
                IDisposable asset_disposable = asset as IDisposable;
                if (asset_disposable != null) {
                    asset_disposable.Dispose();
                }
			}
			KnownAssets.Clear();
		}

		public void RegisterAsset<AssetType>(string name, AssetType asset) {
			// Keys join the name with the type argument's short name, e.g. "Bloom" with Shader
			// gives "Bloom.Shader"; registering the same key again replaces the entry.
			string key = name + "." + typeof(AssetType).Name;
			KnownAssets[key] = asset;
		}

		public void UnregisterAsset<AssetType>(string name, AssetType asset) {
			string key = name + "." + typeof(AssetType).Name;
			if (KnownAssets.ContainsKey(key)) {
				// Compares references, so another object stored under the key throws; an unknown
				// key is ignored.
				if (KnownAssets[key] != (object)asset) {
					throw new System.Exception("Key did not match registered asset!");
				}
				KnownAssets.Remove(key);
			}
		}

		// search for a previously loaded asset
		public AssetType GetNamedAsset<AssetType>(string name) {
			// Returns the type's default, null for classes, when nothing is registered; two types
			// sharing a short name share keys, which is how the is-check can fail and throw.
			string key = name + "." + typeof(AssetType).Name;
			object asset = null;
			if (KnownAssets.TryGetValue(key, out asset)) {
				if (asset is AssetType)
					return (AssetType)asset;
				else
					throw new Exception("Asset " + name + " was not of expected type");
			} 
			return default(AssetType);
		}
	}


}
