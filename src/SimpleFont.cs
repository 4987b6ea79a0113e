/*
 * Loads a bitmap font from a text descriptor made of "common", "page" and "char" lines with
 * key=value tokens, and loads one PNG texture per page. The result is cached in the current asset
 * set under the descriptor name. GlyphsInString turns a string into a glyph sequence and also
 * picks up bracketed icon names registered through AddIcon. DrawText builds six vertices per
 * visible glyph, grouped by page, and issues one draw per page with that page's texture and
 * colour. GetTextExtents walks the same glyph sequence, so measured widths match the pen advance
 * DrawText uses. Dispose releases every page texture, including icon pages, and the shared
 * primitive.
 */
namespace PSSCommon
{
    using Sce.PlayStation.Core;
    using Sce.PlayStation.Core.Graphics;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class SimpleFont : IDisposable
    {
        public string Name;
        public int Height;
        public int BaseLine;
        /// <summary>
        /// Counter that gives each icon from AddIcon its own key.
        /// </summary>
        private int numCustomIcons = 0;
        /// <summary>
        /// Lower-cased icon name to its key in Glyphs.
        /// </summary>
        private Dictionary<string, uint> iconIDs = new Dictionary<string, uint>();
        /// <summary>
        /// Font characters are keyed by their ushort code (at most 65535), while icons use
        /// 0x80000000|n, so the two key ranges cannot collide.
        /// </summary>
        private Dictionary<uint, Glyph> Glyphs = new Dictionary<uint, Glyph>();
        /// <summary>
        /// Indexed by page id. Array.Resize leaves null entries for any id that no page line has
        /// filled yet.
        /// </summary>
        private Page[] pages = new Page[0];
        /// <summary>
        /// One dynamic primitive shared by all DrawText calls. It is refilled for each page before
        /// each draw.
        /// </summary>
        private HSDynamicPrimitive Prim = new HSDynamicPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles);

        /// <summary>
        /// Registers itself with the current asset set, so a later Load of the same name returns
        /// this instance.
        /// </summary>
        private SimpleFont(string name)
        {
            this.Name = name;
            if (AssetSet.CurrentAssetSet != null)
            {
                AssetSet.CurrentAssetSet.RegisterAsset<SimpleFont>(name, this);
            }
        }

        /// <summary>
        /// Icon textures passed to AddIcon, and textures set through SwapPageTexture, are held in
        /// pages too, so they are disposed here as well.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < this.pages.Length; i++)
            {
                if (this.pages[i] != null)
                {
                    if (this.pages[i].tex != null)
                    {
                        this.pages[i].tex.Dispose();
                        this.pages[i].tex = null;
                    }
                    this.pages[i] = null;
                }
            }
            if (this.Prim != null)
            {
                this.Prim.Dispose();
            }
        }

        /// <summary>
        /// The descriptor is always the .fnt beside the given file, so "ui.png" loads "ui.fnt".
        /// When a cached font is returned, bilinear and format are ignored.
        /// </summary>
        public static SimpleFont Load(string filename, bool bilinear = true, PixelFormat format = PixelFormat.Rgba4444)
        {
            string name = FileUtils.ChangeExtension(filename, "fnt");
            SimpleFont font;
            if (AssetSet.CurrentAssetSet != null)
            {
                font = AssetSet.CurrentAssetSet.GetNamedAsset<SimpleFont>(name);
                if (font != null)
                {
                    return font;
                }
            }
            SimpleFont newFont = new SimpleFont(name);
            string[] lines = File.ReadAllLines(name);
            foreach (string line in lines)
            {
                if (line.Length >= 1)
                {
                    // An empty separator array makes Split break on whitespace. Consecutive spaces
                    // yield empty tokens, which match no key and are skipped.
                    string[] tokens = line.Split(new char[0]);
                    string command = tokens[0];
                    if (command == "common")
                    {
                        // Keys are matched by prefix; unknown keys are ignored.
                        foreach (string token in tokens)
                        {
                            if (token.StartsWith("lineHeight="))
                            {
                                newFont.Height = int.Parse(token.Substring(11));
                            }
                            else if (token.StartsWith("base="))
                            {
                                newFont.BaseLine = int.Parse(token.Substring(5));
                            }
                        }
                    }
                    else if (command == "page")
                    {
                        // -1 means no id has been seen yet. A file= token needs an id= before it
                        // on the same line, and the id is reset after use so that each file needs
                        // its own id.
                        int index = -1;
                        foreach (string token in tokens)
                        {
                            if (token.StartsWith("file="))
                            {
                                if (index == -1)
                                {
                                    throw new Exception("Page ID must come before texture file in page command");
                                }
                                string textureFile = token.Substring(5);
                                textureFile = textureFile.Trim(new char[] { '"' });
                                // Texture paths are relative to the directory of the given
                                // filename, which is also the descriptor's directory, since only
                                // the extension was changed.
                                string path = Path.GetDirectoryName(filename) + "/" + textureFile;
                                // Grows the array to fit this id. Example: id=2 on an empty array
                                // makes length 3, and slots 0 and 1 stay null until their own page
                                // lines arrive.
                                if (newFont.pages.Length < (index + 1))
                                {
                                    Array.Resize<Page>(ref newFont.pages, index + 1);
                                }
                                newFont.pages[index] = new Page();
                                newFont.pages[index].tex = HSTexture.LoadFromPNG(path, format);
                                // Only the non-bilinear case changes the filter. Otherwise the
                                // texture keeps whatever filter LoadFromPNG gave it.
                                if (!bilinear)
                                {
                                    newFont.pages[index].tex.PSSTexture.SetFilter(TextureFilterMode.Linear, TextureFilterMode.Nearest, TextureFilterMode.Disabled);
                                }
                                index = -1;
                            }
                            else if (token.StartsWith("id="))
                            {
                                index = int.Parse(token.Substring(3));
                            }
                        }
                    }
                    else if (command == "char")
                    {
                        // Fields absent from the line stay zero, so a glyph with no page= token
                        // uses page 0.
                        Glyph glyph = new Glyph();
                        foreach (string token in tokens)
                        {
                            if (token.StartsWith("id="))
                            {
                                // Cast to ushort, so ids above 65535 wrap modulo 65536.
                                glyph.Code = (ushort) int.Parse(token.Substring(3));
                            }
                            else if (token.StartsWith("x="))
                            {
                                glyph.X = (short) int.Parse(token.Substring(2));
                            }
                            else if (token.StartsWith("y="))
                            {
                                glyph.Y = (short) int.Parse(token.Substring(2));
                            }
                            else if (token.StartsWith("width="))
                            {
                                glyph.Width = (short) int.Parse(token.Substring(6));
                            }
                            else if (token.StartsWith("height="))
                            {
                                glyph.Height = (short) int.Parse(token.Substring(7));
                            }
                            else if (token.StartsWith("xoffset="))
                            {
                                glyph.XOffset = (short) int.Parse(token.Substring(8));
                            }
                            else if (token.StartsWith("yoffset="))
                            {
                                glyph.YOffset = (short) int.Parse(token.Substring(8));
                            }
                            else if (token.StartsWith("xadvance="))
                            {
                                glyph.Advance = (short) int.Parse(token.Substring(9));
                            }
                            else if (token.StartsWith("page="))
                            {
                                glyph.Page = (short) int.Parse(token.Substring(5));
                            }
                        }
                        // Dictionary.Add throws if two char lines share an id.
                        newFont.Glyphs.Add((uint) glyph.Code, glyph);
                    }
                }
            }
            // Gives code 160 (non-breaking space) the metrics of the space glyph when the file
            // lacks it. The copy keeps Code 32, so DrawText skips it like a space while still
            // advancing the pen. If there is no space glyph either, nothing is added.
            Glyph existingNbsp;
            if (!newFont.Glyphs.TryGetValue(160, out existingNbsp))
            {
                Glyph nbspGlyph = new Glyph();
                Glyph spaceGlyph;
                if (newFont.Glyphs.TryGetValue(' ', out spaceGlyph))
                {
                    nbspGlyph.Code = spaceGlyph.Code;
                    nbspGlyph.X = spaceGlyph.X;
                    nbspGlyph.Y = spaceGlyph.Y;
                    nbspGlyph.Width = spaceGlyph.Width;
                    nbspGlyph.Height = spaceGlyph.Height;
                    nbspGlyph.XOffset = spaceGlyph.XOffset;
                    nbspGlyph.YOffset = spaceGlyph.YOffset;
                    nbspGlyph.Advance = spaceGlyph.Advance;
                    nbspGlyph.Page = spaceGlyph.Page;
                    newFont.Glyphs.Add(160, nbspGlyph);
                }
            }
            return newFont;
        }

        /// <summary>
        /// Glyph is a class, so changing pair.Value changes the stored glyph. The change affects
        /// all later drawing and measuring, icons included, and repeated calls add up. A negative
        /// extra tightens spacing.
        /// </summary>
        public void IncreaseSpacing(int extra)
        {
            foreach (KeyValuePair<uint, Glyph> pair in this.Glyphs)
            {
                pair.Value.Advance = (short) (pair.Value.Advance + extra);
            }
        }

        public void DrawCentredText(string message, float x, float y, float z, uint colour, Vector2 scale)
        {
            // A near-zero horizontal scale draws nothing, which avoids dividing by zero. Example:
            // scale (2,3) becomes scale 2 with aspect 1.5, giving a vertical factor of 3.
            if (Math.Abs(scale.X) >= 0.0001f)
            {
                float aspect = scale.Y / scale.X;
                this.DrawCentredText(message, x, y, z, colour, scale.X, aspect);
            }
        }

        public void DrawCentredText(string message, float x, float y, float z, uint colour, float scale, float aspect)
        {
            // The height used is the line height, not the glyph bounds. Example: extents 100x20
            // centred on (200,50) start drawing at (150,40).
            Vector2 textExtents = this.GetTextExtents(message, scale, aspect);
            this.DrawText(message, x - (textExtents.X * 0.5f), y - (textExtents.Y * 0.5f), z, colour, scale, aspect);
        }

        public void DrawText(string message, float x, float y, float z, uint colour, Vector2 scale)
        {
            if (Math.Abs(scale.X) >= 0.0001f)
            {
                float aspect = scale.Y / scale.X;
                this.DrawText(message, x, y, z, colour, scale.X, aspect);
            }
        }

        public void DrawText(Matrix4 mat, string message, float x, float y, float z, uint colour, Vector2 scale)
        {
            if (Math.Abs(scale.X) >= 0.0001f)
            {
                float aspect = scale.Y / scale.X;
                this.DrawText(mat, message, x, y, z, colour, scale.X, aspect);
            }
        }

        public void DrawText(string message, float x, float y, float z = 0f, uint colour = Colours.White, float scale = 1f, float aspect = 1f)
        {
            // The identity matrix leaves x and y as the only placement.
            this.DrawText(Matrix4.Identity, message, x, y, z, colour, scale, aspect);
        }


        public void DrawText(Matrix4 mat, string message, float x, float y, float z, uint colour, float scale, float aspect)
        {
            // The vertex array gets one slot of message.Length*6 vertices per page. Each glyph
            // consumes at least one character and emits at most one quad, so no page can overflow
            // its slot.
            int verticesPerPage = message.Length * 6;
            int pageCount = this.pages.Length;
            VertexPCT[] vpt = new VertexPCT[pageCount * verticesPerPage];
            int[] pageVertexEnds = new int[pageCount];
            for (int k = 0; k < pageCount; k++)
            {
                // pageVertexEnds holds each page's next write position and starts at the beginning
                // of that page's slot.
                pageVertexEnds[k] = k * verticesPerPage;
            }
            bool anyGlyphs = false;
            foreach (Glyph glyph in this.GlyphsInString(message))
            {
                // Glyphs with Code 32 emit no vertices but still advance x. This covers the space,
                // its non-breaking copy and the space fallback.
                if (glyph.Code != ' ')
                {
                    int page = glyph.Page;
                    Vector4 characterUVs = this.GetCharacterUVs(glyph);
                    Vector2 bounds = this.GetCharacterBounds(glyph, scale, aspect);
                    Vector2 offset = this.GetCharacterOffset(glyph, scale, aspect);
                    // Top-left corner is the pen position plus the scaled offset. Y grows
                    // downward, since "down" adds the positive height.
                    Vector3 v = new Vector3(x, y, z) + offset.Xy0;
                    Vector3 right = new Vector3(bounds.X, 0f, 0f);
                    Vector3 down = new Vector3(0f, bounds.Y, 0f);
                    // Two triangles per glyph: (v, v+right, v+down) and (v+right, v+down,
                    // v+right+down).
                    int vertexIndex = pageVertexEnds[page];
                    vpt[vertexIndex].Position = v;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Xy;
                    // Vertex colour stays white; the tint is applied per page through the
                    // VertexColourModulate uniform.
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    vpt[vertexIndex].Position = v + right;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Zy;
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    vpt[vertexIndex].Position = v + down;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Xw;
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    vpt[vertexIndex].Position = v + right;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Zy;
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    vpt[vertexIndex].Position = v + down;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Xw;
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    vpt[vertexIndex].Position = (v + right) + down;
                    vpt[vertexIndex].TexCoords0 = characterUVs.Zw;
                    vpt[vertexIndex].Colour = Colours.White;
                    vertexIndex++;
                    pageVertexEnds[page] = vertexIndex;
                    anyGlyphs = true;
                }
                // The advance uses scale only. Aspect affects only vertical sizes.
                x += this.GetCharacterAdvance(glyph, scale);
            }
            if (anyGlyphs)
            {
                // Depth testing is off while text is drawn and is switched back on afterwards,
                // whatever its state was before the call. This only happens when at least one quad
                // was built.
                RenderStateManager.DisableDepthTest();
                Shader.ActiveShader = Shaders.Font2D;
                RenderStateManager.SetWorldMatrix2D(ref mat);
                for (int i = 0; i < pageCount; i++)
                {
                    int index = i * verticesPerPage;
                    // Slot start subtracted from end gives the number of vertices written for page
                    // i. Pages with no glyphs are skipped.
                    int vertexCount = pageVertexEnds[i] - index;
                    if (vertexCount >= 1)
                    {
                        this.Prim.SetData<VertexPCT>(ref vpt, index, vertexCount);
                        // Icon pages keep only the top byte of the requested colour and force the
                        // lower 24 bits to all ones. Example: 0x80FF0000 becomes 0x80FFFFFF.
                        uint pageColour = this.pages[i].ignoresColour ? ((colour | 0xffffff)) : colour;
                        Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, this.pages[i].tex);
                        Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, pageColour);
                        this.Prim.Render();
                    }
                }
                RenderStateManager.EnableDepthTest();
            }
        }

        public Vector2 GetTextExtents(string message, Vector2 scale)
        {
            // Zero extents for a near-zero horizontal scale, matching the Vector2 draw overloads,
            // which draw nothing in that case.
            if (Math.Abs(scale.X) < 0.0001f)
            {
                return Vector2.Zero;
            }
            float aspect = scale.Y / scale.X;
            return this.GetTextExtents(message, scale.X, aspect);
        }

        /// <summary>
        /// Lazy iterator. A '[' with a later ']' whose lower-cased name is a registered icon yields
        /// the icon glyph and skips the name and both brackets. Example: "[A]x" finds ']' at 2, so
        /// nameLength is 1, name "a", and i jumps to 3. An unknown or unclosed bracket is treated
        /// as an ordinary '[' character.
        /// </summary>
        public IEnumerable<Glyph> GlyphsInString(string str)
        {
            string iconName = null;
            int i = 0;
            while (i < str.Length)
            {
                char c = str[i];
                bool icon = false;
                if (c == '[')
                {
                    int nameLength = -1;
                    for (int k = i + 1; k < str.Length; k++)
                    {
                        if (str[k] == ']')
                        {
                            nameLength = (k - 1) - i;
                            break;
                        }
                    }
                    if (nameLength != -1)
                    {
                        iconName = str.Substring(i + 1, nameLength).ToLower();
                        uint iconId;
                        if (this.iconIDs.TryGetValue(iconName, out iconId))
                        {
                            yield return this.Glyphs[iconId];
                            i += nameLength + 2;
                            icon = true;
                        }
                    }
                }
                if (!icon)
                {
                    Glyph glyph;
                    // Missing characters fall back to '?' and then to the space glyph. If the font
                    // has neither, the final lookup throws KeyNotFoundException.
                    if (this.Glyphs.TryGetValue(c, out glyph))
                    {
                        yield return glyph;
                    }
                    else if (this.Glyphs.TryGetValue('?', out glyph))
                    {
                        yield return glyph;
                    }
                    else
                    {
                        yield return this.Glyphs[' '];
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Reuses an existing page whose texture is the same object, otherwise appends a new page.
        /// Pages created here keep only the top byte of the colour and get the half-pixel UV inset.
        /// The icon glyph has Code 0, so DrawText always draws it. A repeated icon name makes
        /// iconIDs.Add throw after the glyph has already been stored.
        /// </summary>
        public void AddIcon(HSTexture texPage, string iconName, int x, int y, int width, int height, int xOffset, int yOffset, int advance)
        {
            int pageIndex = -1;
            for (int i = 0; i < this.pages.Length; i++)
            {
                if (this.pages[i].tex == texPage)
                {
                    pageIndex = i;
                    break;
                }
            }
            if (pageIndex == -1)
            {
                pageIndex = this.pages.Length;
                Array.Resize<Page>(ref this.pages, pageIndex + 1);
                this.pages[pageIndex] = new Page();
                this.pages[pageIndex].tex = texPage;
                this.pages[pageIndex].ignoresColour = true;
                this.pages[pageIndex].needsPixelFudge = true;
            }
            uint iconId = (uint) (0x80000000 | numCustomIcons++);
            this.Glyphs.Add(iconId, new Glyph { Code = 0, Advance = (short) advance, X = (short) x, Y = (short) y, XOffset = (short) xOffset, YOffset = (short) yOffset, Width = (short) width, Height = (short) height, Page = (short) pageIndex });
            this.iconIDs.Add(iconName.ToLower(), iconId);
        }

        /// <summary>
        /// Matches by reference. Returns -1 if the texture is not a page.
        /// </summary>
        public int GetPageIndex(HSTexture tex)
        {
            for (int i = 0; i < this.pages.Length; i++)
            {
                if (this.pages[i].tex == tex)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The old texture is not disposed here, and the new one is disposed later by Dispose. UVs
        /// are divided by the current texture size at draw time, so a texture of a different size
        /// shifts every glyph's sampled area.
        /// </summary>
        public void SwapPageTexture(int pageIndex, HSTexture tex)
        {
            this.pages[pageIndex].tex = tex;
        }

        /// <summary>
        /// Width is the sum of all advances, including that of the last glyph. Height is always one
        /// line height, whatever the string holds.
        /// </summary>
        public Vector2 GetTextExtents(string message, float scale, float aspect)
        {
            float x = 0f;
            foreach (Glyph glyph in this.GlyphsInString(message))
            {
                x += this.GetCharacterAdvance(glyph, scale);
            }
            float y = this.GetLineAdvance(scale, aspect);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Stricter than GlyphsInString: an unclosed '[' or an unknown icon name returns false,
        /// where drawing would show '[' as a plain character. There is no '?' fallback here. An
        /// empty string returns true.
        /// </summary>
        public bool FontHasAllCharactersInString(string str)
        {
            int i = 0;
            while (i < str.Length)
            {
                char c = str[i];
                bool isIcon = false;
                if (c == '[')
                {
                    int nameLength = -1;
                    for (int j = i + 1; j < str.Length; j++)
                    {
                        if (str[j] == ']')
                        {
                            nameLength = (j - 1) - i;
                            break;
                        }
                    }
                    if (nameLength == -1)
                    {
                        return false;
                    }
                    string key = str.Substring(i + 1, nameLength).ToLower();
                    uint iconId;
                    if (!this.iconIDs.TryGetValue(key, out iconId))
                    {
                        return false;
                    }
                    i += nameLength + 2;
                    isIcon = true;
                }
                if (!isIcon)
                {
                    Glyph glyph;
                    if (!this.Glyphs.TryGetValue(c, out glyph))
                    {
                        return false;
                    }
                    i++;
                }
            }
            return true;
        }

        private Vector4 GetCharacterUVs(Glyph glyph)
        {
            int index = glyph.Page;
            // Icon pages inset the rectangle by half a pixel on each side. Example: X=10, Width=20
            // on a 256-wide page gives u from 10.5/256 to 29.5/256.
            float fudge = this.pages[index].needsPixelFudge ? 0.5f : 0f;
            Vector4 uvs = new Vector4(glyph.X + fudge, glyph.Y + fudge, (glyph.X + glyph.Width) - fudge, (glyph.Y + glyph.Height) - fudge);
            uvs.X *= 1f / ((float) this.pages[index].tex.Width);
            uvs.Y *= 1f / ((float) this.pages[index].tex.Height);
            uvs.Z *= 1f / ((float) this.pages[index].tex.Width);
            uvs.W *= 1f / ((float) this.pages[index].tex.Height);
            return uvs;
        }

        private Vector2 GetCharacterOffset(Glyph glyph, float scale, float aspect)
        {
            // Horizontal factor is scale; vertical factor is scale*aspect.
            Vector2 scaling = new Vector2(scale, scale * aspect);
            return new Vector2((float) glyph.XOffset, (float) glyph.YOffset) * scaling;
        }

        private Vector2 GetCharacterBounds(Glyph glyph, float scale, float aspect)
        {
            Vector2 scaling = new Vector2(scale, scale * aspect);
            return new Vector2((float) glyph.Width, (float) glyph.Height) * scaling;
        }

        private float GetCharacterAdvance(Glyph glyph, float scale)
        {
            return (glyph.Advance * scale);
        }

        private float GetLineAdvance(float scale, float aspect)
        {
            // Uses lineHeight from the descriptor, scaled by scale*aspect like other vertical
            // sizes.
            return ((this.Height * scale) * aspect);
        }

        /// <summary>
        /// A reference type, so IncreaseSpacing's changes stick in the dictionary and the
        /// non-breaking-space copy stays separate from the space glyph.
        /// </summary>
        public class Glyph
        {
            public ushort Code;
            public short X;
            public short Y;
            public short XOffset;
            public short YOffset;
            public short Width;
            public short Height;
            public short Advance;
            public short Page;
        }

        /// <summary>
        /// ignoresColour and needsPixelFudge are set only by AddIcon; pages loaded from the
        /// descriptor leave both false.
        /// </summary>
        public class Page
        {
            public HSTexture tex;
            public bool ignoresColour;
            public bool needsPixelFudge = false;
        }
    }
}
