/*
 * Fills a gradient hatch into the part of its screen box that is visible, then draws the result
 * clipped to the hatch boundary loops. TryDraw maps the entity bounds to screen space and
 * intersects them with the visible clip. It then fills a pixel buffer of at most 1024×1024 by
 * sampling each pixel centre against the named gradient shape. Finally it copies the buffer into a
 * bitmap and stretches it over the target rectangle. Graphics state is saved first and restored
 * afterwards. A false return means the gradient data or name was not understood.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace CyveRel
{
/// <summary>
/// 使用 AutoCAD 渐变填充参数绘制图案：对当前屏幕窗口的像素采样，
/// 不创建或依赖世界坐标位图，并直接按对象边界区域裁切。
/// </summary>
public static class HatchImageRenderer
{
    public static bool TryDraw(Graphics g,CadEntity e,Func<CadPoint,PointF> screen)
    {
        // GradientColors holds exactly two packed colours, start and end. Any other shape returns
        // false so the caller can draw it another way.
        if(!e.IsGradient||e.GradientColors==null||e.GradientColors.Length!=2) return false;
        CadRect b=e.Bounds;
        PointF p0=screen(new CadPoint(b.Left,b.Top));
        PointF p1=screen(new CadPoint(b.Right,b.Bottom));
        float left=Math.Min(p0.X,p1.X),top=Math.Min(p0.Y,p1.Y),w=Math.Abs(p1.X-p0.X),h=Math.Abs(p1.Y-p0.Y);
        // A box thinner than a tenth of a pixel counts as drawn, so the caller does not fall back
        // to another path.
        if(w<0.1||h<0.1) return true;
        RectangleF viewClip=g.VisibleClipBounds;
        Rectangle target=Rectangle.Intersect(Rectangle.Ceiling(new RectangleF(left,top,w,h)),
            Rectangle.Ceiling(viewClip)); // 屏幕像素位图只确定可视部分
        if(target.Width<1||target.Height<1) return true;
        // The buffer is capped at 1024 per side and stretched to the target. For example, a
        // 2048-pixel-wide target uses 1024 samples, and each one covers two screen pixels.
        int width=Math.Max(1,Math.Min(1024,target.Width)),height=Math.Max(1,Math.Min(1024,target.Height));
        byte[] pixels=new byte[width*height*4];
        double cos=Math.Cos(e.GradientAngle),sin=Math.Sin(e.GradientAngle);
        int c0=e.GradientColors[0],c1=e.GradientColors[1];
        for(int y=0;y<height;y++)for(int x=0;x<width;x++)
        {
            double screenX=target.Left+(x+0.5)*target.Width/width;
            double screenY=target.Top+(y+0.5)*target.Height/height;
            // u and v come from the full object box, not the clipped target. This keeps the
            // gradient anchored to the object when only part of it is visible. Both run from -1 to
            // 1, with v pointing up.
            double u=(screenX-left)/w*2-1, v=1-(screenY-top)/h*2;
            double ru=u*cos+v*sin,rv=-u*sin+v*cos,value;
            string n=e.GradientName; bool inverse=n.StartsWith("INV"); if(inverse)n=n.Substring(3);
            if(n=="LINEAR")value=(ru+1)/2;
            else if(n=="CYLINDER")value=1-Math.Abs(ru);
            else if(n=="SPHERICAL")value=1-Math.Sqrt(ru*ru+rv*rv);
            else if(n=="HEMISPHERICAL")value=Math.Sqrt(Math.Max(0,1-ru*ru-rv*rv));
            else if(n=="CURVED")value=Math.Sqrt(Math.Max(0,1-ru*ru));
            else return false;
            value=Math.Max(0,Math.Min(1,value));
            // GradientShift blends the shape toward a plain linear ramp; at GradientShift 1 the result is fully
            // linear.
            if(e.GradientShift!=0)value=(1-e.GradientShift)*value+e.GradientShift*(ru+1)/2;
            if(inverse)value=1-value;
            value=Math.Max(0,Math.Min(1,value));
            int i=(y*width+x)*4;
            // The low byte of each packed colour goes to memory byte 0, which is blue in
            // Format32bppArgb. Bits 8 and 16 give green and red. Alpha is always set to opaque.
            for(int k=0;k<3;k++){int s=k*8;pixels[i+k]=(byte)Math.Round(((c0>>s&255)*(1-value))+((c1>>s&255)*value));}
            pixels[i+3]=255;
        }
        // Alternate fill makes an inner loop cut a hole in an outer one. Loops with fewer than
        // three points are skipped.
        using(GraphicsPath clip=new GraphicsPath(FillMode.Alternate))
        {
            foreach(List<CyveRel.CadPoint> loop in e.Loops)
                if(loop.Count>=3)
                    clip.AddPolygon(loop.ConvertAll(p=>screen(p)).ToArray());
            // Restore undoes both the clip and the interpolation mode set below.
            GraphicsState state=g.Save();
            try
            {
                g.SetClip(clip,CombineMode.Intersect);
                using(Bitmap bitmap=new Bitmap(width,height,PixelFormat.Format32bppArgb))
                {
                    BitmapData data=bitmap.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
                    try{Marshal.Copy(pixels,0,data.Scan0,pixels.Length);}finally{bitmap.UnlockBits(data);}
                    g.InterpolationMode=InterpolationMode.Bilinear;
                    g.DrawImage(bitmap,target);
                }
            }
            finally{g.Restore(state);}
        }
        return true;
    }
}
}
