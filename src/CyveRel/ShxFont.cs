using System.Collections.Generic;

namespace CyveRel
{
    /// <summary>
    /// A compiled SHX shape font.
    /// </summary>
    public sealed class ShxFont
    {
        public string FontName = "";
        /// <summary>
        /// Font units to one text height.
        /// </summary>
        public double UnitsPerEm = 1;
        private readonly Dictionary<int, ShxGlyph> _glyphs = new Dictionary<int, ShxGlyph>();

        /// <summary>
        /// Null when the font has no shape for the character.
        /// </summary>
        public ShxGlyph GetGlyph(char ch)
        {
            ShxGlyph glyph;
            return _glyphs.TryGetValue(ch, out glyph) ? glyph : null;
        }
    }

    /// <summary>
    /// One shape of an SHX font: its pen-down polylines and advance, in font units.
    /// </summary>
    public sealed class ShxGlyph
    {
        public double Advance;
        public List<CadPoint[]> Contours = new List<CadPoint[]>();
    }
}
