using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace CyveRel
{
    /// <summary>
    /// A text's shape in units of text height: filled paths from TrueType faces, stroked
    /// contours from SHX fonts.
    /// </summary>
    public sealed class TextOutline
    {
        public GraphicsPath Fill;
        public GraphicsPath Stroke;
        public double Width;
        public double Height;
        /// <summary>
        /// False once a glyph was missing from the text's own font.
        /// </summary>
        public bool IsComplete = true;
        public List<CadPoint[]> Contours = new List<CadPoint[]>();
        public CadRect Bounds;
    }

    /// <summary>
    /// Colour strings shared by the render payload: one string instance for each colour.
    /// </summary>
    public static class StyleCatalog
    {
        private static readonly Dictionary<int, string> _colors = new Dictionary<int, string>();

        public static string Intern(System.Drawing.Color color)
        {
            int rgb = CadColorUtil.ToRgb(color);
            lock (_colors)
            {
                string text;
                if (!_colors.TryGetValue(rgb, out text))
                {
                    text = "#" + rgb.ToString("x6");
                    _colors[rgb] = text;
                }
                return text;
            }
        }
    }
}
