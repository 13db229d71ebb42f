/*
 * Runs the library's public calls end to end against small DXF drawings that the Dxf builder
 * writes into temporary folders: ConvertV2 exports, a save and reload through CadDocument.SaveDxf,
 * the DisplayListArchive cache, and layouts loaded on demand. Helpers build group-code lists for
 * polylines, hatch loops and an embedded compound file, and the builder turns them into two
 * drawings: one with many entity kinds and one with a paper-space layout. Results are checked in
 * two ways. Exported base64 doubles are decoded back to points, and every public field of an
 * object is serialized to JSON text so that one string comparison covers all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// The calls other programs make: ConvertV2.Convert and Ents, CadDocument.SaveDxf,
    /// DisplayListArchive, and layouts loaded on demand.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// The limit is raised to int.MaxValue because Fields serializes whole entities and the
        /// tests read back complete exports, either of which could go past the serializer's default
        /// length.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static object[] Pairs(string layer, params object[] rest)
        {
            // Puts group 8 with the layer name ahead of the caller's pairs, so every entity built
            // this way starts with its layer.
            return new object[] { 8, layer }.Concat(rest).ToArray();
        }

        /// <summary>A polyline of n points whose coordinates are not round numbers.</summary>
        private static object[] Polyline(string layer, int n, double x0, bool closed)
        {
            // The count, the closed flag and each vertex are emitted as group/value pairs. Point i
            // is (x0 + 0.1·i, √i/3), so for n = 9 and x0 = 1000 the points run from (1000, 0) to
            // (1000.8, 1), which are not round numbers.
            var pairs = new List<object> { 8, layer, 90, n, 70, closed ? 1 : 0 };
            for (int i = 0; i < n; i++)
                pairs.AddRange(new object[] { 10, x0 + 0.1 * i, 20, Math.Sqrt(i) / 3 });
            return pairs.ToArray();
        }

        /// <summary>
        /// A compound file of 512-byte sectors (FAT, directory, one CONTENTS stream of 4096 bytes
        /// holding a 2 by 2 BMP) as OLE2FRAME's group 310 hex lines.
        /// </summary>
        private static object[] OleFrame(string layer)
        {
            // Eleven 512-byte blocks make 5632 bytes: a header block plus sectors 0 to 9. Sector n
            // therefore starts at byte 512 + 512·n.
            byte[] data = new byte[512 * 11];
            byte[] bmp;
            using (Bitmap b = new Bitmap(2, 2))
            using (MemoryStream ms = new MemoryStream())
            {
                b.SetPixel(0, 0, Color.Red);
                b.SetPixel(1, 1, Color.Blue);
                b.Save(ms, ImageFormat.Bmp);
                bmp = ms.ToArray();
            }
            // Writes v as four bytes at offset at, in the machine's byte order, as
            // BitConverter.GetBytes produces them.
            Action<int, uint> u32 = (at, v) => BitConverter.GetBytes(v).CopyTo(data, at);
            new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 }.CopyTo(data, 0);
            data[30] = 9;
            u32(48, 1);
            u32(68, 0xfffffffe);
            for (int i = 1; i < 109; i++)
                u32(76 + i * 4, 0xffffffff);
            // Sector 0 is the FAT, 1 the directory, 2 to 9 the stream.
            uint[] fat = { 0xfffffffd, 0xfffffffe, 3, 4, 5, 6, 7, 8, 9, 0xfffffffe };
            // Sector 0 holds 512 / 4 = 128 entries. Only the ten chain entries listed above are
            // real, and the loop fills every remaining slot with the same filler value.
            for (int i = 0; i < 128; i++)
                u32(512 + i * 4, i < fat.Length ? fat[i] : 0xffffffff);
            // The directory entry sits at byte 1024, which is the start of sector 1.
            System.Text.Encoding.Unicode.GetBytes("CONTENTS").CopyTo(data, 1024);
            data[1024 + 64] = 18;
            data[1024 + 66] = 2;
            // The stream starts at sector 2 and is 4096 bytes long, which is 8 sectors (2 to 9).
            // That matches the chain in the table and the byte 1536 where the BMP is copied.
            u32(1024 + 116, 2);
            u32(1024 + 120, 4096);
            bmp.CopyTo(data, 1536);
            // Group 90 carries the full byte count, 5632, before the hex lines.
            var pairs = new List<object> { 8, layer, 70, 2, 10, 500.0, 20, 40.0, 11, 540.0, 21, 10.0, 71, 2, 90, data.Length };
            string hex = BitConverter.ToString(data).Replace("-", "");
            // The 5632 bytes become 11264 hex characters, which split into 44 lines of 256.
            for (int i = 0; i < hex.Length; i += 256)
                pairs.AddRange(new object[] { 310, hex.Substring(i, Math.Min(256, hex.Length - i)) });
            return pairs.ToArray();
        }

        private static object[] HatchLoop(params double[] xy)
        {
            // Group 93 is the vertex count, half the number of coordinates, so the eight numbers
            // of the square give 4 vertices.
            var pairs = new List<object> { 92, 2, 72, 0, 73, 1, 93, xy.Length / 2 };
            for (int i = 0; i < xy.Length; i += 2)
                pairs.AddRange(new object[] { 10, xy[i], 20, xy[i + 1] });
            pairs.AddRange(new object[] { 97, 0 });
            return pairs.ToArray();
        }

        /// <summary>
        /// Layers with colour, true colour and a hidden one, and one entity of each kind SaveDxf
        /// writes.
        /// </summary>
        private static string RichDrawing(string folder)
        {
            object[] square = HatchLoop(0, 0, 10, 0, 10, 10, 0, 10);
            // The order below gives the ten entities that SaveDxfWritesWhatLoadReadsBack counts
            // and compares by index. The OLE frame comes last, which is the entity that test
            // reaches with Entities.Last().
            return new Dxf()
                .Section("TABLES").Add("TABLE", 2, "LAYER")
                .Layer("WALLS", 1).Layer("OFF", -3).Add("LAYER", 2, "TRUE", 70, 0, 62, 5, 420, 0x123456)
                .Add("ENDTAB").EndSection()
                .Section("ENTITIES")
                .Add("LINE", Pairs("WALLS", 10, 0.0, 20, 0.0, 11, 100.0, 21, 50.0))
                .Add("LWPOLYLINE", 8, "TRUE", 90, 3, 70, 1, 10, 300.0, 20, 0.0, 42, 1.0, 10, 310.0, 20, 0.0, 10, 310.0, 20, 10.0)
                .Add("CIRCLE", Pairs("OFF", 10, 50.0, 20, 50.0, 40, 25.0))
                .Add("ARC", Pairs("0", 62, 3, 10, 200.0, 20, 0.0, 40, 10.0, 50, 30.0, 51, 120.0))
                .Add("TEXT", Pairs("0", 10, 5.0, 20, 80.0, 11, 7.0, 21, 81.0, 40, 2.5, 50, 15.0, 41, 0.8, 72, 2, 73, 1, 1, "Hello 你好"))
                .Add("MTEXT", Pairs("WALLS", 10, 5.0, 20, 90.0, 40, 3.0, 41, 40.0, 71, 5, 50, 30.0, 1, "first\\Psecond"))
                .Add("POINT", Pairs("0", 60, 1, 10, 7.0, 20, 8.0))
                .Add("HATCH", Pairs("WALLS", 2, "SOLID", 70, 1, 71, 0, 91, 1).Concat(square).Concat(new object[] { 75, 0, 76, 1, 98, 0 }).ToArray())
                .Add("HATCH", Pairs("0", 2, "MIXED", 70, 0, 71, 0, 91, 1).Concat(HatchLoop(40, 0, 60, 0, 60, 20, 40, 20)).Concat(new object[] {
                    75, 1, 76, 1, 52, 0.0, 41, 1.0, 77, 0, 78, 2,
                    53, 45.0, 43, 0.0, 44, 0.0, 45, -2.0, 46, 2.0, 79, 0,
                    53, 0.0, 43, 1.0, 44, 2.0, 45, 0.0, 46, 3.0, 79, 3, 49, 2.0, 49, -1.0, 49, 0.0, 98, 0 }).ToArray())
                .Add("OLE2FRAME", OleFrame("0"))
                .EndSection().Save(folder);
        }

        /// <summary>Model space holds a line; layout "Sheet" a viewport at half scale onto it and a circle.</summary>
        private static string LayoutDrawing(string folder)
        {
            // The viewport is 100 by 100 around (50, 50), and its group 45 is 200, which is the
            // half scale that LayoutIsLoadedOnDemand expects. With that scale the model line from
            // (0, 0) to (100, 100) lands at (25, 25) to (75, 75).
            return new Dxf()
                .Section("ENTITIES")
                .Add("LINE", 8, "0", 410, "Model", 10, 0.0, 20, 0.0, 11, 100.0, 21, 100.0)
                .Add("VIEWPORT", 8, "0", 67, 1, 410, "Sheet", 10, 50.0, 20, 50.0, 40, 100.0, 41, 100.0, 68, 1, 69, 2, 12, 50.0, 22, 50.0, 45, 200.0)
                .Add("CIRCLE", 8, "0", 67, 1, 410, "Sheet", 10, 150.0, 20, 150.0, 40, 5.0)
                .EndSection().Save(folder);
        }

        /// <summary>Every field of an entity but those named, as JSON text.</summary>
        private static string Fields(object value, params string[] skip)
        {
            // GetFields returns only public fields. Joining one "name=json" line per field makes a
            // failed comparison show which field differs, and skip leaves out fields that tests
            // check separately or not at all.
            return string.Join("\n", value.GetType().GetFields().Where(f => !skip.Contains(f.Name))
                .Select(f => f.Name + "=" + Json.Serialize(f.GetValue(value))));
        }

        private static double[] Decode(string base64, double ox, double oy)
        {
            byte[] bytes = System.Convert.FromBase64String(base64);
            // Each 8 bytes is read as one double. Even indexes are x and get ox added; odd indexes
            // are y and get oy added, so 144 bytes decode to 9 points moved back by the origin.
            return Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToDouble(bytes, i * 8) + (i % 2 == 0 ? ox : oy)).ToArray();
        }

        [Fact]
        public void PackedExportSharesGeometryAndStylesAndDecodesToThePoints()
        {
            string folder = Dxf.TempFolder();
            string input = new Dxf().Section("ENTITIES")
                .Add("LWPOLYLINE", Polyline("A", 9, 1000, false))
                .Add("LWPOLYLINE", Polyline("A", 9, 0, true))
                .Add("LWPOLYLINE", Polyline("A", 3, 0, false))
                .Add("LINE", 8, "B", 10, 0.0, 20, 0.0, 11, 1.0, 21, 1.0)
                .EndSection().Save(folder);
            CadDocument document = CadDocument.Load(input);
            string output = Path.Combine(folder, "out.json");

            // Only the three polylines are passed in, yet the stats below count all four entities,
            // so the stats cover the whole document rather than the subset.
            ConvertV2.Convert(document, output, true, document.Entities.Take(3).ToList(), true);

            var json = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(output));
            var entities = ((object[])json["entities"]).Cast<Dictionary<string, object>>().ToList();
            var geometry = ((object[])json["geometry"]).Cast<string>().ToList();
            var styles = (object[])json["styles"];
            Assert.Equal(new object[] { 1, 2, 3 }, entities.Select(e => e["id"]).ToArray());
            // Only the two nine-point polylines are checked here. Their points differ only by the
            // x offset of 1000, and each decodes through its own origin.
            for (int n = 0; n < 2; n++)
            {
                var pts = (Dictionary<string, object>)entities[n]["pts"];
                var origin = ((object[])pts["o"]).Select(System.Convert.ToDouble).ToArray();
                double[] expected = document.Entities[n].Points.SelectMany(p => new[] { p.X, p.Y }).ToArray();
                Assert.Equal(expected, Decode(geometry[(int)pts["g"]], origin[0], origin[1]));
                Assert.False(entities[n].ContainsKey("layer"));
            }
            // The first line keeps its offset of 1000, the short list stays as [x, y] pairs.
            Assert.Equal(1000.0, System.Convert.ToDouble(((object[])((Dictionary<string, object>)entities[0]["pts"])["o"])[0]));
            // The three-point polyline is written as a plain array of three pairs rather than as a
            // geometry reference.
            Assert.Equal(3, ((object[])entities[2]["pts"]).Length);
            Assert.Single(styles);
            Assert.All(entities, e => Assert.Equal(0, e["k"]));
            Assert.Equal("A", ((Dictionary<string, object>)styles[0])["layer"]);
            var stats = (Dictionary<string, object>)json["stats"];
            // Imported is 4 and the LINE type count is 1, although the LINE on layer B was left
            // out of the export.
            Assert.Equal(4, stats["imported"]);
            Assert.Equal(1, ((Dictionary<string, object>)stats["types"])["LINE"]);

            // Compact without packed styles writes the points inline as xy64.
            ConvertV2.Convert(document, output, true, null, false);
            json = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(output));
            var first = ((object[])json["entities"]).Cast<Dictionary<string, object>>().First();
            Assert.Equal(document.Entities[0].Points.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
                Decode((string)((Dictionary<string, object>)first["pts"])["xy64"], 0, 0));
            Assert.False(json.ContainsKey("styles"));
        }

        [Fact]
        public void EntsWritesIdsAndClipsInline()
        {
            string path = LayoutDrawing(Dxf.TempFolder());
            CadDocument document = CadDocument.Load(path);

            // Here the whole document is loaded, so the model line's clipped copy in Sheet exists.
            // It is the only entity that carries clips.
            var entities = ConvertV2.Ents(document.Entities).Cast<Dictionary<string, object>>().ToList();

            var copy = entities.Single(e => e.ContainsKey("clips"));
            Assert.Equal("Sheet", copy["space"]);
            Assert.Equal(2, copy["id"]);
            Assert.False(copy.ContainsKey("clipRef"));
            // The first clip is a list of corners. Indexes 0 and 2 are opposite corners of the
            // viewport frame, which spans (0, 0) to (100, 100).
            var frame = ((IEnumerable)((object[])copy["clips"])[0]).Cast<double[]>().ToList();
            Assert.Equal(new[] { 0.0, 0.0 }, frame[0]);
            Assert.Equal(new[] { 100.0, 100.0 }, frame[2]);
            // Key "a" holds the copy's first point, (25, 25), which is the model origin after
            // halving about the centre.
            Assert.Equal(new[] { 25.0, 25.0 }, copy["a"]);
        }

        [Fact]
        public void SaveDxfWritesWhatLoadReadsBack()
        {
            string folder = Dxf.TempFolder();
            CadDocument original = CadDocument.Load(RichDrawing(folder));
            // Ten entities, one for each Add in RichDrawing, OLE frame included.
            Assert.Equal(10, original.Entities.Count);
            string saved = Path.Combine(folder, "saved.dxf");
            // A clone's OLE record is its own: clearing it leaves the original's to be saved.
            original.Clone().Entities.Last().RawCodes.Clear();

            original.SaveDxf(saved);
            CadDocument reloaded = CadDocument.Load(saved);

            foreach (string name in new[] { "WALLS", "OFF", "TRUE" })
                Assert.Equal(Fields(original.Layers[name]), Fields(reloaded.Layers[name]));
            Assert.False(reloaded.Layers["OFF"].Visible);
            Assert.Equal(0x123456, reloaded.Layers["TRUE"].TrueColorRgb);
            Assert.Equal(original.Entities.Count, reloaded.Entities.Count);
            for (int i = 0; i < original.Entities.Count; i++)
            {
                CadEntity a = original.Entities[i], b = reloaded.Entities[i];
                // PatternLines are skipped here and compared one by one below. CachedOutline is
                // left out of the comparison.
                Assert.Equal(Fields(a, "CachedOutline", "PatternLines"), Fields(b, "CachedOutline", "PatternLines"));
                Assert.Equal(a.PatternLines.Count, b.PatternLines.Count);
                for (int k = 0; k < a.PatternLines.Count; k++)
                {
                    // Directions are compared to 12 decimal places rather than exactly, since the
                    // 45° line's direction need not survive the write and reread bit for bit.
                    Assert.Equal(a.PatternLines[k].Direction.X, b.PatternLines[k].Direction.X, 12);
                    Assert.Equal(a.PatternLines[k].Direction.Y, b.PatternLines[k].Direction.Y, 12);
                    Assert.Equal(Fields(a.PatternLines[k], "Direction"), Fields(b.PatternLines[k], "Direction"));
                }
            }
        }

        [Fact]
        public void SaveDxfRefusesSeveralLayouts()
        {
            string folder = Dxf.TempFolder();
            CadDocument document = CadDocument.Load(LayoutDrawing(folder));
            string saved = Path.Combine(folder, "saved.dxf");
            // Both Model and Sheet hold entities, so saving throws, and the next line checks that
            // no file was left behind.
            Assert.Throws<NotSupportedException>(() => document.SaveDxf(saved));
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void ArchiveRoundTripsALoadedDocument()
        {
            string folder = Dxf.TempFolder();
            string path = RichDrawing(folder);
            CadDocument original = CadDocument.Load(path);
            string cache = Path.Combine(folder, "cache", "drawing.bin");

            Assert.True(DisplayListArchive.Save(original, cache));
            CadDocument loaded = DisplayListArchive.Load(cache, path);

            Assert.NotNull(loaded);
            // Entities are compared one by one on the next line. LayoutLoader is left out of that
            // comparison.
            Assert.Equal(Fields(original, "Entities", "LayoutLoader"), Fields(loaded, "Entities", "LayoutLoader"));
            Assert.Equal(original.Entities.Select(e => Fields(e, "CachedOutline")), loaded.Entities.Select(e => Fields(e, "CachedOutline")));
        }

        [Fact]
        public void ArchiveRefusesChangedMissingForeignAndUnloaded()
        {
            string folder = Dxf.TempFolder();
            string path = LayoutDrawing(folder);
            string cache = Path.Combine(folder, "drawing.bin");
            Assert.True(DisplayListArchive.Save(CadDocument.Load(path), cache));
            Assert.NotNull(DisplayListArchive.Load(cache, path));

            // The same cache offered for a different source path is refused.
            Assert.Null(DisplayListArchive.Load(cache, Path.Combine(folder, "other.dxf")));
            byte[] bytes = File.ReadAllBytes(cache);
            // Flipping one bit in the middle makes Load return null. Flipping it back makes Load
            // succeed again, so the refusal came from the content alone.
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(cache, bytes);
            Assert.Null(DisplayListArchive.Load(cache, path));
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(cache, bytes);
            Assert.NotNull(DisplayListArchive.Load(cache, path));
            // Without the .sha256 file next to the cache, Load refuses even intact data.
            File.Delete(cache + ".sha256");
            Assert.Null(DisplayListArchive.Load(cache, path));

            // A document opened with layouts still unloaded is not archived: Save returns false
            // and writes no file.
            Assert.False(DisplayListArchive.Save(DxfImporter.load(path, path, true), Path.Combine(folder, "lazy.bin")));
            Assert.False(File.Exists(Path.Combine(folder, "lazy.bin")));
        }

        [Fact]
        public void LayoutIsLoadedOnDemand()
        {
            string path = LayoutDrawing(Dxf.TempFolder());

            // Loaded this way, only Model is read at first, though both layout names are known.
            CadDocument document = DxfImporter.load(path, path, true);

            Assert.Equal(new[] { "Model", "Sheet" }, document.Layouts);
            Assert.Equal(new[] { "Model" }, document.LoadedLayouts);
            Assert.Equal("Model", document.CurrentSpace);
            Assert.Equal(new[] { "LINE" }, document.Entities.Select(e => e.EntityType));

            // The Sheet layout yields the viewport's clipped copy of the model line and the
            // circle; the viewport itself does not appear as an entity.
            document.EnsureLayoutLoaded("Sheet");

            Assert.Contains("Sheet", document.LoadedLayouts);
            var sheet = document.Entities.Where(e => e.LayoutName == "Sheet").ToList();
            Assert.Equal(new[] { "LINE", "CIRCLE" }, sheet.Select(e => e.EntityType));
            // Ids carry on from the model line, so Sheet's entities get 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, document.Entities.Select(e => e.Id));
            // The viewport shows the model at half scale about its centre, clipped to its frame.
            Assert.Equal(new[] { new CadPoint(25, 25), new CadPoint(75, 75) }, sheet[0].Points);
            Assert.Single(sheet[0].Clips);
            // A second call for a layout that is already loaded adds nothing, so the count stays
            // at 3.
            document.EnsureLayoutLoaded("Sheet");
            Assert.Equal(3, document.Entities.Count);
            // A layout name that does not exist in the file throws rather than being ignored.
            Assert.Throws<InvalidDataException>(() => document.EnsureLayoutLoaded("Nowhere"));
        }
    }
}
