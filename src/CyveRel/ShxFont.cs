using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyveRel
{
    /// <summary>
    /// A compiled SHX shape font: a regular shape font, a big font (double-byte codes) or a
    /// unicode font. Glyphs are drawn from the shape bytes when first asked for.
    /// </summary>
    public sealed class ShxFont
    {
        public string FontName = "";
        /// <summary>
        /// Font units to one text height.
        /// </summary>
        public double UnitsPerEm = 1;
        private readonly Dictionary<int, ShxGlyph> _glyphs = new Dictionary<int, ShxGlyph>();
        private readonly Dictionary<int, byte[]> _shapes = new Dictionary<int, byte[]>();
        /// <summary>
        /// A big font's ranges of lead bytes that start a double-byte code.
        /// </summary>
        private readonly List<int[]> _escapes = new List<int[]>();
        private bool _big, _unicode;
        /// <summary>
        /// The character width of an extended big font, which scales its primitives across.
        /// </summary>
        private double _cellWidth = 1;

        /// <summary>
        /// The 16 directions of a vector byte, drawn to the unit square.
        /// </summary>
        private static readonly double[] DirX = { 1, 1, 1, .5, 0, -.5, -1, -1, -1, -1, -1, -.5, 0, .5, 1, 1 };
        private static readonly double[] DirY = { 0, .5, 1, 1, 1, 1, 1, .5, 0, -.5, -1, -1, -1, -1, -1, -.5 };

        /// <summary>
        /// Reads a compiled .shx file; null when it is not an SHX font.
        /// </summary>
        public static ShxFont Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int end = Array.IndexOf(data, (byte)0x1A);
            string header = end < 0 ? "" : Encoding.ASCII.GetString(data, 0, end);
            ShxFont font = new ShxFont { FontName = Path.GetFileNameWithoutExtension(path) };
            using (BinaryReader r = new BinaryReader(new MemoryStream(data, end + 1, data.Length - end - 1)))
            {
                if (header.StartsWith("AutoCAD-86 shapes", StringComparison.Ordinal))
                {
                    // The count, then each shape's number and length; the shapes follow in the
                    // same order.
                    r.ReadUInt32(); // first and last shape number
                    int count = r.ReadUInt16();
                    int[] codes = new int[count], lengths = new int[count];
                    for (int n = 0; n < count; n++)
                    {
                        codes[n] = r.ReadUInt16();
                        lengths[n] = r.ReadUInt16();
                    }
                    for (int n = 0; n < count; n++)
                        font.Add(codes[n], r.ReadBytes(lengths[n]));
                }
                else if (header.StartsWith("AutoCAD-86 bigfont", StringComparison.Ordinal))
                {
                    // The index gives each shape's number, length and offset in the file.
                    font._big = true;
                    r.ReadUInt16(); // a length, not needed
                    int count = r.ReadUInt16(), ranges = r.ReadUInt16();
                    for (int n = 0; n < ranges; n++)
                        font._escapes.Add(new int[] { r.ReadUInt16(), r.ReadUInt16() });
                    for (int n = 0; n < count; n++)
                    {
                        int code = r.ReadUInt16(), length = r.ReadUInt16();
                        long offset = r.ReadUInt32();
                        byte[] bytes = new byte[length];
                        Array.Copy(data, offset, bytes, 0, length);
                        font.Add(code, bytes);
                    }
                }
                else if (header.StartsWith("AutoCAD-86 unifont", StringComparison.Ordinal))
                {
                    // The count includes the font information, which comes first.
                    font._unicode = true;
                    long count = r.ReadUInt32();
                    font.Add(0, r.ReadBytes(r.ReadUInt16()));
                    for (long n = 1; n < count; n++)
                    {
                        int code = r.ReadUInt16();
                        font.Add(code, r.ReadBytes(r.ReadUInt16()));
                    }
                }
                else
                {
                    return null;
                }
            }
            return font;
        }

        /// <summary>
        /// Null when the font has no shape for the character.
        /// </summary>
        public ShxGlyph GetGlyph(char ch)
        {
            ShxGlyph glyph;
            if (_glyphs.TryGetValue(ch, out glyph))
                return glyph;
            byte[] shape;
            if (_shapes.TryGetValue(Code(ch), out shape))
            {
                glyph = new ShxGlyph();
                Pen pen = new Pen(glyph.Contours);
                Draw(shape, pen, 0);
                pen.Jump(pen.X, pen.Y); // ends the last polyline
                glyph.Advance = pen.X;
            }
            _glyphs[ch] = glyph;
            return glyph;
        }

        /// <summary>
        /// A shape's bytes start with its name; shape 0 holds the font's name, then its height
        /// above the baseline, the depth below it and the modes (a big font: height, 0, modes,
        /// width).
        /// </summary>
        private void Add(int code, byte[] bytes)
        {
            int name = Array.IndexOf(bytes, (byte)0);
            if (name < 0)
                return;
            byte[] spec = bytes.Skip(name + 1).ToArray();
            if (code != 0)
            {
                _shapes[code] = spec;
                return;
            }
            if (name > 0)
                FontName = Encoding.ASCII.GetString(bytes, 0, name);
            if (spec.Length > 0 && spec[0] > 0)
                UnitsPerEm = spec[0];
            _cellWidth = _big && spec.Length > 4 && spec[3] > 0 ? spec[3] : UnitsPerEm;
        }

        /// <summary>
        /// The shape number of a character: its own code, but in a big font a character above
        /// 127 is looked up by its double-byte code (code page 936) when the lead byte is one of
        /// the font's escape codes.
        /// </summary>
        private int Code(char ch)
        {
            if (!_big || ch < 128)
                return ch;
            byte[] b = Encoding.GetEncoding(936).GetBytes(ch.ToString());
            return b.Length == 2 && _escapes.Any(e => b[0] >= e[0] && b[0] <= e[1]) ? b[0] << 8 | b[1] : -1;
        }

        private static int U(byte[] s, ref int i)
        {
            return i < s.Length ? s[i++] : 0;
        }

        private static int S(byte[] s, ref int i)
        {
            return (sbyte)U(s, ref i);
        }

        /// <summary>
        /// Runs the shape bytes. A vector byte holds a length (high nibble) and a direction (low
        /// nibble); a zero length makes the low nibble a special code. Code 14 makes the next
        /// command apply only to vertical text, so here it is read but not applied. An unknown
        /// code, or the end of the bytes, ends the shape.
        /// </summary>
        private void Draw(byte[] s, Pen p, int depth)
        {
            int i = 0;
            bool skip = false;
            while (i < s.Length)
            {
                bool apply = !skip;
                skip = false;
                int c = s[i++];
                if (c > 15)
                {
                    if (apply)
                        p.Move(DirX[c & 15] * (c >> 4), DirY[c & 15] * (c >> 4));
                    continue;
                }
                switch (c)
                {
                    case 1:
                        if (apply) p.Down = true;
                        break;
                    case 2:
                        if (apply) { p.Down = false; p.Jump(p.X, p.Y); }
                        break;
                    case 3:
                    case 4:
                        int factor = U(s, ref i);
                        if (apply && factor > 0)
                        {
                            double f = c == 3 ? 1.0 / factor : factor;
                            p.ScaleX *= f;
                            p.ScaleY *= f;
                        }
                        break;
                    case 5:
                        if (apply) p.Saved.Push(new CadPoint(p.X, p.Y));
                        break;
                    case 6:
                        if (apply && p.Saved.Count > 0) { CadPoint q = p.Saved.Pop(); p.Jump(q.X, q.Y); }
                        break;
                    case 7:
                        Subshape(s, ref i, p, depth, apply);
                        break;
                    case 8:
                    case 9:
                        do
                        {
                            int dx = S(s, ref i), dy = S(s, ref i);
                            if (c == 9 && dx == 0 && dy == 0)
                                break;
                            if (apply) p.Move(dx, dy);
                        } while (c == 9);
                        break;
                    case 10:
                    case 11:
                        // An octant arc gives the radius and the start octant and count (the sign
                        // bit for clockwise); a fractional arc adds offsets of 1/256 octant at
                        // both ends and a high radius byte.
                        int startOffset = c == 11 ? U(s, ref i) : 0, endOffset = c == 11 ? U(s, ref i) : 0;
                        int radius = c == 11 ? U(s, ref i) << 8 : 0;
                        radius += U(s, ref i);
                        int sc = U(s, ref i), sign = (sc & 0x80) != 0 ? -1 : 1, count = sc & 7;
                        if (count == 0) count = 8;
                        double start = (sc >> 4 & 7) + sign * startOffset / 256.0;
                        double sweep = sign * (count - (endOffset != 0 ? 1 : 0) + (endOffset - startOffset) / 256.0);
                        if (apply) p.Arc(radius, start * Math.PI / 4, sweep * Math.PI / 4);
                        break;
                    case 12:
                    case 13:
                        do
                        {
                            int dx = S(s, ref i), dy = S(s, ref i);
                            if (c == 13 && dx == 0 && dy == 0)
                                break;
                            int bulge = S(s, ref i);
                            if (apply) p.Bulge(dx, dy, bulge / 127.0);
                        } while (c == 13);
                        break;
                    case 14:
                        skip = true;
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Code 7 draws another shape of the font where the pen is. Its number is one byte, two in
        /// a unicode font; in a big font a 0 byte is followed by two number bytes, the origin, and
        /// the width and height the primitive is scaled to (from the font's character cell). The
        /// pen returns to where it was after such a primitive.
        /// </summary>
        private void Subshape(byte[] s, ref int i, Pen p, int depth, bool apply)
        {
            int code = _unicode ? U(s, ref i) << 8 : 0;
            code += U(s, ref i);
            bool extended = _big && code == 0;
            int x = 0, y = 0, width = 0, height = 0;
            if (extended)
            {
                code = U(s, ref i) << 8;
                code += U(s, ref i);
                x = U(s, ref i);
                y = U(s, ref i);
                width = U(s, ref i);
                height = U(s, ref i);
            }
            byte[] shape;
            if (!apply || depth > 8 || !_shapes.TryGetValue(code, out shape))
                return;
            if (!extended)
            {
                Draw(shape, p, depth + 1);
                return;
            }
            double x0 = p.X, y0 = p.Y, scaleX = p.ScaleX, scaleY = p.ScaleY;
            bool down = p.Down;
            p.Jump(x0 + x * scaleX, y0 + y * scaleY);
            p.ScaleX = scaleX * width / _cellWidth;
            p.ScaleY = scaleY * height / UnitsPerEm;
            Draw(shape, p, depth + 1);
            p.Jump(x0, y0);
            p.ScaleX = scaleX;
            p.ScaleY = scaleY;
            p.Down = down;
        }

        /// <summary>
        /// The pen: its place, scale and saved places, and the polylines it draws while down.
        /// </summary>
        private sealed class Pen
        {
            public double X, Y, ScaleX = 1, ScaleY = 1;
            public bool Down;
            public readonly Stack<CadPoint> Saved = new Stack<CadPoint>();
            private readonly List<CadPoint> _line = new List<CadPoint>();
            private readonly List<CadPoint[]> _contours;

            public Pen(List<CadPoint[]> contours)
            {
                _contours = contours;
            }

            /// <summary>
            /// Moves by a vector in shape units, drawing when the pen is down.
            /// </summary>
            public void Move(double dx, double dy)
            {
                To(X + dx * ScaleX, Y + dy * ScaleY);
            }

            /// <summary>
            /// Ends the polyline and moves without drawing.
            /// </summary>
            public void Jump(double x, double y)
            {
                if (_line.Count > 1)
                    _contours.Add(_line.ToArray());
                _line.Clear();
                X = x;
                Y = y;
            }

            /// <summary>
            /// An arc from the pen, of that radius in shape units, from angle start through sweep
            /// (counterclockwise when positive), in steps of at most 10 degrees.
            /// </summary>
            public void Arc(double radius, double start, double sweep)
            {
                double x0 = X, y0 = Y;
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 18)));
                for (int k = 1; k <= steps; k++)
                {
                    double a = start + sweep * k / steps;
                    To(x0 + radius * (Math.Cos(a) - Math.Cos(start)) * ScaleX, y0 + radius * (Math.Sin(a) - Math.Sin(start)) * ScaleY);
                }
            }

            /// <summary>
            /// An arc to the point (dx, dy) away whose bulge is the tangent of a quarter of its
            /// sweep; negative is clockwise, 0 a straight line.
            /// </summary>
            public void Bulge(double dx, double dy, double bulge)
            {
                if (bulge == 0)
                {
                    Move(dx, dy);
                    return;
                }
                double sweep = 4 * Math.Atan(bulge);
                // The centre lies off the chord's midpoint, to the left for a counterclockwise arc.
                double off = 0.5 / Math.Tan(sweep / 2);
                double cx = dx / 2 - dy * off, cy = dy / 2 + dx * off;
                Arc(Math.Sqrt(cx * cx + cy * cy), Math.Atan2(-cy, -cx), sweep);
            }

            private void To(double x, double y)
            {
                if (Down)
                {
                    if (_line.Count == 0)
                        _line.Add(new CadPoint(X, Y));
                    _line.Add(new CadPoint(x, y));
                }
                else
                {
                    Jump(x, y);
                }
                X = x;
                Y = y;
            }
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
