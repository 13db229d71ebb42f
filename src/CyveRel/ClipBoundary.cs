using System.Collections.Generic;
using System.Linq;

namespace CyveRel
{
    /// <summary>
    /// A closed clip outline in world units; what lies outside it is not drawn.
    /// </summary>
    public sealed class ClipBoundary
    {
        public List<CadPoint> Points;
        public CadRect Bounds;

        public ClipBoundary(List<CadPoint> points)
        {
            Points = points;
            Bounds = CadRect.FromPoints(points);
        }

        /// <summary>
        /// Even-odd test against the outline, which is taken as closed.
        /// </summary>
        public bool Contains(CadPoint p)
        {
            if (!Bounds.Contains(p))
                return false;
            return Inside(Points, p);
        }

        public ClipBoundary Offset(double dx, double dy)
        {
            return new ClipBoundary(Points.Select(p => new CadPoint(p.X + dx, p.Y + dy)).ToList());
        }

        /// <summary>
        /// Ray casting to +X: each edge crossed flips the result.
        /// </summary>
        public static bool Inside(IList<CadPoint> loop, CadPoint p)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                CadPoint a = loop[i];
                CadPoint b = loop[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>
    /// One line family of a hatch pattern: lines through Origin along the unit Direction, repeated
    /// every Offset, dashed by Dashes (positive dash, negative gap, zero a dot; empty is solid).
    /// </summary>
    public sealed class Hatch
    {
        public CadPoint Origin;
        public CadPoint Direction;
        public CadPoint Offset;
        public double[] Dashes = new double[0];

        public Hatch Clone()
        {
            Hatch copy = (Hatch)MemberwiseClone();
            copy.Dashes = (double[])Dashes.Clone();
            return copy;
        }
    }

    /// <summary>
    /// Keeps the boundary loops that a hatch island style fills.
    /// </summary>
    public static class HatchIslands
    {
        /// <summary>
        /// Style 0 keeps every loop for even-odd filling, 1 keeps the outermost loops and the
        /// islands directly inside them, 2 keeps only the outermost loops.
        /// </summary>
        public static List<List<CadPoint>> Apply(List<List<CadPoint>> loops, int style)
        {
            if (style == 0 || loops.Count < 2)
                return loops;
            int limit = style == 1 ? 1 : 0;
            List<List<CadPoint>> kept = new List<List<CadPoint>>();
            for (int i = 0; i < loops.Count; i++)
            {
                // The depth of a loop is the number of other loops that hold its first point.
                int depth = 0;
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i != j && loops[i].Count > 0 && ClipBoundary.Inside(loops[j], loops[i][0]))
                        depth++;
                }
                if (depth <= limit)
                    kept.Add(loops[i]);
            }
            return kept;
        }
    }
}
