/*
 * Turns text entities into glyph outlines measured in units of text height, and draws them on a
 * Graphics surface. Layout builds one system-font path for a whole string. GetOutline and
 * BuildOutline build SHX contours, with system-font paths for glyphs the SHX font lacks. Both
 * kinds of result share one dictionary, keyed on the entity's text fields and guarded by the same
 * lock. GlyphMatrix and Transform place outline units at the entity's first point with its
 * rotation and size. DrawVector combines these with the screen mapping into one affine matrix. It
 * strokes the SHX contours and fills the fallback paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
namespace CyveRel
{
    /// <summary>
    /// 文字对象的字形轮廓、实际外框与矢量绘制。
    /// </summary>
    public static class TextGlyphRenderer
    {
        /// <summary>
        /// Layout and GetOutline both use this cache. Entries are never removed here, so it grows
        /// with each distinct key.
        /// </summary>
        private static readonly Dictionary<string, TextOutline> _cache = new Dictionary<string, TextOutline>();
        public static TextOutline Layout(CadEntity e)
        {
            lock (_cache)
            {
                // The "outline|" prefix keeps Layout keys apart from GetOutline keys in the shared
                // dictionary.
                string key = "outline|" + string.Join("|",
                    e.FontFile, e.FontName, e.Text, e.IsMText.ToString(), e.BoxWidth.ToString("R"), e.TextHeight.ToString("R"),
                    e.WidthFactor.ToString("R"), e.HorizontalAlignment.ToString(), e.VerticalAlignment.ToString());
                TextOutline cached;
                if (_cache.TryGetValue(key, out cached)) return cached;
                TextOutline outline = new TextOutline();
                FontFamily family = AATFontHelper.GetFont(e.FontFile, e.FontName) ?? AATFontHelper.GetFont("", "Microsoft YaHei UI");
                using (GraphicsPath sizePath = new GraphicsPath())
                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    // The capital H is measured at 100 px to find the cap height as a fraction of
                    // the em. Layout then works at 100× scale and divides by 100 at the end.
                    sizePath.AddString("H", family, 0, 100.0f, PointF.Empty, format);
                    // For single-line text, fontSize makes H exactly one unit tall. An H 70 px
                    // tall gives unitH 0.7 and fontSize ≈1.43. The 0.3 floor limits the scale-up;
                    // MText keeps fontSize 1.
                    double unitH = e.IsMText ? 1 : Math.Max(0.3, sizePath.GetBounds().Height / 100.0);
                    double fontSize = 1.0 / unitH;
                    // The wrap width is in text-height units. BoxWidth 50 with height 2.5 and
                    // width factor 1 gives 20. Without a box width, the large value means no
                    // wrapping.
                    double wrap = e.IsMText && e.BoxWidth > 0 ? e.BoxWidth / (e.TextHeight * e.WidthFactor) : 1000000;
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    using (Font f = new Font(family, (float)(fontSize*100), GraphicsUnit.Pixel))
                    {
                        SizeF measured = graphics.MeasureString(e.Text, f, new SizeF((float)(wrap*100), 1000000),format);
                        double measuredWidth = measured.Width / 100f;
                        double measuredHeight = measured.Height / 100f;
                        // HorizontalAlignment 1 centres the measured width on x=0, and 2
                        // right-aligns it.
                        double dx = e.HorizontalAlignment == 1 ? -measuredWidth / 2 : e.HorizontalAlignment == 2 ? -measuredWidth : 0;
                        // MText VerticalAlignment values 0, 1 and others mean top, middle and bottom. Single-line
                        // text is first shifted up by the ascent so the baseline sits at 0, then
                        // VerticalAlignment 2 and 3 add 0.5 and 1.
                        double dy = e.IsMText ? e.VerticalAlignment == 0 ? 0 : e.VerticalAlignment == 1 ? -measuredHeight / 2 : -measuredHeight :
                            -fontSize * family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular) +
                            (e.VerticalAlignment == 3 ? 1 : e.VerticalAlignment == 2 ? 0.5 : 0);
                        outline.Fill = new GraphicsPath();
                        // The layout box is at least as wide as the measured text, so AddString
                        // does not wrap lines that MeasureString kept whole.
                        outline.Fill.AddString(e.Text, family, 0, (float)(fontSize*100),
                            new RectangleF((float)(dx*100), (float)(dy*100),
                            (float)(Math.Max(wrap,measuredWidth+0.01)*100),
                            (float)((measuredHeight+fontSize)*100)), format);
                        // 将字样高度归一化为 1，再乘实际高度
                        using (Matrix unit = new Matrix(0.01f, 0, 0, -0.01f, 0, 0))
                            outline.Fill.Transform(unit);
                        // Width and Height record the measured box, not the bounds of the path.
                        outline.Width = measuredWidth; outline.Height = measuredHeight;
                    }
                }
                _cache[key] = outline;
                return outline;
            }
        }

        public static TextOutline GetOutline(CadEntity e)
        {
            // The outline is cached on the entity, so later changes to the entity's text fields
            // are not seen until CachedOutline is cleared.
            if (e.CachedOutline != null) return e.CachedOutline;
            lock (_cache)
            {
                // Unlike the Layout key, this key also covers BigFontFile, whether TextBasis is
                // set, and LineSpacing.
                string key = string.Join("|", e.FontFile, e.BigFontFile, e.FontName, (e.TextBasis != null).ToString(),
                    e.Text, e.IsMText.ToString(), e.BoxWidth.ToString("R"), e.TextHeight.ToString("R"), e.WidthFactor.ToString("R"),
                    e.HorizontalAlignment.ToString(), e.VerticalAlignment.ToString(), e.LineSpacing.ToString("R"));
                TextOutline result;
                if (_cache.TryGetValue(key, out result))
                {
                    e.CachedOutline = result;
                    return result;
                }
                // A null result is stored too. Later lookups then return null without rebuilding,
                // and CachedOutline stays null.
                result = BuildOutline(e);
                _cache[key] = result;
                e.CachedOutline = result;
                return result;
            }
        }

        /// <summary>
        /// Builds an outline from SHX contours in units of text height (1 = one em), with the
        /// baseline at y=0. Missing characters fall back to system-font paths in Fill. Returns null
        /// for a non-SHX font when there is no TextBasis, and callers must handle that.
        /// </summary>
        public static TextOutline BuildOutline(CadEntity e)
        {
            TextOutline outline = new TextOutline();
            // An SHX font is loaded only when the file name ends in .shx. The big font is loaded
            // whenever one is named.
            ShxFont shx = e.FontFile.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? AATFontHelper.GetShxFont(e.FontFile) : null;
            ShxFont bigShx = string.IsNullOrEmpty(e.BigFontFile) ? null : AATFontHelper.GetShxFont(e.BigFontFile);
            FontFamily font = AATFontHelper.GetFont(e.FontFile, e.FontName) ??
                              AATFontHelper.GetFont("", "Microsoft YaHei UI");
            // A non-SHX font with no TextBasis returns null, and DrawVector passes this on as
            // false.
            if (shx == null && !e.FontFile.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) && e.TextBasis == null) return null;

            double lineX = 0, lineY = 0, width = 0, lineSpace = e.LineSpacing;
            double wrapWidth = e.IsMText && e.BoxWidth > 0 ? e.BoxWidth / (e.TextHeight * e.WidthFactor) : double.PositiveInfinity;
            int lineCount = 1;
            using (GraphicsPath textPath = new GraphicsPath())
            {
                foreach (char ch in e.Text)
                {
                    if (ch == '\r') continue;
                    // A newline closes the line width, returns x to 0 and moves down one line
                    // space; '\r' is ignored.
                    if (ch == '\n') { width = Math.Max(width, lineX); lineX = 0; lineY -= lineSpace; lineCount++; continue; }
                    // Characters above 255 go to the big font when one exists. Other characters go
                    // to the main SHX font.
                    ShxFont source = ch > byte.MaxValue && bigShx != null ? bigShx : shx;
                    ShxGlyph glyph = null;
                    try
                    {
                        if (source != null) glyph = source.GetGlyph(ch); // 先按字体文件本身解释
                        // A character above 127 that the main font lacks is tried again in the big
                        // font.
                        if (glyph == null && bigShx != null && !ReferenceEquals(source, bigShx) && ch > 127)
                        {
                            ShxGlyph bigGlyph = bigShx.GetGlyph(ch);
                            if (bigGlyph != null) { glyph = bigGlyph; source = bigShx; }
                        }
                    }
                    catch (Exception ex) { AATFontHelper.Trace(e.FontFile + ": " + ex.Message); }
                    double advance = 0; GraphicsPath fallback = null;
                    if (glyph != null)
                    {
                        // The advance is in em units; Advance 6 at UnitsPerEm 9 gives 0.667. A
                        // zero or negative advance becomes 1 for wide characters and 0.5
                        // otherwise.
                        advance = glyph.Advance / source.UnitsPerEm;
                        if (advance <= 0) advance = ch > byte.MaxValue ? 1 : 0.5;
                    }
                    else
                    {
                        // IsComplete is cleared only for SHX fonts. A missing glyph there is
                        // expected to come from the font itself.
                        if (e.FontFile.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                        { outline.IsComplete = false; AATFontHelper.Trace("缺字 " + (source == null ? e.FontFile : source.FontName) + " U+" + ((int)ch).ToString("X4")); }
                        // 缺字时使用系统字体轮廓；先统一量出字形高度，再同比例缩放后取得宽度，避免文字过平或过瘦。
                        fallback = new GraphicsPath();
                        fallback.AddString(ch.ToString(), font, 0, 100, PointF.Empty, StringFormat.GenericTypographic);
                        float emHeight = font.GetEmHeight(FontStyle.Regular), cellAscent = font.GetCellAscent(FontStyle.Regular);
                        double height;
                        using (GraphicsPath sizePath = new GraphicsPath())
                        {
                            sizePath.AddString("H", font, 0, 100, PointF.Empty, StringFormat.GenericTypographic);
                            const float referenceLetterHeight = 30f;
                            RectangleF rawBounds = sizePath.GetBounds();
                            // The 30 px floor stops a font with a tiny or empty H from blowing up
                            // the scale.
                            height = Math.Max(referenceLetterHeight, rawBounds.Height);
                        }
                        // The matrix scales by 1/height, flips y upward, and lifts the glyph by
                        // the ascent. With ascent/em 0.9 and height 70, the lift is 90/70 ≈ 1.29,
                        // which puts the baseline at 0.
                        using (Matrix normalized = new Matrix((float)(1 / height), 0, 0, (float)(-1 / height), 0, (float)(100f * cellAscent / emHeight / height)))
                            fallback.Transform(normalized);
                        using (Bitmap bitmap = new Bitmap(1, 1))
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        using (Font f = new Font(font, 100, GraphicsUnit.Pixel))
                        {
                            SizeF measured = graphics.MeasureString(ch.ToString(), f, PointF.Empty, StringFormat.GenericTypographic);
                            // The advance uses the same 1/height scale as the path, so spacing
                            // matches glyph size.
                            advance = measured.Width / height;
                        }
                    }
                    // A line wraps only after it already holds something. A glyph wider than the
                    // wrap width still gets placed on a line by itself.
                    if (lineX > 0 && lineX + advance > wrapWidth)
                    { width = Math.Max(width, lineX); lineX = 0; lineY -= lineSpace; lineCount++; }
                    if (glyph != null)
                    {
                        double scale = 1.0 / source.UnitsPerEm;
                        foreach (CadPoint[] contour in glyph.Contours)
                            outline.Contours.Add(Array.ConvertAll(contour, p => new CadPoint(lineX + p.X * scale, lineY + p.Y * scale)));
                    }
                    else using (fallback) using (Matrix move = new Matrix(1, 0, 0, 1, (float)lineX, (float)lineY)) { fallback.Transform(move); if (fallback.PointCount > 0) textPath.AddPath(fallback, false); }
                    lineX += advance;
                }
                width = Math.Max(width, lineX);
                // The height is one line plus a line-space for each extra line. For example, 3
                // lines at LineSpacing 1.6 give 1 + 2×1.6 = 4.2.
                outline.Width = width; outline.Height = 1 + (lineCount - 1) * lineSpace;
                // HorizontalAlignment 1 and 2 centre or right-align on the widest line.
                double dx = e.HorizontalAlignment == 1 ? -width / 2 : e.HorizontalAlignment == 2 ? -width : 0;
                // The Y shift puts the top line's cap top, or the middle or bottom of the block,
                // at the insert point, to match how VerticalAlignment is read.
                double dy = e.IsMText ? e.VerticalAlignment == 0 ? -1 : e.VerticalAlignment == 1 ? outline.Height / 2 - 1 : outline.Height - 1 :
                    e.VerticalAlignment == 3 ? -1 : e.VerticalAlignment == 2 ? -0.5 : 0;
                if (dx != 0 || dy != 0)
                {
                    for (int i = 0; i < outline.Contours.Count; i++) outline.Contours[i] = Array.ConvertAll(outline.Contours[i], p => new CadPoint(p.X + dx, p.Y + dy));
                    using (Matrix move = new Matrix(1, 0, 0, 1, (float)dx, (float)dy)) textPath.Transform(move);
                }
                // Fill is set only when some character needed the system font.
                if (textPath.PointCount > 0) outline.Fill = (GraphicsPath)textPath.Clone();
                outline.Stroke = new GraphicsPath();
                foreach (CadPoint[] contour in outline.Contours) if (contour.Length > 1)
                {
                    // 将一个字体轮廓作为一个图形，避免外轮廓与镂空内轮廓彼此闭合
                    outline.Stroke.StartFigure();
                    outline.Stroke.AddLines(Array.ConvertAll(contour, p => new System.Drawing.PointF((float)p.X, (float)p.Y)));
                }
                // The bounds cover both the SHX contour points and the fill path points. With
                // neither, a box is built from the alignment offsets and size.
                List<CadPoint> points = outline.Contours.SelectMany(p => p).ToList();
                if (outline.Fill != null) points.AddRange(Array.ConvertAll(outline.Fill.PathPoints,p=>new CadPoint(p.X,p.Y)));
                outline.Bounds = points.Count > 0 ? CadRect.FromPoints(points) : new CadRect(dx, dy, width, outline.Height);
            }
            return outline;
        }

        public static double[] GlyphMatrix(CadEntity e)
        {
            // TextBasis is used as a ready-made 2×2 matrix in the same column order.
            if (e.TextBasis != null) return e.TextBasis;
            // Rotation is in degrees. The columns give the glyph x-axis (scaled by height and
            // width factor) and y-axis (scaled by height).
            double angle = e.Rotation*Math.PI/180;
            return new[] { Math.Cos(angle)*e.TextHeight*e.WidthFactor, Math.Sin(angle)*e.TextHeight*e.WidthFactor,
                -Math.Sin(angle)*e.TextHeight, Math.Cos(angle)*e.TextHeight };
        }
        public static CadPoint Transform(CadEntity e, CadPoint p)
        {
            double[] m = GlyphMatrix(e);
            // m[0],m[1] is the image of the outline x-axis and m[2],m[3] that of the y-axis.
            // Points[0] is the origin.
            return new CadPoint(e.Points[0].X + m[0]*p.X + m[2]*p.Y,
                e.Points[0].Y + m[1]*p.X + m[3]*p.Y);
        }
        public static bool DrawVector(Graphics g, CadEntity e, Color color, Func<CadPoint, System.Drawing.PointF> screen)
        {
            // Text under 0.7 screen pixels tall is skipped, and true is returned so nothing else
            // draws it.
            if (e.TextHeight*Math.Sqrt(Math.Pow(screen(new CadPoint(0,1)).X-screen(new CadPoint(0,0)).X,2)+
                Math.Pow(screen(new CadPoint(0,1)).Y-screen(new CadPoint(0,0)).Y,2))<0.7) return true;
            TextOutline outline = GetOutline(e);
            if (outline == null) return false;
            System.Drawing.PointF origin = screen(e.Points[0]);
            System.Drawing.PointF xAxis = screen(Transform(e, new CadPoint(1, 0)));
            System.Drawing.PointF yAxis = screen(Transform(e, new CadPoint(0, 1)));
            // The matrix comes from the screen images of the origin and the two unit points. It
            // matches screen exactly when screen is affine.
            using (Matrix m = new Matrix(xAxis.X-origin.X, xAxis.Y-origin.Y, yAxis.X-origin.X,
                yAxis.Y-origin.Y, origin.X, origin.Y))
            {
                // The stroke and fill are cloned before transforming, so the cached outline stays
                // in text-height units.
                if (outline.Stroke!=null&&outline.Stroke.PointCount>0)
                using(GraphicsPath p=(GraphicsPath)outline.Stroke.Clone())
                using(Pen pen=new Pen(color,1)){ p.Transform(m); g.DrawPath(pen,p); }
                if(outline.Fill!=null) using(GraphicsPath p=(GraphicsPath)outline.Fill.Clone())
                using(SolidBrush b=new SolidBrush(color)){ p.Transform(m); g.FillPath(b,p); }
            }
            return true;
        }
    }
}
