/*
 * Holds the viewer's user-facing text as Chinese message strings, plus a class whose fields each
 * hold their own name. Both classes use static readonly fields rather than constants, so callers
 * read the values from this assembly at run time instead of compiling copies into themselves.
 */
namespace CyveRel
{
    /// <summary>
    /// Message and caption text read by the forms, the importer and the tessellator.
    /// </summary>
    public static class UiText
    {
        public static readonly string MainFormTitle = "CyveRel DXF 图纸查看器";
        /// <summary>
        /// The hint says: the wheel zooms, a middle or right drag pans, space with a left drag
        /// pans, a click selects, and Esc clears the selection.
        /// </summary>
        public static readonly string PointerMainHint = "滚轮缩放，中键或右键拖动平移，空格加左键平移，单击选择，Esc 取消选择";
        public static readonly string NativeCanvasInvalid = "原生画布窗口已失效。";
        public static readonly string TessellatorInitFailed = "GLU 多边形分解器创建失败。";
        public static readonly string MissingEntities = "DXF 中没有 ENTITIES 段。";
        /// <summary>
        /// NoEntities, ViewportView, ViewportClip and SatEllipseEnds end in a full-width colon, so
        /// whatever text follows reads as the detail.
        /// </summary>
        public static readonly string NoEntities = "DXF 中没有可显示的图元：";
        /// <summary>
        /// Says binary DXF is not supported and asks for the drawing to be saved as text DXF.
        /// </summary>
        public static readonly string BinaryDxf = "不支持二进制 DXF，请另存为文本 DXF。";
        public static readonly string BadSection = "DXF 段结构无效。";
        public static readonly string FitTangents = "拟合样条的端点切向不支持。";
        public static readonly string ViewportView = "跳过带透视、扭转或视图偏移的布局视口：";
        public static readonly string ViewportClip = "布局视口裁剪边界无效：";
        public static readonly string LeaderSpline = "样条引线按直线段近似。";
        /// <summary>
        /// This one starts with a space, unlike the others, so it reads on from text placed before
        /// it; it says the shape file or glyph is missing and a system font is used.
        /// </summary>
        public static readonly string ShxMissing = " 缺少字形文件或字形，已用系统字体代替。";
        public static readonly string SatHeader = "面域 SAT 数据缺少文件头。";
        public static readonly string SatCoedge = "面域 SAT 数据的边链无效。";
        public static readonly string SatEllipse = "面域中倾斜的椭圆边不支持。";
        public static readonly string SatEllipseEnds = "面域椭圆边端点不一致：";
        public static readonly string ZeroWidth = "跳过宽度为零的宽多段线。";
        public static readonly string ClipMatrix = "块裁剪变换矩阵无效，裁剪按插入变换处理。";
        public static readonly string OpenBoundary = "填充边界未闭合，已自动闭合。";
        public static readonly string SplineWeights = "样条权值数量与控制点不一致。";
        public static readonly string Gradient = "渐变填充按两色渐变近似。";
        public static readonly string PatternLines = "图案填充缺少图案线定义。";
    }

    /// <summary>
    /// The program's hidden strings. Each field holds its own name; nothing is decoded.
    /// </summary>
    public static class _aad5c5981876bc7
    {
        /// <summary>
        /// Each value is the same text as the field's own name.
        /// </summary>
        public static readonly string _s0 = "_s0";
        public static readonly string _s1 = "_s1";
        public static readonly string _s2 = "_s2";
        public static readonly string _s3 = "_s3";
        public static readonly string _s4 = "_s4";
        public static readonly string _s5 = "_s5";
        public static readonly string _s6 = "_s6";
        public static readonly string _s7 = "_s7";
        public static readonly string _s8 = "_s8";
        public static readonly string _s9 = "_s9";
        public static readonly string _sa = "_sa";
        public static readonly string _sb = "_sb";
        public static readonly string _s34 = "_s34";
        public static readonly string _s35 = "_s35";
        public static readonly string _s36 = "_s36";
        public static readonly string _s37 = "_s37";
        public static readonly string _s38 = "_s38";
        public static readonly string _s39 = "_s39";
        public static readonly string _s3a = "_s3a";
        public static readonly string _s3b = "_s3b";
        public static readonly string _s3c = "_s3c";
    }
}
