/*
 * Runs the command-line converter end to end and checks the viewport's render cache on the same
 * drawing. Each test writes a fresh copy of Dxf.Basic into its own temp folder. The converter
 * tests call Program.Main with "convert" and read the JSON back with JavaScriptSerializer. The
 * cache test loads the same file through CadDocument.Load.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace CyveRel.Tests
{
    public class ConverterTests
    {
        private static Dictionary<string, object> ReadJson(string path)
        {
            // MaxJsonLength is raised because the serializer's default limit would throw on long
            // output; JSON objects come back as Dictionary<string, object> and arrays as object[].
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path));
        }

        private static double[] Xy(object point)
        {
            // Coordinates come back as whatever numeric type the serializer picked for each
            // number, so each one is converted to double before comparing.
            return ((IEnumerable)point).Cast<object>().Select(System.Convert.ToDouble).ToArray();
        }

        [Fact]
        public void ConvertWritesTheDrawingsEntitiesLayersAndText()
        {
            string folder = Dxf.TempFolder();
            string input = Dxf.Basic().Save(folder);
            string output = Path.Combine(folder, "out.json");

            // An exit code of 0 means the conversion succeeded; the failing test below expects 1.
            Assert.Equal(0, Program.Main(new[] { "convert", input, output }));

            var json = ReadJson(output);
            // Layers are keyed by name; ToDictionary would throw if two layers shared a name.
            var layers = ((object[])json["layers"]).Cast<Dictionary<string, object>>().ToDictionary(l => (string)l["name"]);
            Assert.Equal("#ff0000", layers["WALLS"]["col"]);
            // The serializer returns whole numbers as int, so the colour index compares against
            // int 1, not a double.
            Assert.Equal(1, layers["WALLS"]["ci"]);

            var entities = ((object[])json["entities"]).Cast<Dictionary<string, object>>().ToList();
            // Entities keep file order, and the LWPOLYLINE is written with type "PLY".
            Assert.Equal(new[] { "LINE", "CIRCLE", "ARC", "PLY", "TEXT" }, entities.Select(e => (string)e["t"]).ToArray());
            Assert.Equal(new[] { 0.0, 0.0 }, Xy(entities[0]["a"]));
            Assert.Equal(new[] { 100.0, 50.0 }, Xy(entities[0]["b"]));
            Assert.Equal("#ff0000", entities[0]["col"]);
            Assert.Equal(new[] { 50.0, 50.0 }, Xy(entities[1]["c"]));
            Assert.Equal(25.0, System.Convert.ToDouble(entities[1]["r"]));
            // The arc's end angle of 90 degrees in the DXF comes out as π/2 radians, checked to 9
            // decimal places.
            Assert.Equal(System.Math.PI / 2, System.Convert.ToDouble(entities[2]["e"]), 9);

            // The bulge of 1 makes a half circle below the first segment (300,0)-(310,0).
            var polyline = ((object[])entities[3]["pts"]).Select(Xy).ToList();
            // The three vertices become more than three points because the bulge is flattened into
            // extra points.
            Assert.True(polyline.Count > 3);
            // Bulge 1 on the chord from (300,0) to (310,0) gives a sagitta of 1 × 10 / 2 = 5 at
            // the chord's middle, so the point is (305, -5).
            Assert.Contains(polyline, p => System.Math.Abs(p[0] - 305) < 1e-6 && System.Math.Abs(p[1] + 5) < 1e-6);

            Assert.Equal("Hello 你好", entities[4]["txt"]);
            Assert.Equal(new[] { 5.0, 80.0 }, Xy(entities[4]["p"]));
            var stats = (Dictionary<string, object>)json["stats"];
            Assert.Equal(5, stats["imported"]);
        }

        [Fact]
        public void ConvertOfAFileThatIsNotDxfFailsWithExitOne()
        {
            string folder = Dxf.TempFolder();
            string input = Path.Combine(folder, "bad.dxf");
            // "not a code" stands where an integer group code must be, so the read fails and Main
            // returns 1.
            File.WriteAllText(input, "0\nSECTION\nnot a code\n");
            Assert.Equal(1, Program.Main(new[] { "convert", input, Path.Combine(folder, "out.json") }));
        }
    }

    public class ViewportCacheTests
    {
        [Fact]
        public void LoadedDrawingIsGroupedAndQueriedByThePreparedCache()
        {
            string path = Dxf.Basic().Save(Dxf.TempFolder());
            CadDocument document = CadDocument.Load(path);
            // Ids run 1 to 5 in the order the entities appear in the file.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, document.Entities.Select(e => e.Id).ToArray());

            using (Viewport viewport = new Viewport { Document = document })
            {
                RenderCache cache = viewport.Prepared;
                Assert.Equal(5, cache.Records.Length);
                // The group sizes sum to the record count, so each record is in exactly one group.
                Assert.Equal(5, cache.Groups.Sum(g => g.Records.Count));
                Assert.Contains(cache.Groups, g => g.Layer == "WALLS");

                // A box around the circle alone finds its record, and not the arc far to the right.
                var hits = cache.QueryRecords(new CadRect(40, 70, 20, 10)).Select(i => cache.Records[i].Entity.EntityType).ToList();
                Assert.Contains("CIRCLE", hits);
                Assert.DoesNotContain("ARC", hits);
                // QueryGroups returns group indices, not record indices; the box x 195..215, y
                // -5..15 covers the arc centred at (200,0) with radius 10.
                Assert.Contains(cache.QueryGroups(new CadRect(195, -5, 20, 20)), i => cache.Groups[i].Records.Any(r => r.Entity.EntityType == "ARC"));
            }
        }
    }
}
