/*
 * Covers the bitmap SimpleFont and the system-font text paths. The first test loads a font
 * description, measures strings, adds an icon page and checks that drawing makes one Font2D batch
 * per texture page. The second renders a TextObject and checks that DebugTextManager text lasts
 * for one Render, whether placed in 2D or projected from 3D, and is kept inside the display.
 */
using System;
using System.IO;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using PSSCommon;
using Xunit;

namespace PSSCommon.Tests
{
	public class TextTests
	{
		[Fact]
		public void BitmapFontLoadsMeasuresAndDraws()
		{
			GraphicsContext gc = Setup.Graphics();
			SimpleFont font = SimpleFont.Load("/Application/font.txt");
			Assert.Equal(16, font.Height);
			Assert.Equal(12, font.BaseLine);
			// A is 7 wide, so AA measures 14 by the 16-pixel line height. At scale (2, 6) the
			// result is 2 * (7 + 6) = 26 by 16 * 6 = 96, since B falls back to the 6-wide ?.
			Assert.Equal(new Vector2(14, 16), font.GetTextExtents("AA", 1, 1));
			Assert.Equal(new Vector2(26, 96), font.GetTextExtents("AB", new Vector2(2, 6)));	// B falls back to ?
			// The non-breaking space maps to a single glyph with a 4-pixel advance.
			Assert.Equal(4, font.GlyphsInString("\u00a0").Single().Advance);
			Assert.True(font.FontHasAllCharactersInString("A A?"));
			Assert.False(font.FontHasAllCharactersInString("AB"));
			// [star] is read as an icon token, so it fails until an icon of that name exists.
			// Matching ignores case, as [STAR] below shows.
			Assert.False(font.FontHasAllCharactersInString("[star]"));

			HSTexture icons = HSTexture.CreateBlank("icons", 32, 32, PixelFormat.Rgba);
			// The last argument, 18, is the advance seen in the width 7 + 18 = 25 below. The icon
			// texture becomes page 1, after the font's own page 0.
			font.AddIcon(icons, "Star", 0, 0, 16, 16, 0, 0, 18);
			Assert.True(font.FontHasAllCharactersInString("A[star]"));
			Assert.Equal(25, font.GetTextExtents("A[STAR]", 1, 1).X);
			Assert.Equal(1, font.GetPageIndex(icons));

			int draws = gc.Draws.Count;
			font.DrawText("A A", 5, 6);
			Assert.Equal(draws + 1, gc.Draws.Count);
			DrawCall d = gc.Draws[draws];
			Assert.Same(Setup.ProgramOf(Shaders.Font2D), d.Program);
			// "A A" draws two quads of six vertices each, and the space adds none. Vertex 6 begins
			// the second A at x = 5 + 7 + 4 = 16.
			Assert.Equal(12, d.Count);
			Assert.Equal(new Vector3(16, 7, 0), ((VertexPCT[])d.VertexBuffer.Vertices)[6].Position);
			font.DrawText("A[star]", 0, 0, 0.01f, 0xFF0000FF);
			Assert.Equal(draws + 3, gc.Draws.Count);	// one batch a page
			// The icon page is drawn last, so its texture is left bound in slot 0.
			Assert.Same(icons.PSSTexture, gc.Textures[0]);
			Assert.Equal(new Vector4(1, 1, 1, 1), Setup.ProgramOf(Shaders.Font2D).UniformValues["VertexColourModulate"]);	// icons keep their colours

			font.IncreaseSpacing(1);
			// A spacing of 1 adds a pixel per glyph: 2 * (7 + 1) = 16.
			Assert.Equal(16, font.GetTextExtents("AA", 1, 1).X);
			HSTexture page = HSTexture.CreateBlank("page", 16, 8, PixelFormat.Rgba);
			font.SwapPageTexture(0, page);
			Assert.Equal(0, font.GetPageIndex(page));
			HSSystem.DrawProfileStats(font, new Vector2(0, 0), true);
			Assert.True(gc.Draws.Count > draws + 5);

			string dir = Setup.TempDir();
			Setup.Png(dir + "/blank16x8.png");
			// Filtering out the line with id=63 rewrites the font without its ? glyph. The PNG
			// copied beside it lets the page load from the temp folder.
			File.WriteAllLines(dir + "/small.fnt", File.ReadAllLines("/Application/font.fnt").Where(l => !l.Contains("id=63")));
			SimpleFont small = SimpleFont.Load(dir + "/small.fnt");
			Assert.Equal(32, small.GlyphsInString("B").Single().Code);	// no ?, so space
		}

		[Fact]
		public void TextObjectsAndDebugTextDrawAndExpire()
		{
			GraphicsContext gc = Setup.Graphics();
			TextObject obj = new TextObject(new Font(FontAlias.System, 20, FontStyle.Regular), "hello");
			// A 20-point "hello" gives a 50x20 texture, so rendering at scale 2 sets a world
			// matrix scaled to 100x40.
			Assert.Equal(50, obj.Tex.Width);
			Assert.Equal(20, obj.Tex.Height);
			obj.Render(new Vector3(3, 4, 0), 0xffffffff, 2);
			Assert.Equal(Matrix4.Translation(new Vector3(3, 4, 0)) * Matrix4.Scale(100, 40, 1), RenderStateManager.GetWorldMatrix2D());
			obj.Dispose();

			int draws = gc.Draws.Count;
			DebugTextManager.AddText(10, 20, "debug", 0xffffffff);
			// Debug text lasts for one Render: its texture is listed while it is drawn, and gone
			// after the next Render, which draws nothing new.
			DebugTextManager.Render();
			Assert.Equal(draws + 1, gc.Draws.Count);
			Assert.Same(Setup.ProgramOf(Shaders.Font2D), gc.Draws[draws].Program);
			// 2D debug text is placed at depth 0.1.
			Assert.Equal(new Vector3(10, 20, 0.1f), RenderStateManager.GetWorldMatrix2D().ColumnW.Xyz);
			Assert.Contains(HSTexture.list, t => t.Name == "Message: debug");
			DebugTextManager.Render();
			Assert.DoesNotContain(HSTexture.list, t => t.Name == "Message: debug");
			Assert.Equal(draws + 1, gc.Draws.Count);

			SceneTests.LookAtOrigin();
			DebugTextManager.AddText(new Vector3(0, 0, 0), "centre", 0xffffffff);
			DebugTextManager.AddText(new Vector3(1000, -1000, 0), "corner", 0xffffffff);
			DebugTextManager.Render();
			Matrix4 last = RenderStateManager.GetWorldMatrix2D();
			// The corner text projects far off screen and is clamped to (928, 512), which is 960 -
			// 32 by 544 - 32. The matrix read here belongs to the last text drawn.
			Assert.Equal(new Vector3(928, 512, 0.1f), last.ColumnW.Xyz);
			DisplayManager.Orientation = DisplayManager.DeviceOrientation.Portrait;	// clamped to the 544x960 display
			try
			{
				DebugTextManager.AddText(new Vector3(1000, -1000, 0), "corner", 0xffffffff);
				DebugTextManager.Render();
				// In portrait the same clamp uses 544x960, giving (512, 928).
				Assert.Equal(new Vector3(512, 928, 0.1f), RenderStateManager.GetWorldMatrix2D().ColumnW.Xyz);
			}
			finally { DisplayManager.Orientation = DisplayManager.DeviceOrientation.Landscape; }
			// Flushes the text added in portrait, since debug text lasts until one Render.
			DebugTextManager.Render();
		}
	}
}
