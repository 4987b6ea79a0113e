/*
 * xUnit tests cover PSSCommon's data and utility code: TextDB's CSV parsing and its markers for
 * missing text, LocalisationManager's %id% translation and language choice, AssetSet's loading,
 * naming and disposal of assets, and the geometry, bounds and path helpers, checked with worked
 * coordinates. The last test writes bytes to a local TCP port and polls DebugComms until they
 * arrive. LocalisationManager and the current culture are shared state, so the localisation test
 * restores both in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class DataTests
	{
		[Fact]
		public void TextDBReadsQuotedEscapedAndMissingStrings()
		{
			string csv = Path.Combine(Setup.TempDir(), "text.csv");
			// Rows: a comment, a header naming the language columns, a quoted value holding a
			// comma, doubled quotes (the French one ends its line with a doubled quote then the
			// closing quote), a row with a backslash-n, a /n, an empty French cell and a field
			// beyond the header, and a row with an empty English cell and typographic punctuation.
			File.WriteAllText(csv,
				"# a comment line\n#Header,EnglishUK,French\n" +
				"HELLO,\"Hello, world\",\"Bonjour, le monde\"\n" +
				"QUOTE,\"Say \"\"hi\"\"\",\"Dis \"\"salut\"\"\"\n" +
				"ESC,Line\\nTwo/nThree,,\u201cFancy\u201d \u2013 dash\u2026\n" +
				"FR,,\u201cFancy\u201d \u2013 dash\u2026\n", Encoding.UTF8);
			TextDB db = TextDB.LoadFromCSV(csv);
			Assert.Equal("Hello, world", db.GetString("EnglishUK", "HELLO"));
			Assert.Equal("Bonjour, le monde", db.GetString("French", "HELLO"));
			Assert.Equal("Say \"hi\"", db.GetString("EnglishUK", "QUOTE"));
			Assert.Equal("Dis \"salut\"", db.GetString("French", "QUOTE"));	// a doubled quote ending the line
			// Both the two-character backslash-n and /n are expected to become newlines.
			Assert.Equal("Line\nTwo\nThree", db.GetString("EnglishUK", "ESC"));
			// An empty cell gives ?NT:id? and an unknown id ?id?, so missing text shows as a
			// marker rather than as an empty string.
			Assert.Equal("?NT:FR?", db.GetString("EnglishUK", "FR"));
			// Curly quotes, the en dash and the ellipsis are expected to become plain ", - and ...
			Assert.Equal("\"Fancy\" - dash...", db.GetString("French", "FR"));
			Assert.Equal("?NOPE?", db.GetString("French", "NOPE"));
			// Opening with FileShare.None fails while another handle is open, so this passes only
			// if the loader closed the file.
			using (File.Open(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }	// the load closed the file

			File.WriteAllText(csv, "HELLO,Hello\n#Header,EnglishUK\n");
			// A data row before the header is expected to make the load throw; the next line
			// checks the file is closed on that path too.
			Assert.ThrowsAny<Exception>(() => TextDB.LoadFromCSV(csv));
			using (File.Open(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
		}

		[Fact]
		public void LocalisationTranslatesIdsInTheAllowedLanguage()
		{
			CultureInfo machine = CultureInfo.CurrentCulture;
			string csv = Path.Combine(Setup.TempDir(), "text.csv");
			File.WriteAllText(csv, "#Header,EnglishUK,French\nHELLO,Hello,Bonjour\n");
			// With no database Translate gives the ?NTDB:...? marker.
			LocalisationManager.currentTextDB = null;
			Assert.Equal("?NTDB:%HELLO%?", LocalisationManager.Translate("%HELLO%"));
			LocalisationManager.AddAllowedLanguage("EnglishUK");
			LocalisationManager.AddAllowedLanguage("French");
			LocalisationManager.LoadTextDB(csv);
			LocalisationManager.currentLanguage = "EnglishUK";
			Assert.Equal("Hello", LocalisationManager.Translate("%HELLO%"));
			// Only text wrapped in % on both sides is looked up; a bare id, a lone %, a trailing %
			// and the empty string come back unchanged.
			Assert.Equal("HELLO", LocalisationManager.Translate("HELLO"));
			Assert.Equal("%", LocalisationManager.Translate("%"));
			Assert.Equal("50%", LocalisationManager.Translate("50%"));
			Assert.Equal("", LocalisationManager.Translate(""));

			// Only languages added with AddAllowedLanguage can be set.
			Assert.Throws<ArgumentException>(() => LocalisationManager.currentLanguage = "Klingon");
			LocalisationManager.currentLanguage = "French";
			Assert.Equal("Bonjour", LocalisationManager.Translate("%HELLO%"));
			Assert.Equal("fr-FR", LocalisationManager.currentCulture.Name);
			Assert.Contains("French", LocalisationManager.GetAllowedLanguages());

			try
			{
				// The stub SystemParameters.Language returns CultureInfo.CurrentCulture.Name, so
				// fr-FR maps to the allowed French, while ja-JP matches no allowed language and
				// falls back to the argument.
				CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
				Assert.Equal("French", LocalisationManager.GetSystemLanguage("EnglishUK"));
				CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
				Assert.Equal("EnglishUK", LocalisationManager.GetSystemLanguage("EnglishUK"));
			}
			finally
			{
				CultureInfo.CurrentCulture = machine;
				LocalisationManager.currentLanguage = "EnglishUK";
			}
		}

		class Model { }	// shares its name with PSSCommon.Model

		class GameAssets : AssetSet
		{
			public string Dir;
			public HSTexture Held, Again;
			public HSTexture[] Pages;
			public Vector3[] SpawnPoints = { Vector3.Zero };
			public int Steps;
			public bool CurrentDuringLoad;
			protected override void HandleLoad()
			{
				// The test expects true here and CurrentAssetSet null once Load returns.
				CurrentDuringLoad = CurrentAssetSet == this;
				Held = HSTexture.LoadFromPNG(Setup.Png(Dir + "/held.png"));
				// The second load of held.png is expected to return the instance already held by
				// this set.
				Again = HSTexture.LoadFromPNG(Dir + "/held.png");
			}
			protected override System.Collections.Generic.IEnumerable<int> HandleSteppedLoad()
			{
				Pages = new HSTexture[] { HSTexture.LoadFromPNG(Setup.Png(Dir + "/page.png")) };
				Steps++;
				yield return 1;
				// Not kept in a field; the test finds it later by path through GetNamedAsset, and
				// Dispose must still release it.
				HSTexture.LoadFromPNG(Setup.Png(Dir + "/unnamed.png"));
				Steps++;
				yield return 2;
			}
		}

		[Fact]
		public void AssetSetLoadsOnceAndDisposesWhatItHolds()
		{
			Setup.Graphics();
			GameAssets set = new GameAssets { Dir = Setup.TempDir() };
			int progress = 0;
			// Steps stays at 2, so the second Load runs no loading step.
			set.Load(() => progress++);
			set.Load(() => progress++);
			Assert.Equal(3, progress);
			Assert.Equal(2, set.Steps);
			Assert.True(set.CurrentDuringLoad);
			Assert.Null(AssetSet.CurrentAssetSet);
			Assert.Same(set.Held, set.Again);
			HSTexture unnamed = set.GetNamedAsset<HSTexture>(set.Dir + "/unnamed.png");
			Assert.NotNull(unnamed);
			Assert.Null(set.GetNamedAsset<HSTexture>(set.Dir + "/other.png"));

			set.RegisterAsset(set.Dir + "/x.fbx", new Model());
			// A typed lookup of a name held by an asset of another type throws rather than
			// returning null; unregistering a name with a different asset also throws.
			Assert.ThrowsAny<Exception>(() => set.GetNamedAsset<PSSCommon.Model>(set.Dir + "/x.fbx"));
			Assert.ThrowsAny<Exception>(() => set.UnregisterAsset(set.Dir + "/held.png", unnamed));
			HSTexture manual = HSTexture.CreateBlank("manual", 4, 4, PixelFormat.Rgba);
			// An asset registered by hand and then unregistered is neither found by name nor
			// disposed with the set, as the NotNull check after Dispose shows.
			set.RegisterAsset("manual", manual);
			set.UnregisterAsset("manual", manual);
			Assert.Null(set.GetNamedAsset<HSTexture>("manual"));

			set.Dispose();
			Assert.Null(set.Held.PSSTexture);
			Assert.Null(set.Pages[0].PSSTexture);
			Assert.Null(unnamed.PSSTexture);
			Assert.NotNull(manual.PSSTexture);
			Assert.Null(set.GetNamedAsset<HSTexture>(set.Dir + "/unnamed.png"));
		}

		[Fact]
		public void CollisionTestsFindHitsAndMisses()
		{
			Vector3 min = new Vector3(-1, -1, -1), max = new Vector3(1, 1, 1);
			// The segment runs 8 units from x = -3 to x = 5 and meets the face x = -1 after 2,
			// giving the fraction 2 / 8 = 0.25; a start inside gives 0 and -1 means no hit.
			Assert.Equal(0.25f, CollisionUtils.TestRayWithAABB(new Vector3(-3, 0, 0), new Vector3(5, 0, 0), min, max), 4);
			Assert.Equal(0.0f, CollisionUtils.TestRayWithAABB(Vector3.Zero, new Vector3(5, 0, 0), min, max));
			Assert.Equal(-1.0f, CollisionUtils.TestRayWithAABB(new Vector3(-3, 0, 0), new Vector3(-2, 0, 0), min, max));
			Assert.Equal(-1.0f, CollisionUtils.TestRayWithAABB(new Vector3(-3, 2, 0), new Vector3(3, 2, 0), min, max));	// parallel, outside

			// A right triangle in z = 0 with legs of 4 along X and Y; its long edge lies on x + y
			// = 4.
			Vector3 a = Vector3.Zero, b = new Vector3(4, 0, 0), c = new Vector3(0, 4, 0);
			Assert.True(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(1, 1, 0.5f), 1));
			// The centre is about 0.71 from corner a, inside radius 1.
			Assert.True(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(-0.5f, -0.5f, 0), 1));	// near a corner
			Assert.False(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(1, 1, 2), 1));
			// (3,3,0) is 2 / √2 ≈ 1.41 from the long edge; with radius 2 below it hits at (2,2,0).
			Assert.False(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(3, 3, 0), 1));

			Vector3 point;
			Vector2 uv;
			float depth;
			// The centre is 0.25 above the plane, so depth is 1 - 0.25 = 0.75; uv weight b - a and
			// c - a: 4u = 1 and 4v = 2 give (0.25, 0.5).
			Assert.True(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(1, 2, 0.25f), 1, out point, out uv, out depth));
			Setup.Near(new Vector3(1, 2, 0), point);
			Assert.Equal(0.25f, uv.X, 4);
			Assert.Equal(0.5f, uv.Y, 4);
			Assert.Equal(0.75f, depth, 4);
			Assert.True(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(3, 3, 0), 2, out point, out uv, out depth));
			Setup.Near(new Vector3(2, 2, 0), point);	// closest on the long edge
			Assert.False(CollisionUtils.TestSphereWithTriangle(a, b, c, new Vector3(6, 0, 0), 1, out point, out uv, out depth));

			// The segment from z = 1 to z = -1 crosses the plane halfway, at the same point and uv
			// as the sphere test.
			Assert.Equal(0.5f, CollisionUtils.TestRayWithTriangle(new Vector3(1, 2, 1), new Vector3(1, 2, -1), a, b, c, Vector3.UnitZ, out point, out uv), 4);
			Setup.Near(new Vector3(1, 2, 0), point);
			Assert.Equal(0.25f, uv.X, 4);
			Assert.Equal(0.5f, uv.Y, 4);
			// Misses: a segment parallel to the plane, one crossing where x + y = 6 outside the
			// triangle, and one ending at z = 1 above it.
			Assert.Equal(-1.0f, CollisionUtils.TestRayWithTriangle(new Vector3(1, 2, 1), new Vector3(2, 2, 1), a, b, c, Vector3.UnitZ, out point, out uv));
			Assert.Equal(-1.0f, CollisionUtils.TestRayWithTriangle(new Vector3(3, 3, 1), new Vector3(3, 3, -1), a, b, c, Vector3.UnitZ, out point, out uv));
			Assert.Equal(-1.0f, CollisionUtils.TestRayWithTriangle(new Vector3(1, 2, 3), new Vector3(1, 2, 1), a, b, c, Vector3.UnitZ, out point, out uv));
		}

		[Fact]
		public void BoundsAndFileHelpers()
		{
			Vector3 min = Vector3.Zero, max = Vector3.One;
			// The unit box grows to min.Y = -1 and max.X = 2; z = 0.5 is already inside.
			Utils.AddPointToBounds(ref min, ref max, new Vector3(2, -1, 0.5f));
			Assert.Equal(new Vector3(0, -1, 0).Y, min.Y);
			Assert.Equal(2.0f, max.X);
			Utils.UnionBounds(ref min, ref max, new Vector3(5, 5, 5), new Vector3(-5, -5, -5));	// inverted: ignored
			Assert.Equal(2.0f, max.X);
			Utils.UnionBounds(ref min, ref max, new Vector3(-3, 0, 0), new Vector3(0, 0, 4));
			Assert.Equal(-3.0f, min.X);
			Assert.Equal(4.0f, max.Z);
			// Bounds are now (-3,-1,0) to (2,1,4), so X overlaps on 1..2; a box starting at x = 2
			// only touches.
			Assert.True(Utils.DoBoundsIntersect(min, max, new Vector3(1, 0, 0), new Vector3(9, 9, 9)));
			Assert.False(Utils.DoBoundsIntersect(min, max, new Vector3(2, 0, 0), new Vector3(9, 9, 9)));	// touching is not overlapping
			// Clipping to (1,0,0)..(9,9,9) gives (1,0,0) to (2,1,4).
			Utils.ClipBounds(ref min, ref max, new Vector3(1, 0, 0), new Vector3(9, 9, 9));
			Assert.Equal(1.0f, min.X);
			Assert.Equal(2.0f, max.X);
			Assert.Equal(0.0f, min.Y);
			Assert.Equal(180.0f, Utils.Rad2Deg(Utils.Deg2Rad(180.0f)), 3);

			// Only the part after the last slash counts, so the dot in folder a.b is not an
			// extension and c gets .png added; an empty extension drops the dot too.
			Assert.Equal("a.b/c.png", FileUtils.ChangeExtension("a.b/c.bmp", "png"));
			Assert.Equal("a/c", FileUtils.ChangeExtension("a/c.bmp", ""));
			Assert.Equal("a.b/c.png", FileUtils.ChangeExtension("a.b/c", "png"));
			Assert.Equal("a/b", FileUtils.GetDirectoryName("a/b/c.png"));
			Assert.Equal("", FileUtils.GetDirectoryName("c.png"));
			Assert.Equal("/Application/shader.cgx", FileUtils.GetResourcePath("shader", "cgx"));
		}

		[Fact]
		public void DebugCommsReturnsAMessageSentToItsPort()
		{
			DebugComms.Init();
			Assert.Null(DebugComms.GetPendingMessage());
			// Port 12345 must match the one DebugComms listens on after Init; the client closes
			// before polling starts.
			using (TcpClient client = new TcpClient("127.0.0.1", 12345))
			{
				byte[] message = Encoding.UTF8.GetBytes("reload level");
				client.GetStream().Write(message, 0, message.Length);
			}
			string received = null;
			// Up to 200 polls 5 ms apart, about a second; once the message is taken the queue is
			// empty again.
			for (int i = 0; i < 200 && received == null; i++)
			{
				received = DebugComms.GetPendingMessage();
				if (received == null)
					System.Threading.Thread.Sleep(5);
			}
			Assert.Equal("reload level", received);
			Assert.Null(DebugComms.GetPendingMessage());
		}
	}
}
