/*
 * Provides double-precision points and rectangles for bounding-box work, a layer record, and
 * conversion of color codes to System.Drawing colors. CadRect.FromPoints builds the box around a
 * set of CadPoints, and Contains and Inflate then test or grow that box. CadColorUtil.FromAci
 * resolves a color index and an optional packed RGB value, such as the pair a CadLayerInfo holds.
 * It uses the RGB value first, then the inherit codes 256 and 0, and otherwise the index palette
 * in FromAciIndex. No state is shared between the types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel
{
    /// <summary>
    /// 2D point.
    /// </summary>
    public struct CadPoint
    {
        public double X;
        public double Y;

        public CadPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Widens the float coordinates of a PointF to double, so a PointF can be passed wherever a
        /// CadPoint is expected.
        /// </summary>
        public static implicit operator CadPoint(PointF p)
        {
            return new CadPoint(p.X, p.Y);
        }
    }

    /// <summary>
    /// Numeric rectangle for bounds calculations.
    /// </summary>
    public struct CadRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public CadRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double Left
        {
            get { return X; }
        }

        public double Right
        {
            get { return X + Width; }
        }

        public double Top
        {
            get { return Y; }
        }

        public double Bottom
        {
            get { return Y + Height; }
        }

        /// <summary>
        /// Edges count as inside, so a zero-size box built from one point still contains that
        /// point.
        /// </summary>
        public bool Contains(CadPoint p)
        {
            return p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;
        }

        /// <summary>
        /// Moves each side outward by the given amounts, so the width grows by twice x. For
        /// example, (0,0,10,10) inflated by 1,2 becomes (-1,-2,12,14). Negative amounts shrink the
        /// box.
        /// </summary>
        public void Inflate(double x, double y)
        {
            X -= x;
            Y -= y;
            Width += 2 * x;
            Height += 2 * y;
        }

        /// <summary>
        /// With an empty source, the min and max values stay 0, so the result is an all-zero box at
        /// the origin. The first point seeds all four bounds before any comparison is made.
        /// </summary>
        public static CadRect FromPoints(IEnumerable<CadPoint> source)
        {
            bool any = false;
            double minX = 0;
            double minY = 0;
            double maxX = 0;
            double maxY = 0;

            foreach (CadPoint p in source)
            {
                if (!any)
                {
                    minX = maxX = p.X;
                    minY = maxY = p.Y;
                    any = true;
                    continue;
                }

                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            return new CadRect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Indexed version of the overload above, with the same result, including an all-zero box
        /// for an empty list. The compiler chooses it whenever the argument's static type is
        /// List&lt;CadPoint&gt;.
        /// </summary>
        public static CadRect FromPoints(List<CadPoint> source)
        {
            if (source.Count == 0)
                return new CadRect();

            CadPoint p = source[0];
            double minX = p.X;
            double minY = p.Y;
            double maxX = minX;
            double maxY = minY;

            for (int i = 1; i < source.Count; i++)
            {
                p = source[i];
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            return new CadRect(minX, minY, maxX - minX, maxY - minY);
        }
    }

    /// <summary>
    /// Layer metadata.
    /// </summary>
    public sealed class CadLayerInfo
    {
        /// <summary>
        /// All fields are value types or strings, so the shallow copy shares nothing mutable with
        /// the original.
        /// </summary>
        public CadLayerInfo Clone()
        {
            return (CadLayerInfo)MemberwiseClone();
        }

        public string Name = "0";
        public int ColorIndex = 7;
        /// <summary>
        /// A negative value means there is no true color, which makes FromAci fall back to
        /// ColorIndex.
        /// </summary>
        public int TrueColorRgb = -1;
        public bool Visible = true;
    }

    /// <summary>
    /// Color conversion helpers.
    /// </summary>
    public static class CadColorUtil
    {
        public static Color FromAci(int index, int rgb, Color layer, Color block)
        {
            // Unpacks a 0xRRGGBB integer. Bits above 24 are masked off, and the alpha is always
            // opaque.
            if (rgb >= 0)
                return Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            if (index == 256)
                return layer;
            if (index == 0)
                return block;
            // A negative index is folded to its absolute value before palette lookup.
            return FromAciIndex(Math.Abs(index));
        }

        public static int ToRgb(Color color)
        {
            // Packs the color into the 0xRRGGBB form that FromAci unpacks, and drops the alpha.
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        /// <summary>
        /// Decodes AutoCAD Color Index values. Values below 10 are basic colors,
        /// 250 and above are grayscale bands; the rest are computed from hue.
        /// </summary>
        public static Color FromAciIndex(int index)
        {
            Color[] basic = new Color[]
            {
                Color.White, Color.Red, Color.Yellow, Color.Lime, Color.Cyan,
                Color.Blue, Color.Magenta, Color.White,
                Color.FromArgb(128, 128, 128), Color.FromArgb(192, 192, 192)
            };

            if (index < 10)
                return basic[Math.Max(0, index)];

            if (index >= 250)
            {
                int[] gray = new int[] { 51, 80, 105, 130, 190, 255 };
                // Indices above 255 clamp to the last band. For example, 250 gives 51 and 255
                // gives 255.
                int v = gray[Math.Min(5, index - 250)];
                return Color.FromArgb(v, v, v);
            }

            int k = index - 10;
            // Integer division steps the hue by 15 degrees every ten indices, so indices 10
            // through 249 span hues 0 to 345.
            double hue = k / 10 * 15.0;
            double[] saturations = new double[] { 1.0, 0.6470588235294118, 0.4980392156862745, 0.2980392156862745, 0.14901960784313725 };
            // Pairs of indices share a saturation level, and within each pair the even k gets
            // value 1.0 and the odd k gets 0.5.
            double saturation = saturations[(k % 10) / 2];
            double value = (k % 2 == 0) ? 1.0 : 0.5;
            double chroma = saturation * value;
            double hue60 = hue / 60.0;
            double x = chroma * (1.0 - Math.Abs(hue60 % 2 - 1));
            double m = saturation - chroma;
            double red = 0;
            double green = 0;
            double blue = 0;

            if (hue60 < 1)
            {
                red = chroma;
                green = x;
            }
            else if (hue60 < 2)
            {
                red = x;
                green = chroma;
            }
            else if (hue60 < 3)
            {
                green = chroma;
                blue = x;
            }
            else if (hue60 < 4)
            {
                green = x;
                blue = chroma;
            }
            else if (hue60 < 5)
            {
                red = x;
                blue = chroma;
            }
            else
            {
                red = chroma;
                blue = x;
            }

            // The tiny epsilon keeps a result that lands just below a whole number from truncating
            // one step low. For example, index 11 gives k=1, chroma 0.5, x 0 and m 0.5, which
            // yields (255,127,127).
            return Color.FromArgb(
                (int)((red + m) * 255 + 1e-09),
                (int)((green + m) * 255 + 1e-09),
                (int)((blue + m) * 255 + 1e-09));
        }
    }
}
