/*
 * Tests for reading compiled shape fonts in three header layouts. `Write` builds each font on disk
 * from `Shape` byte specs, and `AATFontHelper` then loads it by file name from the folder that
 * `Folder` registers as the drawing's location. Glyph contours are compared as rounded "x,y"
 * strings made by `Text`. Later tests go through `CadDocument.Load`, `TextGlyphRenderer` and
 * `Program.Main`. They check text that mixes a big font with the main font, fallback and its
 * messages, MTEXT wrapping inside a scaled block, and the extents written by convert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace CyveRel.Tests
{
    public class ShxFontTests
    {
        /// <summary>A shape: its name, a 0, then the spec bytes (negative ones as signed bytes).</summary>
        private static byte[] Shape(string name, params int[] spec)
        {
            // Each spec int is cast to a byte, so -5 becomes 0xFB and a char such as 'L' becomes
            // 76; the name ends with a NUL. For example, Shape("", 2, 0) gives { 0, 2, 0 }.
            return Encoding.ASCII.GetBytes(name + "\0").Concat(spec.Select(b => (byte)b)).ToArray();
        }

        /// <summary>Writes a compiled font of that kind: "shapes", "bigfont" or "unifont".</summary>
        private static void Write(string path, string kind, Dictionary<int, byte[]> shapes)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The header text ends with the byte 0x1A; for "bigfont" the whole header is 25
                // bytes.
                w.Write(Encoding.ASCII.GetBytes("AutoCAD-86 " + kind + " 1.0\r\n\u001A"));
                if (kind == "shapes")
                {
                    // Layout: first and last shape number and the count, then a number-and-length
                    // pair per shape, then all bodies. Both loops walk the same dictionary, so
                    // pairs and bodies line up. Letters() gives first 0, last 86 ('V') and count
                    // 8.
                    w.Write((ushort)shapes.Keys.Min()); w.Write((ushort)shapes.Keys.Max()); w.Write((ushort)shapes.Count);
                    foreach (var s in shapes) { w.Write((ushort)s.Key); w.Write((ushort)s.Value.Length); }
                    foreach (var s in shapes) w.Write(s.Value);
                }
                else if (kind == "bigfont")
                {
                    // One escape range, 0x81-0xFE, then the index with absolute offsets.
                    w.Write((ushort)0); w.Write((ushort)shapes.Count); w.Write((ushort)1); w.Write((ushort)0x81); w.Write((ushort)0xFE);
                    // Each index entry is 8 bytes (number, length, offset), so the first body
                    // starts right after the index. The 25-byte header plus 10 bytes of range
                    // fields put the index at 35, and with 3 shapes the first body is at 35 + 24 =
                    // 59.
                    long offset = w.BaseStream.Position + 8 * shapes.Count;
                    // The offset grows by each body's length, so the next entry points at the
                    // following body.
                    foreach (var s in shapes) { w.Write((ushort)s.Key); w.Write((ushort)s.Value.Length); w.Write((uint)offset); offset += s.Value.Length; }
                    foreach (var s in shapes) w.Write(s.Value);
                }
                else
                {
                    // Unifont layout: a 32-bit count, then shape 0 with a length but no number,
                    // then every other shape with number, length and body inline. The dictionary
                    // must hold key 0 or the indexer throws.
                    w.Write((uint)shapes.Count); w.Write((ushort)shapes[0].Length); w.Write(shapes[0]);
                    foreach (var s in shapes.Where(s => s.Key != 0)) { w.Write((ushort)s.Key); w.Write((ushort)s.Value.Length); w.Write(s.Value); }
                }
            }
        }

        /// <summary>A regular font, 10 units above the baseline.</summary>
        private static Dictionary<int, byte[]> Letters()
        {
            // In a vector byte the high nibble is the length and the low nibble the direction, 0
            // pointing right and 4 up, so 0xA4 is 10 up and 0x60 is 6 right. Code 2 lifts the pen
            // and 1 lowers it.
            return new Dictionary<int, byte[]>
            {
                [0] = Shape("test", 10, 2, 0, 0),
                // Up 10 with the pen up, down 10 and right 6 drawn, then 2 more with the pen up.
                ['L'] = Shape("", 2, 0xA4, 1, 0xAC, 0x60, 2, 0x20, 0),
                // A full circle of radius 3 from (6,5), octant 0 counterclockwise.
                ['O'] = Shape("", 2, 8, 6, 5, 1, 10, 3, 0x00, 2, 8, 3, -5, 0),
                // L at twice the size.
                ['M'] = Shape("", 4, 2, 7, 'L', 3, 2, 0),
                // Push, draw up 2, pop back, draw right 2.
                ['P'] = Shape("", 5, 1, 0x24, 6, 0x20, 0),
                // The vertical-only vector is skipped; the unknown code 15 ends the shape.
                ['V'] = Shape("", 1, 14, 0x44, 0x20, 15, 0x24, 0),
                // The manual's fractional arc from 55 to 95 degrees, radius 3.
                ['C'] = Shape("", 1, 11, 56, 28, 0, 3, 0x12, 0),
                // A half circle up to (0,10) bulging right, then a run of one arc back, bulging
                // left by 64/127 of half the chord.
                ['B'] = Shape("", 1, 12, 0, 10, 127, 13, 0, -10, 64, 0, 0, 0),
            };
        }

        /// <summary>
        /// Rounds each coordinate to 3 decimals with '.' as the separator. Adding 0.0 turns a
        /// rounded -0 into 0, so tiny negatives print as "0", giving strings like "0,10 0,0 6,0".
        /// </summary>
        private static string Text(CadPoint[] contour)
        {
            Func<double, string> n = v => (Math.Round(v, 3) + 0.0).ToString(CultureInfo.InvariantCulture);
            return string.Join(" ", contour.Select(p => n(p.X) + "," + n(p.Y)));
        }

        private static string Folder()
        {
            // The fonts are written into this folder, and the drawing path set inside it is where
            // GetShxFont finds them by file name.
            string folder = Dxf.TempFolder();
            AATFontHelper.SetDrawingPath(Path.Combine(folder, "drawing.dxf"));
            return folder;
        }

        [Fact]
        public void RegularFontDrawsLinesPenUpArcsAndSubshapes()
        {
            string folder = Folder();
            Write(Path.Combine(folder, "regular.shx"), "shapes", Letters());
            ShxFont font = AATFontHelper.GetShxFont("regular.shx");
            Assert.Equal("test", font.FontName);
            Assert.Equal(10, font.UnitsPerEm);
            // A different folder, upper case and no extension still return the cached instance.
            Assert.Same(font, AATFontHelper.GetShxFont(@"C:\fonts\REGULAR"));

            ShxGlyph l = font.GetGlyph('L');
            // Coordinates stay in font units; the advance 8 is the drawn 6 plus the trailing
            // pen-up 2.
            Assert.Equal(new[] { "0,10 0,0 6,0" }, l.Contours.Select(Text));
            Assert.Equal(8, l.Advance);
            ShxGlyph m = font.GetGlyph('M');
            // Code 4 with 2 doubles vector lengths for the subshape call 7 'L', and code 3 with 2
            // divides them back, so every coordinate and the advance double.
            Assert.Equal(new[] { "0,20 0,0 12,0" }, m.Contours.Select(Text));
            Assert.Equal(16, m.Advance);
            // The pop puts the pen back at the pushed origin, so the second stroke starts a new
            // contour at 0,0.
            Assert.Equal(new[] { "0,0 0,2", "0,0 2,0" }, font.GetGlyph('P').Contours.Select(Text));
            // Code 14 skips the next command in horizontal text, so 0x44 adds no movement and the
            // advance is only the drawn 2.
            Assert.Equal(new[] { "0,0 2,0" }, font.GetGlyph('V').Contours.Select(Text));
            Assert.Equal(2, font.GetGlyph('V').Advance);

            ShxGlyph o = font.GetGlyph('O');
            string circle = Text(o.Contours.Single());
            Assert.StartsWith("6,5 ", circle);
            Assert.EndsWith(" 6,5", circle);
            Assert.Contains(" 3,8 ", circle);
            Assert.Contains(" 0,5 ", circle);
            Assert.Contains(" 3,2 ", circle);
            // The circle of radius 3 starts at (6,5) around the centre (3,5); the pen-up move
            // (3,-5) after it lands at (9,0), giving the advance 9.
            Assert.Equal(9, o.Advance);

            CadPoint end = font.GetGlyph('C').Contours.Single().Last();
            double a = 55 * Math.PI / 180, b = 95 * Math.PI / 180;
            // The arc offsets are counted in 256ths of a 45-degree octant, so its ends are only
            // near 55 and 95 degrees. The end point, taken relative to the start on that circle,
            // is therefore checked to one decimal place.
            Assert.Equal(3 * (Math.Cos(b) - Math.Cos(a)), end.X, 1);
            Assert.Equal(3 * (Math.Sin(b) - Math.Sin(a)), end.Y, 1);

            CadPoint[] bulges = font.GetGlyph('B').Contours.Single();
            // Bulge 127 is a half circle, so the chord (0,0)-(0,10), half-length 5, peaks at
            // (5,5).
            Assert.Contains(" 5,5 ", Text(bulges));
            Assert.Contains(" 0,10 ", Text(bulges));
            Assert.EndsWith(" 0,0", Text(bulges));
            // The second arc rises 64/127 × 5 ≈ 2.52 to the left; the range allows for sampled
            // points that miss the apex.
            Assert.Contains(bulges, p => p.X < -2.4 && p.X > -2.52);

            Assert.Null(font.GetGlyph('Z'));
        }

        [Fact]
        public void BigFontServesDoubleByteCodesWithPrimitives()
        {
            string folder = Folder();
            Write(Path.Combine(folder, "bigmain.shx"), "shapes", Letters());
            // 16 units high and wide. The character 你 is 0xC4E3 in code page 936: the primitive at
            // (4,8) scaled to 8 wide and 4 high, then the primitive as it is.
            Write(Path.Combine(folder, "bigextra.shx"), "bigfont", new Dictionary<int, byte[]>
            {
                [0] = Shape("big", 16, 0, 0, 16, 0),
                [1] = Shape("", 1, 8, 16, 16, 0),
                [0xC4E3] = Shape("", 7, 0, 0, 1, 4, 8, 8, 4, 7, 1, 0),
            });
            // With TextHeight 1, main-font units scale by 1/10 and big-font units by 1/16.
            CadEntity e = new CadEntity { EntityType = "TEXT", Text = "L你", FontFile = "bigmain.shx", BigFontFile = "bigextra.shx", TextHeight = 1 };
            e.Points.Add(new CadPoint(0, 0));

            TextOutline outline = TextGlyphRenderer.BuildOutline(e);
            Assert.True(outline.IsComplete);
            // L gives 0..0.6 and advances 0.8. The primitive (0,0)-(16,16) scaled to 8 by 4 at
            // (4,8) is (4,8)-(12,12), which over 16 and shifted by 0.8 gives 1.05,0.5 to
            // 1.55,0.75. The unscaled one gives 0.8,0 to 1.8,1.
            Assert.Equal(new[] { "0,1 0,0 0.6,0", "1.05,0.5 1.55,0.75", "0.8,0 1.8,1" }, outline.Contours.Select(Text));
            // 1.8 is L's advance 0.8 plus 16/16 for the big-font character.
            Assert.Equal(1.8, outline.Width, 9);
        }

        [Fact]
        public void UnifontReadsWithTwoByteSubshapes()
        {
            string folder = Folder();
            Write(Path.Combine(folder, "uni.shx"), "unifont", new Dictionary<int, byte[]>
            {
                [0] = Shape("uni", 8, 2, 0, 0, 0, 0),
                ['一'] = Shape("", 1, 8, 8, 0, 0),
                ['二'] = Shape("", 2, 8, 0, 6, 7, 0x4E, 0x00, 2, 8, -8, -6, 1, 8, 8, 0, 0),
            });
            ShxFont font = AATFontHelper.GetShxFont("uni.shx");
            Assert.Equal("uni", font.FontName);
            Assert.Equal(8, font.UnitsPerEm);
            // 二 moves to (0,6), calls subshape 0x4E00 (一) through the two-byte form of code 7,
            // moves (-8,-6) back to the origin and draws 8 right, giving two 8-unit strokes.
            ShxGlyph two = font.GetGlyph('二');
            Assert.Equal(new[] { "0,6 8,6", "0,0 8,0" }, two.Contours.Select(Text));
            Assert.Equal(8, two.Advance);
        }

        [Fact]
        public void MissingGlyphOrFontFallsBackAndIsReported()
        {
            string folder = Dxf.TempFolder();
            Write(Path.Combine(folder, "few.shx"), "shapes", Letters());
            File.WriteAllText(Path.Combine(folder, "plain.shx"), "not a font");
            // The styles cover a font lacking a glyph (few.shx has no Z), a missing file and a
            // file that is not a font. Group 3 names the font file and group 4 the empty big font.
            string path = new Dxf()
                .Section("TABLES").Add("TABLE", 2, "STYLE")
                .Add("STYLE", 2, "FEW", 70, 0, 40, 0.0, 41, 1.0, 3, "few.shx", 4, "")
                .Add("STYLE", 2, "GONE", 70, 0, 40, 0.0, 41, 1.0, 3, "gone.shx", 4, "")
                .Add("STYLE", 2, "PLAIN", 70, 0, 40, 0.0, 41, 1.0, 3, "plain.shx", 4, "")
                .Add("ENDTAB").EndSection()
                .Section("ENTITIES")
                .Add("TEXT", 8, "0", 10, 0.0, 20, 0.0, 40, 1.0, 1, "LZ", 7, "FEW")
                .Add("TEXT", 8, "0", 10, 0.0, 20, 5.0, 40, 1.0, 1, "L", 7, "GONE")
                .Add("TEXT", 8, "0", 10, 0.0, 20, 9.0, 40, 1.0, 1, "L", 7, "PLAIN")
                .EndSection().Save(folder);

            CadDocument document = CadDocument.Load(path);
            // All three are flagged, including FEW, whose only gap is the Z.
            Assert.All(document.Entities, e => Assert.True(e.FontSubstituted));
            Assert.Null(AATFontHelper.GetShxFont("plain.shx"));
            // Only the L comes from few.shx; without the Z the outline is incomplete and carries a
            // Fill.
            TextOutline few = TextGlyphRenderer.GetOutline(document.Entities[0]);
            Assert.False(few.IsComplete);
            Assert.NotNull(few.Fill);
            Assert.Equal(new[] { "0,1 0,0 0.6,0" }, few.Contours.Select(Text));
            // A style whose font lacks a glyph is reported in the same form as one whose file is
            // missing.
            Assert.Contains("文字样式 FEW 的 few.shx" + UiText.ShxMissing, document.Messages);
            Assert.Contains("文字样式 GONE 的 gone.shx" + UiText.ShxMissing, document.Messages);
        }

        /// <summary>
        /// Writes the regular font under that name beside a new drawing, whose STYLE table then
        /// names it as style "SHX".
        /// </summary>
        private static Dxf ShxStyleDrawing(string folder, string fontFile)
        {
            // The font file is written before the DXF, and the builder returned has closed TABLES,
            // so callers append their own sections.
            Write(Path.Combine(folder, fontFile), "shapes", Letters());
            return new Dxf()
                .Section("TABLES").Add("TABLE", 2, "STYLE")
                .Add("STYLE", 2, "SHX", 70, 0, 40, 0.0, 41, 1.0, 3, fontFile, 4, "")
                .Add("ENDTAB").EndSection();
        }

        [Fact]
        public void MTextInABlockStretchedInXWrapsAtItsBoxWidth()
        {
            string folder = Dxf.TempFolder();
            // The INSERT scales block W by 2 in x (41) and 1 in y (42); MTEXT group 41 is the box
            // width 1.2.
            string path = ShxStyleDrawing(folder, "wrap.shx")
                .Section("BLOCKS").Add("BLOCK", 8, "0", 2, "W", 70, 0, 10, 0.0, 20, 0.0)
                .Add("MTEXT", 8, "0", 10, 0.0, 20, 0.0, 40, 1.0, 41, 1.2, 1, "LL", 7, "SHX")
                .Add("ENDBLK").EndSection()
                .Section("ENTITIES").Add("INSERT", 8, "0", 2, "W", 10, 0.0, 20, 0.0, 41, 2.0, 42, 1.0)
                .EndSection().Save(folder);

            CadRect box = CadDocument.Load(path).Entities.Single().GeometryBounds;
            // "LL" (1.4) is wider than its box (1.2), so the second L goes on a second line; both
            // are drawn twice as wide.
            Assert.Equal(new[] { 0.0, -2.2, 1.2, 0 }, new[] { box.Left, box.Top, box.Right, box.Bottom }.Select(v => Math.Round(v, 9)));
        }

        [Fact]
        public void ConvertDrawsShxTextFromTheFontBesideTheDrawing()
        {
            string folder = Dxf.TempFolder();
            string input = ShxStyleDrawing(folder, "convert.shx")
                .Section("ENTITIES")
                .Add("TEXT", 8, "0", 10, 10.0, 20, 20.0, 40, 2.0, 1, "LO", 7, "SHX")
                .EndSection().Save(folder);
            string output = Path.Combine(folder, "out.json");

            // 0 is the exit code expected from a successful convert.
            Assert.Equal(0, Program.Main(new[] { "convert", input, output }));

            var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(output));
            var text = ((object[])json["entities"]).Cast<Dictionary<string, object>>().Single();
            Assert.Equal(false, text["fontSubstituted"]);
            // The found .shx is not reported; the face for fallback glyphs, which is missing, is.
            var missing = (object[])((Dictionary<string, object>)json["fontInventory"])["missing"];
            Assert.DoesNotContain("缺少字体 convert.shx", missing);
            Assert.Contains("缺少字体 SimSun", missing);
            // L spans 0..0.6 by 0..1 and O's circle 0.8..1.4 by 0.2..0.8 of the height 2.
            var extents = (Dictionary<string, object>)json["extents"];
            // With insertion (10,20) and height 2, min is the insertion point and max is 10 + 1.4
            // × 2 = 12.8 by 20 + 1 × 2 = 22.
            Assert.Equal(new[] { 10.0, 20.0 }, ((object[])extents["min"]).Select(v => Math.Round(System.Convert.ToDouble(v), 9)));
            Assert.Equal(new[] { 12.8, 22.0 }, ((object[])extents["max"]).Select(v => Math.Round(System.Convert.ToDouble(v), 9)));
        }
    }
}
