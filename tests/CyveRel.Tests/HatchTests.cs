/*
 * Tests HatchGenerator on hatch entities built in code. It covers pattern lines clipped to the
 * boundary loops and to a view rectangle, islands under the even-odd rule, and dash patterns. It
 * also covers coarsening at small pixel scales and the segment budget that makes Generate throw. A
 * last test loads patterned hatches from DXF and checks how RenderCache prepares them.
 * HatchStrokes.Segments is a flat list that Pairs reads two points at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CyveRel.Tests
{
    public class HatchTests
    {
        private static List<CadPoint> Square(double x, double y, double size)
        {
            // The corners run counterclockwise from (x, y).
            return new List<CadPoint> { new CadPoint(x, y), new CadPoint(x + size, y), new CadPoint(x + size, y + size), new CadPoint(x, y + size) };
        }

        /// <summary>A hatch over the loops with one family of lines at the angle (degrees), spacing apart.</summary>
        private static CadEntity Hatched(double angle, double spacing, double[] dashes, params List<CadPoint>[] loops)
        {
            double a = angle * Math.PI / 180;
            CadPoint d = new CadPoint(Math.Cos(a), Math.Sin(a));
            CadEntity e = new CadEntity { EntityType = "HATCH", HatchPattern = "TEST", Loops = loops.ToList() };
            // Offset is the direction turned 90° counterclockwise and scaled by spacing; for
            // example, angle 0 with spacing 1 gives direction (1,0) and offset (0,1), so the lines
            // lie at y = 0, 1, 2 and so on.
            e.PatternLines.Add(new Hatch { Origin = new CadPoint(0, 0), Direction = d, Offset = new CadPoint(-d.Y * spacing, d.X * spacing), Dashes = dashes });
            return e;
        }

        private static IEnumerable<CadPoint[]> Pairs(HatchStrokes strokes)
        {
            // Consecutive points form one segment; an odd trailing point would be skipped.
            for (int i = 0; i + 1 < strokes.Segments.Count; i += 2)
                yield return new[] { strokes.Segments[i], strokes.Segments[i + 1] };
        }

        private static CadPoint Middle(CadPoint[] s)
        {
            return new CadPoint((s[0].X + s[1].X) / 2, (s[0].Y + s[1].Y) / 2);
        }

        private static bool Within(CadPoint p, double x0, double y0, double x1, double y1)
        {
            // The tolerance lets endpoints that land on the boundary pass despite rounding.
            const double eps = 1e-9;
            return p.X >= x0 - eps && p.X <= x1 + eps && p.Y >= y0 - eps && p.Y <= y1 + eps;
        }

        [Fact]
        public void LinesAt45DegreesFillTheSquareOnlyAndStopAtTheArea()
        {
            CadEntity e = Hatched(45, 1, new double[0], Square(0, 0, 10));
            // The arguments are the entity, the view area, the scale in pixels per unit, and the
            // segment budget; at scale 0 the output keeps full detail.
            HatchStrokes strokes = HatchGenerator.Generate(e, new CadRect(-50, -50, 100, 100), 0, 30000);

            Assert.Empty(strokes.Dots);
            Assert.True(strokes.Segments.Count > 20);
            Assert.All(strokes.Segments, p => Assert.True(Within(p, 0, 0, 10, 10)));
            // At 45° each segment rises as far as it runs, so dy equals dx.
            Assert.All(Pairs(strokes), s => Assert.Equal(s[1].Y - s[0].Y, s[1].X - s[0].X, 9));
            // Lines one unit apart over an area of 100 add up to about 100 units.
            double length = Pairs(strokes).Sum(s => CadEntity.Distance(s[0], s[1]));
            // The square's area is 100 and the lines are 1 apart, so about 100 units of line; the
            // range allows for clipping at the corners.
            Assert.InRange(length, 90, 110);

            HatchStrokes part = HatchGenerator.Generate(e, new CadRect(0, 0, 5, 5), 0, 30000);
            Assert.NotEmpty(part.Segments);
            Assert.All(part.Segments, p => Assert.True(Within(p, 0, 0, 5, 5)));
        }

        [Fact]
        public void AnIslandStaysEmptyAndFillContainsFollowsTheEvenOddRule()
        {
            CadEntity e = Hatched(0, 1, new double[0], Square(0, 0, 10), Square(3, 3, 4));
            HatchStrokes strokes = HatchGenerator.Generate(e, new CadRect(0, 0, 10, 10), 0, 30000);

            Assert.All(Pairs(strokes), s => Assert.False(Within(Middle(s), 3 + 1e-6, 3 + 1e-6, 7 - 1e-6, 7 - 1e-6)));
            // The line at y = 5 runs on both sides of the island.
            var across = Pairs(strokes).Where(s => Math.Abs(s[0].Y - 5) < 1e-9).Select(s => Math.Min(s[0].X, s[1].X)).OrderBy(x => x).ToArray();
            // Along y = 5 the outer square spans 0..10 and the island removes 3..7, which leaves
            // segments starting at x = 0 and x = 7.
            Assert.Equal(new[] { 0.0, 7.0 }, across.Select(x => Math.Round(x, 9)).ToArray());
            // The line y = 1 runs below the island, so it crosses the full width of 10.
            Assert.Contains(Pairs(strokes), s => Math.Abs(s[0].Y - 1) < 1e-9 && Math.Abs(Math.Abs(s[1].X - s[0].X) - 10) < 1e-9);

            Assert.True(HatchGenerator.FillContains(e, new CadPoint(1, 1)));
            // (5,5) lies inside both loops: two crossings is even, so the point is unfilled. (1,1)
            // lies inside one loop, and (20,5) in none.
            Assert.False(HatchGenerator.FillContains(e, new CadPoint(5, 5)));
            Assert.False(HatchGenerator.FillContains(e, new CadPoint(20, 5)));
        }

        [Fact]
        public void DashesGiveDashesAndDotsThatMergeAtACoarseScale()
        {
            // Dash 2, gap 1, dot, gap 1 along horizontal lines y = 0 .. 9.
            CadEntity e = Hatched(0, 1, new[] { 2.0, -1, 0, -1 }, Square(0, 0, 10));
            HatchStrokes strokes = HatchGenerator.Generate(e, new CadRect(0, 0, 10, 10), 0, 30000);

            // The period is 2 + 1 + 0 + 1 = 4 units; each 10-unit row gets dashes at 0..2, 4..6
            // and 8..10 and dots at 3 and 7, so 10 rows give 30 dashes and 20 dots.
            Assert.Equal(30, strokes.Segments.Count / 2);
            Assert.Equal(20, strokes.Dots.Count);
            Assert.All(strokes.Dots, p => Assert.Contains(Math.Round(p.X, 9), new[] { 3.0, 7.0 }));
            Assert.All(Pairs(strokes), s => Assert.Equal(2, Math.Abs(s[1].X - s[0].X), 9));

            // At half a pixel per unit the period of 4 units is 2 pixels: solid lines, every 8th line.
            HatchStrokes coarse = HatchGenerator.Generate(e, new CadRect(0, 0, 10, 10), 0.5, 30000);
            Assert.Empty(coarse.Dots);
            // Only the rows y = 0 and y = 8 remain, and each runs the full width as one solid
            // line.
            Assert.Equal(new[] { 0.0, 8.0 }, Pairs(coarse).Select(s => Math.Round(s[0].Y, 9)).ToArray());
            Assert.All(Pairs(coarse), s => Assert.Equal(10, Math.Abs(s[1].X - s[0].X), 9));
        }

        [Fact]
        public void ATinyOffsetOverALargeAreaThrowsPastTheBudgetUntilTheScaleIsSmall()
        {
            CadEntity e = Hatched(45, 0.01, new double[0], Square(0, 0, 1000));
            CadRect area = new CadRect(0, 0, 1000, 1000);

            Assert.Throws<InvalidOperationException>(() => HatchGenerator.Generate(e, area, 0, 30000));
            // At scale 0 no thinning happens, and at scale 1000 the lines are 10 pixels apart, so
            // every line is still kept and the budget overflows.
            Assert.Throws<InvalidOperationException>(() => HatchGenerator.Generate(e, area, 1000, 30000));
            HatchStrokes fine = HatchGenerator.Generate(e, area, 1, 30000);
            HatchStrokes coarse = HatchGenerator.Generate(e, area, 0.5, 30000);
            Assert.InRange(fine.Segments.Count / 2, 1, 30000);
            // The smaller scale thins the family further, so coarse has fewer points than fine.
            Assert.InRange(coarse.Segments.Count, 1, fine.Segments.Count - 1);

            // The GL view asks each frame at its own scale, with no retry: a dense dashed family
            // over a 1100 x 750 pixel view stays within the budget at every zoom.
            CadEntity dashed = Hatched(45, 3.11, new[] { 3.175, -1.5875 }, Square(0, 0, 1000000));
            foreach (double zoom in new[] { 0.9, 1.0, 1.3, 1.35, 2.0 })
                HatchGenerator.Generate(dashed, new CadRect(500000, 500000, 1100 / zoom, 750 / zoom), zoom, 30000);
        }

        private static object[] HatchGroups(string pattern, double size)
        {
            // These are DXF hatch codes: 2 is the pattern name, 70 = 0 means not solid, one loop,
            // 92 = 2 means a polyline boundary without bulges (72 = 0), closed (73 = 1), with 4
            // vertices.
            var pairs = new List<object> { 8, "0", 2, pattern, 70, 0, 71, 0, 91, 1, 92, 2, 72, 0, 73, 1, 93, 4 };
            foreach (CadPoint p in Square(0, 0, size))
                pairs.AddRange(new object[] { 10, p.X, 20, p.Y });
            pairs.AddRange(new object[] { 97, 0, 75, 0, 76, 1, 52, 0.0, 41, 1.0, 77, 0, 78, 1, 53, 45.0, 43, 0.0, 44, 0.0, 45, -2.2, 46, 2.2, 79, 0, 98, 0 });
            return pairs.ToArray();
        }

        [Fact]
        public void APatternedHatchFromDxfIsPreparedAsAPathOrDynamicWhenHuge()
        {
            string path = new Dxf().Section("ENTITIES")
                .Add("HATCH", HatchGroups("ANSI31", 100))
                .Add("HATCH", HatchGroups("HUGE", 1000000))
                .EndSection().Save(Dxf.TempFolder());
            CadDocument document = CadDocument.Load(path);

            using (Viewport viewport = new Viewport { Document = document })
            {
                RenderCache.EntityRecord small = viewport.Prepared.Records.Single(r => r.Entity.HatchPattern == "ANSI31");
                Assert.False(small.DynamicPattern);
                Assert.NotNull(small.Path);
                // The 100-unit square with lines about 3.11 apart gives about 45 lines, each with
                // two endpoints.
                Assert.True(small.Path.PointCount > 40);
                var box = small.Path.GetBounds();
                // Path coordinates are relative to PathOrigin, so adding it back gives drawing
                // coordinates; RectangleF.Bottom is the largest Y, which must stay within the
                // square.
                Assert.InRange(box.Left + small.PathOrigin.X, -1e-3, 100);
                Assert.InRange(box.Bottom + small.PathOrigin.Y, 0, 100 + 1e-3);

                // At 1,000,000 units the hatch gets no path and is marked DynamicPattern instead.
                Assert.True(viewport.Prepared.Records.Single(r => r.Entity.HatchPattern == "HUGE").DynamicPattern);
            }
        }
    }
}
