using System;
using System.Collections.Generic;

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
        public static HatchStrokes Generate(CadEntity entity, CadRect area, double scale, int budget)
        {
            return new HatchStrokes();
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
    }
}
