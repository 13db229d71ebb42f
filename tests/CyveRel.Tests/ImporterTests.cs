/*
 * Each test writes a small DXF drawing in code with the Dxf builder, saves it under a fresh
 * temporary folder and loads it through DxfImporter.load, then checks the CadDocument it returns:
 * entity kinds and geometry, layers, layouts, block data and the text of the messages for anything
 * refused or changed. The helpers wrap the builder, join group-code lists, build HATCH boundary
 * loops, BLOCK headers and a compound file for OLE data, and compare points to six decimal places.
 * The tests share no state, and each one stands alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// DxfImporter on drawings written by the tests, one rule per test.
    /// </summary>
    public class ImporterTests
    {
        /// <summary>
        /// Saves into a new folder from Dxf.TempFolder(), so every load reads a file of its own;
        /// the image test builds its own folder instead, because its relative paths must sit beside
        /// the drawing.
        /// </summary>
        private static CadDocument Load(Dxf dxf)
        {
            return DxfImporter.load(dxf.Save(Dxf.TempFolder()));
        }

        /// <summary>
        /// Opens the ENTITIES section; the caller adds entities and must close it with EndSection
        /// before loading.
        /// </summary>
        private static Dxf Entities()
        {
            return new Dxf().Section("ENTITIES");
        }

        /// <summary>
        /// Flattens several group-code arrays in order, so a HATCH's header, its boundary loops and
        /// its pattern or gradient data can go to Add as one argument list.
        /// </summary>
        private static object[] Cat(params object[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Assert.Equal with a precision of 6 compares after rounding to six decimals, so sampled
        /// or rotated coordinates such as 99.9999999 still match 100.
        /// </summary>
        private static void Near(double x, double y, CadPoint p)
        {
            Assert.Equal(x, p.X, 6);
            Assert.Equal(y, p.Y, 6);
        }

        /// <summary>
        /// Looks for a point anywhere in the list within 1e-6 on both axes; it is used where the
        /// index of a sampled point depends on how finely the importer samples a curve.
        /// </summary>
        private static bool Has(IEnumerable<CadPoint> points, double x, double y)
        {
            return points.Any(p => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6);
        }

        /// <summary>A closed polyline boundary loop of a HATCH through the given corners.</summary>
        private static object[] Loop(params double[] xy)
        {
            // Group 92 is 2 (a polyline boundary), 72 is 0 (no bulges), 73 is 1 (closed) and 93 is
            // the vertex count; for Square(0, 10) the eight coordinates give 93 = 4.
            List<object> pairs = new List<object> { 92, 2, 72, 0, 73, 1, 93, xy.Length / 2 };
            for (int i = 0; i < xy.Length; i += 2)
                pairs.AddRange(new object[] { 10, xy[i], 20, xy[i + 1] });
            // Group 97 with 0 source objects ends the loop, so the next loop or the hatch's style
            // codes can follow directly.
            pairs.AddRange(new object[] { 97, 0 });
            return pairs.ToArray();
        }

        /// <summary>
        /// Gives the corners (from,from), (to,from), (to,to), (from,to), counter-clockwise;
        /// Square(10, 90) nests inside Square(0, 100).
        /// </summary>
        private static object[] Square(double from, double to)
        {
            return Loop(from, from, to, from, to, to, from, to);
        }

        /// <summary>
        /// Writes a BLOCK header on layer 0 with flags 0 and the given base point; the caller adds
        /// the block's entities and then ENDBLK.
        /// </summary>
        private static Dxf Block(Dxf dxf, string name, double x, double y)
        {
            return dxf.Add("BLOCK", 8, "0", 2, name, 70, 0, 10, x, 20, y);
        }

        [Fact]
        public void TextIsReadAsUtf8OrElseAsCodePage936()
        {
            string folder = Dxf.TempFolder();
            // The builder writes the text as UTF-8, which is the first encoding the importer
            // tries.
            string utf8 = Entities().Add("TEXT", 10, 0, 20, 0, 40, 2.5, 1, "图层 你好").EndSection().Save(folder);
            Assert.Equal("图层 你好", DxfImporter.load(utf8).Entities[0].Text);
            string gbk = Path.Combine(folder, "gbk.dxf");
            // Re-encoding the same file in code page 936 makes its bytes invalid as UTF-8, so the
            // second load only passes if the importer falls back to that code page.
            File.WriteAllBytes(gbk, Encoding.GetEncoding(936).GetBytes(File.ReadAllText(utf8)));
            Assert.Equal("图层 你好", DxfImporter.load(gbk).Entities[0].Text);
        }

        [Fact]
        public void UnreadableFilesAreRefusedWithTheirReason()
        {
            string folder = Dxf.TempFolder();
            string binary = Path.Combine(folder, "binary.dxf");
            // A file that opens with a binary DXF signature is refused with NotSupportedException,
            // not read as text.
            File.WriteAllBytes(binary, Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\u001a\0").Concat(new byte[] { 0, 0xff, 0xfe, 1 }).ToArray());
            Assert.Throws<NotSupportedException>(() => DxfImporter.load(binary));

            string bad = Path.Combine(folder, "bad.dxf");
            File.WriteAllText(bad, "0\nSECTION\n2\nENTITIES\nx\nLINE\n");
            Assert.Contains("第 5 行", Assert.Throws<InvalidDataException>(() => DxfImporter.load(bad)).Message);

            string none = new Dxf().Section("HEADER").EndSection().Save(folder, "none.dxf");
            // A file with only a HEADER section has no ENTITIES section at all and gets the
            // MissingEntities message.
            Assert.Equal(UiText.MissingEntities, Assert.Throws<InvalidDataException>(() => DxfImporter.load(none)).Message);

            // Every entity fails: the message lists each reason.
            string failing = Entities().Add("CIRCLE", 10, 0, 20, 0, 40, 0).Add("MESH", 8, "0").EndSection().Save(folder, "failing.dxf");
            // A circle of radius 0 and an unsupported MESH both fail, which leaves no entity; the
            // message then starts with NoEntities and goes on to give each reason.
            string message = Assert.Throws<InvalidDataException>(() => DxfImporter.load(failing)).Message;
            Assert.StartsWith(UiText.NoEntities, message);
            Assert.Contains("CIRCLE 半径无效。", message);
            Assert.Contains("不支持的实体类型：MESH", message);
        }

        [Fact]
        public void LinesCirclesArcsPointsSolidsAndEllipsesKeepTheirGeometry()
        {
            CadDocument doc = Load(Entities()
                .Add("LINE", 10, 1, 20, 2, 11, 3, 21, 4)
                .Add("CIRCLE", 10, 5, 20, 6, 40, 7)
                .Add("ARC", 10, 0, 20, 0, 40, 2, 50, 30, 51, 120)
                .Add("POINT", 10, 8, 20, 9)
                .Add("SOLID", 10, 0, 20, 0, 11, 10, 21, 0, 12, 0, 22, 10, 13, 10, 23, 10)
                .Add("TRACE", 10, 0, 20, 0, 11, 10, 21, 0, 12, 0, 22, 10)
                .Add("ELLIPSE", 10, 0, 20, 0, 11, 4, 21, 0, 40, 0.5)
                .Add("ELLIPSE", 10, 0, 20, 0, 11, 0, 21, 4, 40, 0.5, 41, 0, 42, Math.PI / 2)
                .EndSection());
            List<CadEntity> e = doc.Entities;
            // SOLID and TRACE come out as FILL and both ELLIPSEs as sampled LWPOLYLINEs, while
            // LINE, CIRCLE, ARC and POINT keep their kinds.
            Assert.Equal(new[] { "LINE", "CIRCLE", "ARC", "POINT", "FILL", "FILL", "LWPOLYLINE", "LWPOLYLINE" }, e.Select(x => x.EntityType));
            Near(3, 4, e[0].Points[1]);
            // Radius and angles are kept as written, with ARC angles still in degrees (30 and
            // 120).
            Assert.Equal(new[] { 7.0, 2, 30, 120 }, new[] { e[1].Radius, e[2].Radius, e[2].StartAngle, e[2].EndAngle });
            Near(8, 9, e[3].Points[0]);
            // SOLID corners 1-2-3-4 make the outline 1-2-4-3; without a fourth corner it repeats the third.
            Assert.Equal(new[] { 0.0, 0, 10, 0, 10, 10, 0, 10 }, e[4].Loops[0].SelectMany(p => new[] { p.X, p.Y }));
            // The TRACE has no fourth corner, so corner 4 repeats corner 3 and the outline 1-2-4-3
            // is (0,0), (10,0), (0,10), (0,10).
            Assert.Equal(new[] { 0.0, 0, 10, 0, 0, 10, 0, 10 }, e[5].Points.SelectMany(p => new[] { p.X, p.Y }));
            // With no parameters in groups 41 and 42 the ellipse is whole and closed; a major axis
            // of (4,0) and ratio 0.5 make the minor half axis 2, so the outline passes (0,2) and
            // (-4,0).
            Assert.True(e[6].Closed);
            Assert.True(Has(e[6].Points, 0, 2) && Has(e[6].Points, -4, 0));
            // Parameters 0 to π/2 make an open quarter: it starts at the centre plus the major
            // axis (0,4) and ends at the minor axis, the major axis turned 90° counter-clockwise
            // and halved: (-2,0).
            Assert.False(e[7].Closed);
            Near(0, 4, e[7].Points[0]);
            Near(-2, 0, e[7].Points.Last());
        }

        [Fact]
        public void PolylinesFollowBulgesClosedFlagsAndWidths()
        {
            CadDocument doc = Load(Entities()
                .Add("LWPOLYLINE", 90, 3, 70, 1, 10, 0, 20, 0, 42, 1, 10, 10, 20, 0, 10, 10, 20, 10)
                .Add("POLYLINE", 66, 1, 70, 1).Add("VERTEX", 10, 0, 20, 0).Add("VERTEX", 10, 10, 20, 0)
                .Add("VERTEX", 10, 10, 20, 10, 42, 1).Add("SEQEND")
                .Add("POLYLINE", 66, 1, 70, 8).Add("VERTEX", 10, 0, 20, 0, 30, 1).Add("VERTEX", 10, 1, 20, 0, 30, 2).Add("SEQEND")
                .Add("LWPOLYLINE", 90, 2, 70, 0, 43, 2, 10, 0, 20, 0, 10, 10, 20, 0)
                .Add("LWPOLYLINE", 90, 4, 70, 1, 43, 2, 10, 0, 20, 0, 10, 10, 20, 0, 10, 10, 20, 10, 10, 0, 20, 10)
                .Add("POLYLINE", 66, 1, 70, 0).Add("VERTEX", 10, 0, 20, 0, 40, 4, 41, 0).Add("VERTEX", 10, 10, 20, 0).Add("SEQEND")
                .EndSection());
            List<CadEntity> e = doc.Entities;
            // The three-dimensional POLYLINE (flag 8) is skipped, so only five of the six
            // polylines give entities, and the three with widths become FILL.
            Assert.Equal(new[] { "LWPOLYLINE", "LWPOLYLINE", "FILL", "FILL", "FILL" }, e.Select(x => x.EntityType));
            // Bulge 1 from (0,0) to (10,0) is the half circle below; the open segment back has none.
            Assert.True(e[0].Closed);
            // A bulge of 1 is tan(180°/4), a half circle; going counter-clockwise from (0,0) to
            // (10,0) about (5,0) with radius 5 it passes below, through (5,-5).
            Assert.True(Has(e[0].Points, 5, -5));
            // The exact count pins down how finely the importer samples the bulge arc; any change
            // in arc sampling changes it.
            Assert.Equal(92, e[0].Points.Count);
            // The closing segment of a closed POLYLINE takes its last vertex's bulge.
            Assert.True(e[1].Closed);
            // The closing segment from (10,10) back to (0,0) with bulge 1 is a half circle about
            // (5,5) of radius √50; counter-clockwise from 45° to 225° it passes 135°, the point
            // (0,10).
            Assert.True(Has(e[1].Points, 0, 10));
            Assert.Contains("跳过三维或三维网格多段线。", doc.Messages);
            // Wide: an open ribbon is one loop, a closed one an outer and an inner loop with mitred corners.
            Assert.Equal(new[] { 0.0, 1, 10, 1, 10, -1, 0, -1 }, e[2].Loops.Single().SelectMany(p => new[] { p.X, p.Y }));
            Assert.Equal(2, e[3].Loops.Count);
            // The closed square offset by 1 inward and outward gives mitred corners at (1,1) on
            // the first loop and (11,11) on the second.
            Assert.True(Has(e[3].Loops[0], 1, 1) && Has(e[3].Loops[1], 11, 11));
            // A tapering vertex width runs from 4 down to a point.
            Assert.True(Has(e[4].Points, 0, 2) && Has(e[4].Points, 0, -2) && Has(e[4].Points, 10, 0));
        }

        [Fact]
        public void SplinesAreSampledFromControlPointsOrFitPoints()
        {
            CadDocument doc = Load(Entities()
                .Add("SPLINE", 71, 2, 72, 6, 73, 3, 40, 0, 40, 0, 40, 0, 40, 1, 40, 1, 40, 1, 10, 0, 20, 0, 10, 5, 20, 10, 10, 10, 20, 0)
                .Add("SPLINE", 71, 2, 40, 0, 40, 0, 40, 0, 40, 1, 40, 1, 40, 1, 41, 1, 41, 2, 41, 1, 10, 0, 20, 0, 10, 5, 20, 10, 10, 10, 20, 0)
                .Add("SPLINE", 71, 3, 74, 3, 11, 0, 21, 0, 11, 5, 21, 5, 11, 10, 21, 0)
                .Add("SPLINE", 71, 3, 74, 2, 11, 0, 21, 0, 11, 5, 21, 5, 12, 1, 22, 0)
                .Add("SPLINE", 71, 2, 40, 0, 40, 1, 10, 0, 20, 0, 10, 5, 20, 10, 10, 10, 20, 0)
                .EndSection());
            List<CadEntity> e = doc.Entities;
            // Only three of the five splines give entities; the last two each leave a message
            // instead.
            Assert.Equal(3, e.Count);
            Assert.All(e, x => Assert.Equal("LWPOLYLINE", x.EntityType));
            // The first spline is a clamped quadratic with knots 0,0,0,1,1,1, so it runs from the
            // first control point to the last; thirteen samples put (0,0) at index 0 and (10,0) at
            // index 12.
            Assert.Equal(13, e[0].Points.Count);
            Near(0, 0, e[0].Points[0]);
            Near(10, 0, e[0].Points[12]);
            // At t = 0.5 the weights of the quadratic are 0.25, 0.5, 0.25: x = 0.5·5 + 0.25·10 = 5
            // and y = 0.5·10 = 5.
            Assert.True(Has(e[0].Points, 5, 5));
            // Weights 1, 2, 1 pull the middle to (5, 20/3).
            Assert.True(Has(e[1].Points, 5, 20.0 / 3));
            // The curve through fit points passes through each of them.
            Assert.True(Has(e[2].Points, 0, 0) && Has(e[2].Points, 5, 5) && Has(e[2].Points, 10, 0));
            // The fourth spline has a start tangent (group 12/22) besides its fit points, which
            // leaves the FitTangents message; the fifth gives only two knots where degree 2 with
            // three control points needs six.
            Assert.Contains(UiText.FitTangents, doc.Messages);
            Assert.Contains("NURBS 样条数据无效。", doc.Messages);
        }

        private static string Sat(string text)
        {
            // Every character above space becomes 159 minus its code, and spaces and control
            // characters are kept; doing it twice gives the text back, since 159 − (159 − c) = c.
            return new string(text.Select(c => c > ' ' ? (char)(159 - c) : c).ToArray());
        }

        [Fact]
        public void WipeoutsAndRegionsBecomeClosedOutlines()
        {
            // A half disc: a straight edge from (-1,0) to (1,0) and an elliptical edge back over (0,1).
            string sat = "700 0 1 0 @8 unknown asmheader $-1 -1 @12 7.0.1.0.0 #loop $-1 -1 -1 $-1 $2 $-1 #" +
                "coedge $-1 -1 -1 $3 $3 $-1 $4 forward #coedge $-1 -1 -1 $2 $2 $-1 $5 forward #" +
                "edge $-1 -1 -1 $6 0 $7 2 $2 $8 forward #edge $-1 -1 -1 $7 0 $6 3.141592653589793 $3 $9 forward #" +
                "vertex $-1 -1 -1 $4 0 $10 #vertex $-1 -1 -1 $4 0 $11 #straight-curve $-1 -1 -1 -1 0 0 1 0 0 #" +
                "ellipse-curve $-1 -1 -1 0 0 0 0 0 1 1 0 0 1 #point $-1 -1 -1 -1 0 0 #point $-1 -1 -1 1 0 0 #";
            // The region's encoded data is split at 120 characters into groups 1 and 3, so the
            // importer must join the parts in order before reading them.
            CadDocument doc = Load(Entities()
                .Add("WIPEOUT", 10, 0, 20, 0, 11, 10, 21, 0, 12, 0, 22, 5, 13, 1, 23, 1, 71, 2, 91, 5,
                    14, -0.5, 24, -0.5, 14, 0.5, 24, -0.5, 14, 0.5, 24, 0.5, 14, -0.5, 24, 0.5, 14, -0.5, 24, -0.5)
                .Add("REGION", 5, "R1", 70, 1, 1, Sat(sat.Substring(0, 120)), 3, Sat(sat.Substring(120)))
                .Add("REGION", 5, "R2", 70, 1, 1, Sat("no header #"))
                .EndSection()
                .Section("OBJECTS").Add("WIPEOUTVARIABLES", 5, "W1", 70, 1).EndSection());
            // The clip point (-0.5,-0.5) in a 1 by 1 image becomes u = -0.5 + 0.5 = 0 and v = 0.5
            // + 0.5 = 1 with y down, so 0·(10,0) + 1·(0,5) = (0,5); (0.5,-0.5) gives (10,5) in the
            // same way.
            CadEntity wipeout = doc.Entities[0];
            Assert.Equal("WIPEOUT", wipeout.EntityType);
            Assert.True(wipeout.Closed);
            // Clip points are pixels about the image centre with y down, on the u and v vectors.
            Assert.Equal(new[] { 0.0, 5, 10, 5, 10, 0, 0, 0, 0, 5 }, wipeout.Loops[0].SelectMany(p => new[] { p.X, p.Y }));
            Assert.True(doc.WipeFrame);
            CadEntity region = doc.Entities[1];
            Assert.Equal("REGION", region.EntityType);
            // The straight edge goes from (-1,0) to (1,0) and the elliptical edge comes back over
            // (0,1), closing on the start point.
            List<CadPoint> ring = region.Loops.Single();
            Near(-1, 0, ring[0]);
            Near(1, 0, ring[1]);
            Assert.True(Has(ring, 0, 1));
            Near(-1, 0, ring.Last());
            // R2's data lacks the header, so it gives no entity, only a message naming its handle
            // and ending with SatHeader.
            Assert.Equal(2, doc.Entities.Count);
            Assert.Contains(doc.Messages, m => m.StartsWith("面域未能导入 R2") && m.EndsWith(UiText.SatHeader));
        }

        [Fact]
        public void TextIsAnchoredByItsAlignment()
        {
            CadDocument doc = Load(Entities()
                .Add("TEXT", 10, 1, 20, 1, 11, 5, 21, 5, 40, 2, 1, "left")
                .Add("TEXT", 10, 1, 20, 1, 11, 5, 21, 5, 40, 2, 1, "right", 72, 2, 73, 1)
                .Add("TEXT", 10, 1, 20, 1, 11, 5, 21, 5, 40, 2, 1, "middle", 72, 4)
                .Add("TEXT", 10, 1, 20, 1, 11, 5, 21, 5, 40, 2, 1, "fit", 72, 5)
                .Add("ATTDEF", 10, 1, 20, 1, 11, 6, 21, 6, 40, 2, 1, "attdef", 72, 1, 73, 9, 74, 3)
                .Add("TEXT", 10, 1, 20, 1, 40, 0, 1, "flat")
                .EndSection());
            List<CadEntity> e = doc.Entities;
            // The last TEXT has height 0; it is refused with a message, so only five texts remain.
            Assert.Equal(new[] { "left", "right", "middle", "fit", "attdef" }, e.Select(x => x.Text));
            // With default alignment the text is anchored at its first point (1,1); any other
            // alignment anchors it at the second point (5,5).
            Near(1, 1, e[0].Points[0]);
            Assert.Equal(new[] { 0, 0 }, new[] { e[0].HorizontalAlignment, e[0].VerticalAlignment });
            Near(5, 5, e[1].Points[0]);
            // Group 72 = 2 and group 73 = 1 go to HorizontalAlignment 2 and VerticalAlignment 1 as
            // written.
            Assert.Equal(new[] { 2, 1 }, new[] { e[1].HorizontalAlignment, e[1].VerticalAlignment });
            Near(5, 5, e[2].Points[0]);
            // Group 72 = 4 gives horizontal 1 and vertical 2, both taken from that one code.
            Assert.Equal(new[] { 1, 2 }, new[] { e[2].HorizontalAlignment, e[2].VerticalAlignment });
            // A mode the importer does not draw (fit, 5) is reported and drawn left-aligned from the first point.
            Assert.Equal(0, e[3].HorizontalAlignment);
            Near(1, 1, e[3].Points[0]);
            Assert.Contains("文字水平对齐模式异常，已按左对齐处理。", doc.Messages);
            // ATTDEF and ATTRIB take their vertical alignment from group 74.
            Assert.Equal(new[] { 1, 3 }, new[] { e[4].HorizontalAlignment, e[4].VerticalAlignment });
            Assert.Contains("TEXT 字高或宽度比例无效。", doc.Messages);
        }

        [Fact]
        public void ObliquingAndMirrorFlagsGiveTheTextBasis()
        {
            CadDocument doc = Load(Entities()
                .Add("TEXT", 10, 0, 20, 0, 40, 10, 1, "plain")
                .Add("TEXT", 10, 0, 20, 0, 40, 10, 1, "oblique", 51, 15)
                .Add("TEXT", 10, 0, 20, 0, 40, 10, 1, "backward", 71, 2)
                .Add("TEXT", 10, 0, 20, 0, 40, 10, 1, "upside down", 71, 4)
                .EndSection());
            List<CadEntity> e = doc.Entities;
            // Text with no oblique angle and no mirror flags gets a null basis.
            Assert.Null(e[0].TextBasis);
            double shear = Math.Round(10 * Math.Tan(15 * Math.PI / 180), 9);
            // The basis is the x axis (height, 0) and the y axis sheared by the oblique angle:
            // 10·tan 15° ≈ 2.679 across and 10 up.
            Assert.Equal(new[] { 10, 0, shear, 10 }, e[1].TextBasis.Select(v => Math.Round(v, 9)));
            // Adding 0 turns a rounded negative zero into positive zero; flag 2 negates the x axis
            // and flag 4 negates the y axis.
            Assert.Equal(new[] { -10.0, 0, 0, 10 }, e[2].TextBasis.Select(v => Math.Round(v, 9) + 0));
            Assert.Equal(new[] { 10.0, 0, 0, -10 }, e[3].TextBasis.Select(v => Math.Round(v, 9) + 0));
        }

        [Fact]
        public void AttributesAndDefinitionsAreShownByTheirFlags()
        {
            Dxf dxf = new Dxf().Section("BLOCKS");
            Block(dxf, "TAG", 0, 0)
                .Add("ATTDEF", 10, 0, 20, 0, 40, 1, 1, "prompted", 2, "A", 70, 0)
                .Add("ATTDEF", 10, 0, 20, 0, 40, 1, 1, "constant", 2, "B", 70, 2)
                .Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("INSERT", 2, "TAG", 66, 1, 10, 0, 20, 0)
                .Add("ATTRIB", 10, 0, 20, 0, 40, 1, 1, "shown", 2, "C", 70, 0)
                .Add("ATTRIB", 10, 0, 20, 0, 40, 1, 1, "hidden", 2, "D", 70, 1)
                .Add("SEQEND")
                .Add("ATTDEF", 10, 0, 20, 0, 40, 1, 1, "loose", 2, "E", 70, 0)
                .EndSection();
            CadDocument doc = Load(dxf);
            // In the block, the prompted ATTDEF (flag 0) gives no entity and the constant one
            // (flag 2) does; the INSERT's own ATTRIBs follow, then the loose ATTDEF in ENTITIES.
            Assert.Equal(new[] { "constant", "shown", "hidden", "loose" }, doc.Entities.Select(x => x.Text));
            // The ATTRIB with flag 1 is kept as an entity but marked not visible.
            Assert.Equal(new[] { true, true, false, true }, doc.Entities.Select(x => x.Visible));
        }

        [Fact]
        public void MTextFormattingCodesBecomePlainText()
        {
            // The group 3 part comes before group 1 and the two are joined in that order to form
            // the text.
            CadDocument doc = Load(Entities()
                .Add("MTEXT", 10, 2, 20, 3, 40, 2.5, 41, 50, 71, 5, 44, 0.1, 11, 0, 21, 1,
                    3, "{\\fArial|b0|i0;\\H2.5;Line\\Pone}", 1, "\\S1^2;\\~x\\U+4F60 %%d\\\\")
                .EndSection());
            CadEntity e = doc.Entities.Single();
            Assert.Equal("TEXT", e.EntityType);
            Assert.True(e.IsMText);
            // \P becomes a newline, \S1^2; becomes 1/2, \~ a space, the \U+ escape its character,
            // %%d a degree sign and \\ one backslash; the font switch is dropped from the text.
            Assert.Equal("Line\none1/2 x你 °\\", e.Text);
            Assert.Equal("Arial", e.FontFile);
            // The direction (0,1) in groups 11 and 21 gives a rotation of 90°.
            Assert.Equal(90, e.Rotation, 9);
            // Attachment 5 is middle centre; the spacing factor is clamped to 0.25 before the 1.2.
            Assert.Equal(new[] { 1, 1 }, new[] { e.HorizontalAlignment, e.VerticalAlignment });
            // Group 44 = 0.1 is raised to the 0.25 floor and then multiplied by 1.2: 0.25 · 1.2 =
            // 0.3.
            Assert.Equal(0.3, e.LineSpacing, 9);
            Assert.Equal(50, e.BoxWidth);
        }

        [Fact]
        public void TextStylesNameTheirFontsAndMissingOnesAreReported()
        {
            Dxf dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "STYLE")
                .Add("STYLE", 2, "TT", 70, 0, 3, "simhei.ttf")
                .Add("STYLE", 2, "FACE", 70, 0, 3, "", 1001, "ACAD", 1000, "Noto Sans CJK SC")
                .Add("STYLE", 2, "SHAPES", 70, 0, 3, "nosuch.shx", 4, "nobig.shx")
                .Add("ENDTAB").EndSection()
                .Section("ENTITIES");
            foreach (string style in new[] { "TT", "FACE", "SHAPES", "GONE" })
                dxf.Add("TEXT", 10, 0, 20, 0, 40, 2, 1, "ab", 7, style);
            CadDocument doc = Load(dxf.EndSection());
            List<CadEntity> e = doc.Entities;
            // A TrueType file name gives its face name, a style with an empty file takes the face
            // named in its ACAD extended data, and SHX files that cannot be found fall back to
            // SimSun.
            Assert.Equal(new[] { "SimHei", "Noto Sans CJK SC", "SimSun" }, e.Take(3).Select(x => x.FontName));
            Assert.Equal("nosuch.shx", e[2].FontFile);
            Assert.Equal("nobig.shx", e[2].BigFontFile);
            Assert.True(e[2].FontSubstituted);
            // The missing font keeps its file names on the entity and marks it substituted, so the
            // style can be traced back to it.
            Assert.Contains("文字样式 SHAPES 的 nosuch.shx + nobig.shx" + UiText.ShxMissing, doc.Messages);
            // A text that names an undefined style keeps that style name and is drawn with a
            // substituted font.
            Assert.Equal("GONE", e[3].TextStyle);
            Assert.True(e[3].FontSubstituted);
            Assert.Contains("缺少文字样式：GONE，使用系统字体代替。", doc.Messages);
        }

        [Fact]
        public void InsertsPlaceTheirBlockByBasePointScaleRotationAndArray()
        {
            Dxf dxf = new Dxf().Section("BLOCKS");
            Block(dxf, "B", 10, 0)
                .Add("LINE", 10, 10, 20, 0, 11, 20, 21, 0)
                .Add("CIRCLE", 10, 10, 20, 0, 40, 1)
                .Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("INSERT", 2, "B", 10, 100, 20, 50, 41, 2, 42, 2, 50, 90, 70, 2, 71, 2, 44, 30, 45, 40)
                .Add("INSERT", 2, "B", 10, 0, 20, 0, 41, 2, 42, 1)
                .Add("INSERT", 2, "B", 41, 0)
                .EndSection();
            CadDocument doc = Load(dxf);
            // The block line runs (0,0)-(10,0) from base point (10,0); scale 2 makes it 20 long
            // and rotation 90° points it up, so the first cell runs (100,50)-(100,70).
            List<CadEntity> lines = doc.Entities.Where(x => x.EntityType == "LINE").ToList();
            // Base point (10,0) lands on (100,50); columns run along the rotated x axis, rows along y.
            Assert.Equal(new[] { 100.0, 50, 100, 70, 100, 80, 100, 100, 60, 50, 60, 70, 60, 80, 60, 100 },
                lines.Take(4).SelectMany(x => x.Points).SelectMany(p => new[] { Math.Round(p.X, 9), Math.Round(p.Y, 9) }));
            CadEntity circle = doc.Entities.First(x => x.EntityType == "CIRCLE");
            Near(100, 50, circle.Points[0]);
            Assert.Equal(2, circle.Radius, 9);
            // A non-uniform scale turns the circle into a closed polyline ellipse.
            CadEntity ellipse = doc.Entities.Last();
            Assert.Equal("LWPOLYLINE", ellipse.EntityType);
            Assert.True(ellipse.Closed && Has(ellipse.Points, 2, 0) && Has(ellipse.Points, 0, 1));
            // The three inserts together count six uses of B, array cells included.
            Assert.Equal(6, doc.BlockUsage["B"]);
            // The third insert has an x scale of 0 and is reported.
            Assert.Contains("块的缩放比例为零。", doc.Messages);
        }

        [Fact]
        public void ANegativeExtrusionMirrorsInsertsAndEntitiesInX()
        {
            Dxf dxf = new Dxf().Section("BLOCKS");
            Block(dxf, "M", 10, 0)
                .Add("LINE", 10, 10, 20, 0, 11, 20, 21, 0)
                .Add("ARC", 10, 10, 20, 0, 40, 5, 50, 0, 51, 90)
                .Add("TEXT", 10, 10, 20, 0, 40, 2, 1, "m")
                .Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("INSERT", 2, "M", 10, 100, 20, 0, 210, 0, 220, 0, 230, -1)
                .Add("CIRCLE", 10, 5, 20, 1, 40, 1, 230, -1)
                .Add("CIRCLE", 10, 5, 20, 1, 40, 1, 210, 1, 230, 0)
                .EndSection();
            CadDocument doc = Load(dxf);
            List<CadEntity> e = doc.Entities;
            // The circle extruded along x gives no entity, so four remain: the line, arc and text
            // of the block and the mirrored circle.
            Assert.Equal(4, e.Count);
            // The block line (10,0)-(20,0) taken from base (10,0) to (100,0) becomes
            // (100,0)-(110,0), and the extrusion (0,0,-1) negates x.
            Near(-100, 0, e[0].Points[0]);
            Near(-110, 0, e[0].Points[1]);
            // The mirrored arc runs from 90 to 180 degrees.
            Near(-100, 0, e[1].Points[0]);
            // Mirroring in x turns the angle range 0°–90° into 180° minus each end, giving the arc
            // from 90° to 180°.
            Assert.Equal(new[] { 90.0, 180 }, new[] { e[1].StartAngle, e[1].EndAngle }.Select(a => Math.Round(a, 9)));
            Assert.True(e[2].TextBasis[0] < 0);
            // The circle at (5,1) with only group 230 = -1 is mirrored to (-5,1), which shows the
            // missing 210 and 220 read as 0.
            Near(-5, 1, e[3].Points[0]);
            Assert.Contains("三维挤出实体按平面 CAD 图元导入。", doc.Messages);
        }

        [Fact]
        public void NestedBlocksPassLayerAndColourDownAndCyclesAndMissingBlocksAreReported()
        {
            Dxf dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "LAYER").Layer("TOP", 5).Add("ENDTAB").EndSection()
                .Section("BLOCKS");
            Block(dxf, "INNER", 0, 0).Add("LINE", 8, "0", 62, 0, 10, 0, 20, 0, 11, 1, 21, 0).Add("LINE", 8, "OWN", 10, 0, 20, 0, 11, 1, 21, 1).Add("ENDBLK");
            Block(dxf, "OUTER", 0, 0).Add("INSERT", 8, "0", 62, 0, 2, "INNER", 10, 5, 20, 0).Add("ENDBLK");
            Block(dxf, "A", 0, 0).Add("INSERT", 2, "B").Add("ENDBLK");
            Block(dxf, "B", 0, 0).Add("INSERT", 2, "A").Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("INSERT", 8, "TOP", 62, 3, 2, "OUTER", 10, 10, 20, 0)
                .Add("INSERT", 2, "A")
                .Add("INSERT", 2, "NOPE")
                .EndSection();
            CadDocument doc = Load(dxf);
            // The A↔B cycle and the missing NOPE give no entities, so only INNER's two lines are
            // left.
            CadEntity inherited = doc.Entities[0], own = doc.Entities[1];
            Assert.Equal(2, doc.Entities.Count);
            // A layer 0 entity takes the layer of its inserting INSERT at each level, so both
            // levels end on TOP.
            Assert.Equal("TOP", inherited.Layer);
            // Colour 0 on the inner line and on the OUTER insert pass down to the top INSERT's
            // colour 3, which is 0x00ff00.
            Assert.Equal(0x00ff00, inherited.TrueColor);
            // The offsets add up: (10,0) from the top insert plus (5,0) from OUTER gives (15,0).
            Near(15, 0, inherited.Points[0]);
            Assert.Equal("OWN", own.Layer);
            Assert.Equal(new[] { "TOP", "TOP" }, inherited.OwnerLayers.Skip(1));
            Assert.Equal(new[] { "OUTER", "INNER" }, doc.BlockGroups[inherited.ParentIndex]);
            Assert.Contains("跳过循环块引用 A", doc.Messages);
            Assert.Contains("缺少块定义：NOPE", doc.Messages);
        }

        [Fact]
        public void ASpatialFilterClipsTheInsertedBlock()
        {
            Dxf dxf = new Dxf().Section("BLOCKS");
            Block(dxf, "C", 0, 0).Add("LINE", 10, 0, 20, 0, 11, 1, 21, 0).Add("LINE", 10, 50, 20, 50, 11, 51, 21, 50).Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES").Add("INSERT", 5, "E1", 2, "C", 10, 100, 20, 0, 102, "{ACAD_XDICTIONARY", 360, "A1", 102, "}").EndSection();
            // For i in 0 to 11, i % 5 == 0 only at 0, 5 and 10, the diagonal of a 3×4 matrix; the
            // 24 values write two identity matrices, so no ClipMatrix message is expected.
            object[] identity = Enumerable.Range(0, 24).SelectMany(i => new object[] { 40, i % 12 % 5 == 0 ? 1.0 : 0.0 }).ToArray();
            // The INSERT's extension dictionary A1 leads through ACAD_FILTER and SPATIAL to the
            // SPATIAL_FILTER, the chain the importer must follow to find the clip.
            dxf.Section("OBJECTS")
                .Add("DICTIONARY", 5, "A1", 3, "ACAD_FILTER", 360, "A2")
                .Add("DICTIONARY", 5, "A2", 3, "SPATIAL", 360, "A3")
                .Add("SPATIAL_FILTER", Cat(new object[] { 5, "A3", 70, 2, 10, -1, 20, -1, 10, 10, 20, 10, 71, 1, 72, 0, 73, 0 }, identity))
                .EndSection();
            // The boundary (-1,-1)-(10,10) is in block coordinates; moved by the insert point
            // (100,0) it becomes (99,-1)-(110,10), so the line at (50,50) is dropped.
            CadDocument doc = Load(dxf);
            CadEntity kept = doc.Entities.Single();
            Near(100, 0, kept.Points[0]);
            CadRect clip = kept.Clips.Single().Bounds;
            Assert.Equal(new[] { 99.0, -1, 110, 10 }, new[] { clip.Left, clip.Top, clip.Right, clip.Bottom });
            Assert.DoesNotContain(UiText.ClipMatrix, doc.Messages);
        }

        [Fact]
        public void DimensionsDrawTheirBlockAndLeadersGetAnArrowHead()
        {
            Dxf dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "DIMSTYLE").Add("DIMSTYLE", 2, "Standard", 40, 2.0, 41, 3.0).Add("ENDTAB").EndSection()
                .Section("BLOCKS");
            Block(dxf, "*D1", 0, 0).Add("LINE", 8, "0", 10, 0, 20, 0, 11, 10, 21, 0).Add("MTEXT", 10, 5, 20, 1, 40, 2, 1, "10").Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("DIMENSION", 8, "DIM", 2, "*D1", 10, 10, 20, 0)
                .Add("DIMENSION", 2, "*D9")
                .Add("LEADER", 8, "NOTE", 3, "Standard", 71, 1, 72, 0, 76, 3, 10, 0, 20, 0, 10, 10, 20, 0, 10, 10, 20, 10)
                .EndSection();
            CadDocument doc = Load(dxf);
            List<CadEntity> e = doc.Entities;
            // The dimension draws its block *D1, its MTEXT becoming TEXT; *D9 is undefined and
            // gives no entity; the leader gives its polyline and a FILL head.
            Assert.Equal(new[] { "LINE", "TEXT", "LWPOLYLINE", "FILL" }, e.Select(x => x.EntityType));
            // A layer 0 entity in the dimension block takes the DIMENSION's layer.
            Assert.Equal("DIM", e[0].Layer);
            Assert.Contains("跳过标注块定义 *D9", doc.Messages);
            Assert.Equal(3, e[2].Points.Count);
            Assert.Equal("NOTE", e[3].Layer);
            // Arrow size 3 times scale 2: a head 6 long and 2 wide pointing at the first vertex.
            Near(0, 0, e[3].Points[0]);
            Near(6, 1, e[3].Points[1]);
            Near(6, -1, e[3].Points[2]);
        }

        [Fact]
        public void SolidAndPatternedHatchesAreTransformedWithTheirBlock()
        {
            Dxf dxf = new Dxf().Section("BLOCKS");
            Block(dxf, "H", 0, 0).Add("HATCH", Cat(new object[] { 2, "ANSI31", 70, 0, 71, 0, 91, 1 }, Square(0, 10),
                new object[] { 75, 0, 76, 1, 52, 45, 41, 1, 77, 0, 78, 1, 53, 45, 43, 1, 44, 2, 45, -1, 46, 1, 79, 2, 49, 2, 49, -1, 98, 0 }))
                .Add("ENDBLK").EndSection();
            dxf.Section("ENTITIES")
                .Add("HATCH", Cat(new object[] { 2, "SOLID", 70, 1, 71, 0, 91, 1 }, Square(0, 10), new object[] { 75, 0, 76, 1, 98, 0 }))
                .Add("INSERT", 2, "H", 10, 100, 20, 0, 41, 2, 42, 2, 50, 90)
                .Add("INSERT", 2, "H", 10, 50, 20, 0)
                .Add("HATCH", Cat(new object[] { 2, "ANSI31", 70, 0, 71, 0, 91, 1 }, Square(0, 10), new object[] { 75, 0, 76, 1 }))
                .EndSection();
            // The ANSI31 hatch at the end has a pattern name but no pattern-line data, so it is
            // reported and dropped.
            CadDocument doc = Load(dxf);
            List<CadEntity> e = doc.Entities;
            Assert.Equal(new[] { "FILL", "HATCH", "HATCH" }, e.Select(x => x.EntityType));
            Assert.Equal("SOLID", e[0].HatchPattern);
            Assert.Equal(4, e[0].Loops.Single().Count);
            // The block square 0–10 scaled by 2 is 0–20; turned 90° with (x,y) → (-y,x) it spans x
            // -20–0, and moved to (100,0) it spans 80–100, with corner (80,20).
            Assert.True(Has(e[1].Loops[0], 80, 20));
            Hatch turned = e[1].PatternLines.Single(), moved = e[2].PatternLines.Single();
            double c = Math.Sqrt(0.5);
            // The line origin (1,2) scaled to (2,4), turned to (-4,2) and moved gives (96,2); the
            // offset (-1,1) becomes (-2,2) and then (-2,-2); the dashes 2 and -1 double.
            Near(96, 2, turned.Origin);
            Near(-c, c, turned.Direction);
            Near(-2, -2, turned.Offset);
            Assert.Equal(new[] { 4.0, -2 }, turned.Dashes);
            // The second insert starts again from the block's own pattern.
            Near(51, 2, moved.Origin);
            Near(c, c, moved.Direction);
            Assert.Equal(new[] { 2.0, -1 }, moved.Dashes);
            Assert.Contains("填充未能导入：" + UiText.PatternLines, doc.Messages);
        }

        [Fact]
        public void GradientHatchesKeepTheirGradient()
        {
            object[] loop = Cat(new object[] { 91, 1 }, Square(0, 10), new object[] { 75, 0, 76, 1, 98, 0 });
            // Group 450 = 1 marks a gradient; groups 460 and 461 give the angle and shift, and
            // groups 63 and 421 give each colour as an RGB integer.
            CadDocument doc = Load(Entities()
                .Add("HATCH", Cat(new object[] { 2, "SOLID", 70, 1, 71, 0 }, loop,
                    new object[] { 450, 1, 451, 0, 452, 0, 453, 2, 460, 0.5, 461, 0.25, 470, "CYLINDER", 63, 1, 421, 16711680, 63, 5, 421, 255 }))
                .Add("HATCH", Cat(new object[] { 2, "SOLID", 70, 1, 71, 0 }, loop, new object[] { 450, 1, 470, "BOGUS", 421, 255 }))
                .EndSection());
            CadEntity e = doc.Entities[0];
            Assert.Equal("FILL", e.EntityType);
            Assert.True(e.IsGradient);
            Assert.Equal("CYLINDER", e.GradientName);
            Assert.Equal(new[] { 0.5, 0.25 }, new[] { e.GradientAngle, e.GradientShift });
            // 16711680 is 0xff0000 and 255 is 0x0000ff, kept in order.
            Assert.Equal(new[] { 0xff0000, 0x0000ff }, e.GradientColors);
            Assert.Contains(UiText.Gradient, doc.Messages);
            // The second hatch names a gradient the importer does not know, which leaves a message
            // with that name.
            Assert.Contains("不支持的渐变定义：BOGUS", doc.Messages);
        }

        [Fact]
        public void HatchBoundaryEdgesOfEveryKindAreChained()
        {
            // Group 72 gives the edge kind: 1 line, 2 arc, 3 ellipse, 4 spline; for arcs and
            // ellipses group 73 is the counter-clockwise flag.
            object[] edges = {
                92, 1, 93, 4,
                72, 1, 10, 0, 20, 0, 11, 10, 21, 0,
                72, 2, 10, 10, 20, 5, 40, 5, 50, 270, 51, 90, 73, 1,
                72, 1, 10, 0, 20, 10, 11, 10, 21, 10,
                72, 3, 10, 0, 20, 5, 11, 0, 21, 5, 40, 0.5, 50, 0, 51, 180, 73, 1,
                97, 0,
                92, 0, 93, 2,
                72, 4, 94, 2, 73, 0, 74, 0, 95, 6, 96, 3, 40, 0, 40, 0, 40, 0, 40, 1, 40, 1, 40, 1, 10, 20, 20, 0, 10, 25, 20, 10, 10, 30, 20, 0,
                72, 2, 10, 25, 20, 0, 40, 5, 50, 0, 51, 180, 73, 0,
                97, 0,
                92, 2, 72, 1, 73, 1, 93, 2, 10, 40, 20, 0, 42, 1, 10, 50, 20, 0, 42, 1, 97, 0 };
            CadDocument doc = Load(Entities()
                .Add("HATCH", Cat(new object[] { 2, "SOLID", 70, 1, 71, 0, 91, 3 }, edges, new object[] { 75, 0, 76, 1, 98, 0 }))
                .EndSection());
            List<List<CadPoint>> loops = doc.Entities.Single().Loops;
            Assert.Equal(3, loops.Count);
            // Line, counter-clockwise arc, a line drawn backwards and a half ellipse close the first loop.
            Assert.True(Has(loops[0], 15, 5) && Has(loops[0], -2.5, 5) && Has(loops[0], 10, 10));
            Near(0, 0, loops[0].Last());
            // A quadratic spline over (25,10), then a clockwise arc back under the chord.
            Assert.True(Has(loops[1], 25, 5) && Has(loops[1], 25, -5));
            Near(20, 0, loops[1].Last());
            // Two bulges of 1 make a full circle.
            Assert.True(Has(loops[2], 45, -5) && Has(loops[2], 45, 5));
        }

        [Fact]
        public void IslandStylesChooseTheLoopsThatAreFilled()
        {
            Dxf dxf = Entities();
            foreach (int style in new[] { 0, 1, 2 })
                dxf.Add("HATCH", Cat(new object[] { 2, "SOLID", 70, 1, 71, 0, 91, 3 }, Square(0, 100), Square(10, 90), Square(20, 80),
                    new object[] { 75, style, 76, 1, 98, 0 }));
            CadDocument doc = Load(dxf.EndSection());
            Assert.Equal(new[] { 0, 1, 2 }, doc.Entities.Select(x => x.HatchStyle));
            // Style 0 fills all three nested squares, style 1 keeps the outer two and style 2
            // keeps only the outermost, whose largest x is 100.
            Assert.Equal(new[] { 3, 2, 1 }, doc.Entities.Select(x => x.Loops.Count));
            Assert.Equal(100, doc.Entities[2].Loops[0].Max(p => p.X));
        }

        [Fact]
        public void ImagesResolveRelativePathsBesideTheDrawing()
        {
            string folder = Dxf.TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "pics"));
            File.WriteAllBytes(Path.Combine(folder, "pics", "a.png"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(folder, "b.png"), new byte[] { 1 });
            Dxf dxf = Entities();
            foreach (string def in new[] { "D1", "D2", "D3", "D9" })
                dxf.Add("IMAGE", 10, 1, 20, 2, 11, 0.5, 21, 0, 12, 0, 22, 0.25, 13, 8, 23, 4, 340, def);
            dxf.EndSection().Section("OBJECTS")
                .Add("IMAGEDEF", 5, "D1", 1, "pics/a.png")
                .Add("IMAGEDEF", 5, "D2", 1, "gone/b.png")
                .Add("IMAGEDEF", 5, "D3", 1, "nowhere/c.png")
                .EndSection();
            // Saved into the folder that holds pics and b.png, so relative image paths resolve
            // beside the drawing.
            CadDocument doc = DxfImporter.load(dxf.Save(folder));
            List<CadEntity> e = doc.Entities;
            Assert.Equal(3, e.Count);
            // Insertion (1,2) with an 8×4 pixel image on u (0.5,0) and v (0,0.25) gives (1,2),
            // (1,2) + 8u = (5,2) and (1,2) + 4v = (1,3).
            Assert.Equal(new[] { 1.0, 2, 5, 2, 1, 3 }, e[0].Points.SelectMany(p => new[] { p.X, p.Y }));
            Assert.Equal(Path.Combine(folder, "pics/a.png"), e[0].ImageFile);
            // The path gone/b.png does not exist, but b.png lies beside the drawing, and that file
            // is used.
            Assert.Equal(Path.Combine(folder, "b.png"), e[1].ImageFile);
            Assert.Contains("缺少外部图片：" + Path.Combine(folder, "nowhere/c.png"), doc.Messages);
            Assert.Contains("缺少图片定义：D9", doc.Messages);
        }

        /// <summary>
        /// A compound file: the header, the FAT in sector 0, the directory in sector 1 and one
        /// stream from sector 2 on.
        /// </summary>
        private static byte[] OleFile(string name, byte[] content)
        {
            // Rounded up to whole 512-byte sectors: 4096 bytes gives 8, so the file is 512 × 11
            // bytes.
            int sectors = (content.Length + 511) / 512;
            byte[] file = new byte[512 * (3 + sectors)];
            new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 }.CopyTo(file, 0);
            // Sector shift 9 makes sectors 2^9 = 512 bytes, and offset 48 puts the directory in
            // sector 1.
            BitConverter.GetBytes((ushort)9).CopyTo(file, 30);
            BitConverter.GetBytes(1).CopyTo(file, 48);
            BitConverter.GetBytes(0xfffffffe).CopyTo(file, 68);
            // The FAT sits in sector 0; the other 108 slots are marked unused.
            for (int i = 0; i < 109; i++)
                BitConverter.GetBytes(i == 0 ? 0 : 0xffffffff).CopyTo(file, 76 + i * 4);
            for (int i = 0; i < 128; i++)
            {
                // Sector 0 is marked as the FAT, sector 1 ends at once, and each stream sector
                // points to the next; with 8 sectors, 2→3→…→9, and 9 ends the chain.
                uint next = i == 0 ? 0xfffffffd : i == 1 || i == sectors + 1 ? 0xfffffffe : i <= sectors ? (uint)i + 1 : 0xffffffff;
                BitConverter.GetBytes(next).CopyTo(file, 512 + i * 4);
            }
            // The stream is the second directory entry (128 bytes in), its name in UTF-16 with a
            // length that counts the terminator, type 2, starting sector 2 and its size.
            int entry = 1024 + 128;
            Encoding.Unicode.GetBytes(name).CopyTo(file, entry);
            BitConverter.GetBytes((ushort)(name.Length * 2 + 2)).CopyTo(file, entry + 64);
            file[entry + 66] = 2;
            BitConverter.GetBytes(2).CopyTo(file, entry + 116);
            BitConverter.GetBytes((long)content.Length).CopyTo(file, entry + 120);
            content.CopyTo(file, 1536);
            return file;
        }

        [Fact]
        public void Ole2FramesAreDecodedFromTheirPresentationDib()
        {
            // A 4x2 24-bit DIB after a 20-byte presentation header; its first stored pixel (bottom left) is red.
            byte[] presentation = new byte[4096];
            // A 40-byte bitmap header, 4 wide and 2 high, with 1 plane and 24 bits per pixel
            // packed into one int, no compression.
            int[] header = { 40, 4, 2, 1 | 24 << 16, 0 };
            for (int i = 0; i < header.Length; i++)
                BitConverter.GetBytes(header[i]).CopyTo(presentation, 20 + i * 4);
            // Pixel data begins at 20 + 40; byte 2 of the first pixel is red in BGR order, and
            // rows of 12 bytes need no padding.
            presentation[20 + 40 + 2] = 255;
            byte[] data = new byte[] { 0x55, 0x00, 0x01, 0x02 }.Concat(OleFile("\u0002OlePres000", presentation)).ToArray();
            // The bytes are written as hex without dashes in group 310, which the importer reads
            // back into ImageData.
            string hex = BitConverter.ToString(data).Replace("-", "");
            CadDocument doc = Load(Entities()
                .Add("OLE2FRAME", 70, 2, 3, "Paintbrush Picture", 10, 0, 20, 10, 11, 20, 21, 0, 71, 2, 72, 0, 90, data.Length, 310, hex)
                .Add("OLE2FRAME", 70, 2, 10, 0, 20, 10, 11, 20, 21, 0, 310, "00FF")
                .EndSection());
            // The second frame holds two bytes with no compound storage, so it gives no entity and
            // leaves a message.
            CadEntity e = doc.Entities.Single();
            Assert.Equal("IMAGE", e.EntityType);
            // Corners (0,10) and (20,0) give the image origin (0,0), the u end (20,0) and the v
            // end (0,10).
            Assert.Equal(new[] { 0.0, 0, 20, 0, 0, 10 }, e.Points.SelectMany(p => new[] { p.X, p.Y }));
            Assert.Equal(new KeyValuePair<int, string>(0, "OLE2FRAME"), e.RawCodes[0]);
            using (Bitmap image = OleImageDecoder.FromPackedDib(e.ImageData))
            {
                Assert.Equal(new Size(4, 2), image.Size);
                // Bitmap rows are stored bottom up, so the first stored pixel is the bottom left,
                // (0,1).
                Assert.Equal(Color.Red.ToArgb(), image.GetPixel(0, 1).ToArgb());
            }
            Assert.Contains("WMF OLE image unavailable: OLE 中没有复合存储", doc.Messages);
        }

        [Fact]
        public void ViewportsMapModelEntitiesIntoTheirLayoutClippedByTheirFrame()
        {
            // The block record B2 links *Paper_Space0 to layout P2, whose second group 1, after
            // the AcDbLayout marker, names it Sheet2.
            Dxf dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "BLOCK_RECORD").Add("BLOCK_RECORD", 5, "B2", 2, "*Paper_Space0", 340, "P2").Add("ENDTAB")
                .Add("TABLE", 2, "LAYER")
                .Add("LAYER", 5, "L1", 2, "SHOWN", 70, 0, 62, 1)
                .Add("LAYER", 5, "L2", 2, "VPFROZEN", 70, 0, 62, 2)
                .Add("LAYER", 5, "L3", 2, "FROZEN", 70, 1, 62, 3)
                .Add("LAYER", 5, "L4", 2, "OFF", 70, 0, 62, -4)
                .Add("ENDTAB").EndSection()
                .Section("ENTITIES")
                .Add("LINE", 8, "SHOWN", 10, 0, 20, 0, 11, 5, 21, 0)
                .Add("LINE", 8, "VPFROZEN", 10, 0, 20, 1, 11, 5, 21, 1)
                .Add("LINE", 8, "SHOWN", 10, 1000, 20, 0, 11, 1001, 21, 0)
                .Add("LINE", 8, "FROZEN", 10, 0, 20, 2, 11, 1, 21, 2)
                .Add("VIEWPORT", 67, 1, 410, "Layout1", 10, 100, 20, 100, 40, 1000, 41, 1000, 45, 1000, 69, 1, 68, 1)
                .Add("VIEWPORT", 67, 1, 410, "Layout1", 10, 100, 20, 100, 40, 100, 41, 50, 12, 0, 22, 0, 17, 0, 27, 0, 45, 25, 69, 2, 68, 1, 90, 0, 331, "L2")
                .Add("LINE", 67, 1, 410, "Layout1", 8, "SHOWN", 10, 0, 20, 0, 11, 10, 21, 10)
                .Add("LINE", 330, "B2", 10, 0, 20, 0, 11, 10, 21, 10)
                .EndSection()
                .Section("OBJECTS").Add("LAYOUT", 5, "P2", 100, "AcDbPlotSettings", 1, "", 100, "AcDbLayout", 1, "Sheet2").EndSection();
            // The second viewport has view centre (0,0) and freezes layer L2 for itself; the line
            // at x 1000 lands outside its frame.
            CadDocument doc = Load(dxf);
            // A space is named by the entity's 410, else by its owner's block record and layout.
            Assert.Equal(new[] { "Model", "Layout1", "Sheet2" }, doc.Layouts);
            Assert.Equal("Model", doc.CurrentSpace);
            // All four model lines stay in Model, besides any copies mapped into Layout1.
            Assert.Equal(4, doc.Entities.Count(x => x.LayoutName == "Model"));
            List<CadEntity> layout = doc.Entities.Where(x => x.LayoutName == "Layout1").ToList();
            // In Layout1 there are the SHOWN line and the globally frozen line mapped through the
            // viewport, then the paper-space line; the VPFROZEN line and the far line are not
            // mapped.
            Assert.Equal(new[] { "SHOWN", "FROZEN", "SHOWN" }, layout.Select(x => x.Layer));
            // Viewport height 50 over view height 25 doubles the model about the viewport centre.
            Near(100, 100, layout[0].Points[0]);
            Near(110, 100, layout[0].Points[1]);
            CadRect frame = layout[0].Clips.Single().Bounds;
            // The frame is 100 wide and 50 high about (100,100): x 50–150, y 75–125.
            Assert.Equal(new[] { 50.0, 75, 150, 125 }, new[] { frame.Left, frame.Top, frame.Right, frame.Bottom });
            Assert.Empty(layout[2].Clips);
            Assert.False(doc.Layers["FROZEN"].Visible);
            Assert.False(doc.Layers["OFF"].Visible);
            // A negative colour marks the layer off; it becomes not visible and keeps the index 4.
            Assert.Equal(4, doc.Layers["OFF"].ColorIndex);
            Assert.True(doc.Layers["SHOWN"].Visible);
            // Ids run from 1 in entity order, with the mapped viewport copies included.
            Assert.Equal(Enumerable.Range(1, doc.Entities.Count), doc.Entities.Select(x => x.Id));
        }
    }
}
