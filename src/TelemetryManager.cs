/*
 * Static entry points accept event data as string arrays or dictionaries; GenerateGUID builds an
 * identifier string from 16 bytes drawn from Random.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Sce.PlayStation.Core.Environment;

namespace PSSCommon {
	public class TelemetryManager {
		public static void PostEvent(string[] data_pairs) {
		}

		public static void PostEvent(Dictionary<string, string> data) {
		}

		public static void PostEventSync(string[] data_pairs) {
		}

		public static void PostEventSync(Dictionary<string, string> data) {
		}

		public static void Init() {
		}

		static string GenerateGUID() {
			StringBuilder sb = new StringBuilder();
			Byte[] b = new Byte[16];
			var r = new Random();
			r.NextBytes(b);
			// Each byte becomes two lowercase hex digits, e.g. 10 gives "0a", so 16 bytes make 32
			// characters.
			foreach (Byte c in b) {
				sb.Append(c.ToString("x2"));
			}
			return sb.ToString();
		}

		public static void Shutdown() {
		}

		public static void EnableTelemetry(string app_id) {
		}
	}
}
