using System;
using System.Collections.Generic;
using System.Linq;

namespace CyveRel
{
    /// <summary>
    /// Pattern strokes of a hatch: line segments in start/end pairs, and dots.
    /// </summary>
    public sealed class HatchStrokes
    {
        public List<CadPoint> Segments = new List<CadPoint>();
        public List<CadPoint> Dots = new List<CadPoint>();
    }

    /// <summary>
    /// Generates the pattern lines of a hatch inside its boundary loops.
    /// </summary>
    public static class HatchGenerator
    {
        /// <summary>
        /// Lines and dashes closer than this many pixels cannot be told apart.
        /// </summary>
        private const double MinPixels = 4;

        /// <summary>
        /// Pattern strokes of every line family inside the boundary loops (even-odd) and the area.
        /// A positive scale (pixels per unit) draws only every n-th line where lines would lie
        /// closer than MinPixels, and dashes whose period is that fine, or that would need more
        /// strokes than the budget in the area, as a solid line; zero is full detail. More segments
        /// and dots than the budget throw InvalidOperationException.
        /// </summary>
        public static HatchStrokes Generate(CadEntity entity, CadRect area, double scale, int budget)
        {
            HatchStrokes strokes = new HatchStrokes();
            foreach (Hatch line in entity.PatternLines)
            {
                CadPoint o = line.Origin, d = line.Direction;
                CadPoint n = new CadPoint(-d.Y, d.X);
                // Each next line lies spacing further along n and starts its dashes shift further along d.
                double spacing = Dot(line.Offset, n), shift = Dot(line.Offset, d);
                if (spacing == 0)
                    continue;
                double period = line.Dashes.Sum(x => Math.Abs(x));
                bool solid = line.Dashes.Length == 0 || period == 0 || scale > 0 && period * scale < MinPixels;
                long every = scale > 0 ? Math.Max(1, (long)Math.Ceiling(MinPixels / (Math.Abs(spacing) * scale))) : 1;

                // Boundary edges in line coordinates: u along d, v along n, both from the origin.
                List<double[]> edges = new List<double[]>();
                double low = double.MaxValue, high = double.MinValue;
                foreach (List<CadPoint> loop in entity.Loops)
                {
                    for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                    {
                        CadPoint a = Sub(loop[j], o), b = Sub(loop[i], o);
                        edges.Add(new[] { Dot(a, d), Dot(a, n), Dot(b, d), Dot(b, n) });
                        low = Math.Min(low, Dot(b, n));
                        high = Math.Max(high, Dot(b, n));
                    }
                }
                double areaLow = double.MaxValue, areaHigh = double.MinValue, alongLow = double.MaxValue, alongHigh = double.MinValue;
                foreach (CadPoint corner in new[] { new CadPoint(area.Left, area.Top), new CadPoint(area.Right, area.Top), new CadPoint(area.Left, area.Bottom), new CadPoint(area.Right, area.Bottom) })
                {
                    areaLow = Math.Min(areaLow, Dot(Sub(corner, o), n));
                    areaHigh = Math.Max(areaHigh, Dot(Sub(corner, o), n));
                    alongLow = Math.Min(alongLow, Dot(Sub(corner, o), d));
                    alongHigh = Math.Max(alongHigh, Dot(Sub(corner, o), d));
                }
                low = Math.Max(low, areaLow);
                high = Math.Min(high, areaHigh);
                if (low > high)
                    continue;
                // Lines kept at a coarse scale are the multiples of every, so they stay put while panning.
                long first = (long)Math.Ceiling(Math.Min(low / spacing, high / spacing) / every) * every;
                long last = (long)Math.Floor(Math.Max(low / spacing, high / spacing));
                // At a view scale, dashes that would need more strokes in the area than the budget
                // are too fine to draw there one by one, so the family is drawn solid.
                if (!solid && scale > 0)
                    solid = ((last - first) / every + 1) * (alongHigh - alongLow) / period * line.Dashes.Count(x => x >= 0) > budget;
                for (long k = first; k <= last; k += every)
                {
                    double v = k * spacing;
                    List<double> cuts = new List<double>();
                    foreach (double[] e in edges)
                    {
                        if ((e[1] > v) != (e[3] > v))
                            cuts.Add(e[0] + (v - e[1]) * (e[2] - e[0]) / (e[3] - e[1]));
                    }
                    cuts.Sort();
                    double from, to;
                    if (!AreaSpan(area, o, d, n, v, out from, out to))
                        continue;
                    for (int c = 0; c + 1 < cuts.Count; c += 2)
                    {
                        double ua = Math.Max(cuts[c], from), ub = Math.Min(cuts[c + 1], to);
                        if (ua >= ub)
                            continue;
                        if (solid)
                        {
                            AddSegment(strokes, o, d, n, v, ua, ub, budget);
                            continue;
                        }
                        double start = k * shift;
                        double t = start + Math.Floor((ua - start) / period) * period;
                        for (int i = 0; t <= ub; i = (i + 1) % line.Dashes.Length)
                        {
                            double dash = line.Dashes[i];
                            if (dash > 0 && Math.Max(t, ua) < Math.Min(t + dash, ub))
                                AddSegment(strokes, o, d, n, v, Math.Max(t, ua), Math.Min(t + dash, ub), budget);
                            else if (dash == 0 && t >= ua)
                            {
                                strokes.Dots.Add(At(o, d, n, v, t));
                                CheckBudget(strokes, budget);
                            }
                            t += Math.Abs(dash);
                        }
                    }
                }
            }
            return strokes;
        }

        /// <summary>
        /// Even-odd test of the point against all boundary loops.
        /// </summary>
        public static bool FillContains(CadEntity entity, CadPoint p)
        {
            bool inside = false;
            foreach (List<CadPoint> loop in entity.Loops)
            {
                if (ClipBoundary.Inside(loop, p))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The part of the line at v whose u lies inside the area rectangle.
        /// </summary>
        private static bool AreaSpan(CadRect area, CadPoint o, CadPoint d, CadPoint n, double v, out double from, out double to)
        {
            from = double.MinValue;
            to = double.MaxValue;
            double[] start = { o.X + v * n.X, o.Y + v * n.Y };
            double[] step = { d.X, d.Y };
            double[] min = { area.Left, area.Top };
            double[] max = { area.Right, area.Bottom };
            for (int axis = 0; axis < 2; axis++)
            {
                if (step[axis] == 0)
                {
                    if (start[axis] < min[axis] || start[axis] > max[axis])
                        return false;
                    continue;
                }
                double a = (min[axis] - start[axis]) / step[axis], b = (max[axis] - start[axis]) / step[axis];
                from = Math.Max(from, Math.Min(a, b));
                to = Math.Min(to, Math.Max(a, b));
            }
            return from <= to;
        }

        private static void AddSegment(HatchStrokes strokes, CadPoint o, CadPoint d, CadPoint n, double v, double from, double to, int budget)
        {
            strokes.Segments.Add(At(o, d, n, v, from));
            strokes.Segments.Add(At(o, d, n, v, to));
            CheckBudget(strokes, budget);
        }

        private static void CheckBudget(HatchStrokes strokes, int budget)
        {
            if (strokes.Segments.Count / 2 + strokes.Dots.Count > budget)
                throw new InvalidOperationException("Hatch pattern exceeds " + budget + " strokes.");
        }

        private static CadPoint At(CadPoint o, CadPoint d, CadPoint n, double v, double u)
        {
            return new CadPoint(o.X + u * d.X + v * n.X, o.Y + u * d.Y + v * n.Y);
        }

        private static CadPoint Sub(CadPoint a, CadPoint b)
        {
            return new CadPoint(a.X - b.X, a.Y - b.Y);
        }

        private static double Dot(CadPoint a, CadPoint b)
        {
            return a.X * b.X + a.Y * b.Y;
        }
    }
}
