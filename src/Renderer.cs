using System;using System.Drawing;using System.Collections.Generic;using System.Linq;namespace CyveRel{public sealed class CadEntity{public int ImageId;public byte[] ImageData;public bool Filled;public double[] ShapeWidths;public TextOutline CachedOutline;public int BlockIndex;
public bool IsMText;public int[] ShapeCodes;public double ObliqueAngle;public double Elevation;public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int,string>>ExtendedData;public int HorizontalAlignment;public int VerticalAlignment;public bool HasBoxWidth;public double BoxWidth;
public bool Mirrored;public double Radius;public double StartAngle;public double EndAngle;public double Rotation;public bool Closed;
public int ParentIndex=-1;public string LayoutName="Model";public System.Collections.Generic.List<ClipBoundary>Clips=new System.Collections.Generic.List<ClipBoundary>();public string EntityType="LINE";public string Layer="0";
public string Text="";public string FontName="Microsoft YaHei UI";public string BlockName="";public string TextStyle="Standard";public string FontFile="";public string BigFontFile="";public System.Collections.Generic.List<System.Collections.Generic.List<Point2D>>Loops=new System.Collections.Generic.List<System.Collections.Generic.List<Point2D>>();public string HatchPattern="SOLID";public string Linetype="";public System.Collections.Generic.List<EntityAttribute>Attributes=new System.Collections.Generic.List<EntityAttribute>();
public double LineSpacing=1.2;public System.Collections.Generic.List<Point2D>Points=new System.Collections.Generic.List<Point2D>();public System.Collections.Generic.List<string>Tags=new System.Collections.Generic.List<string>();public double TextHeight=20;public double WidthFactor=1;public int ColorIndex=256;
public int TrueColor=-1;public bool Visible=true;
/// <summary>
/// Lists and attributes get fresh copies so the two entities can be edited apart; other reference
/// fields such as ImageData and ShapeWidths stay shared.
/// </summary>
public CadEntity Clone(){CadEntity a=(CadEntity)MemberwiseClone();a.Clips=new System.Collections.Generic.List<ClipBoundary>(Clips);a.Points=new System.Collections.Generic.List<Point2D>(Points);a.Tags=new System.Collections.Generic.List<string>(Tags);a.Loops=Loops.Select(delegate(System.Collections.Generic.List<Point2D> p){return new System.Collections.Generic.List<Point2D>(p);}).ToList();a.Attributes=Attributes.Select(delegate(EntityAttribute l){return l.Clone();}).ToList();return a;}
/// <summary>
/// The copy keeps sharing Clips and Tags with the source; Loops and Attributes are shared too when
/// empty.
/// </summary>
public CadEntity CloneGeometry(){CadEntity a=(CadEntity)MemberwiseClone();a.Points=new List<Point2D>(Points);if(Loops.Count>0)a.Loops=Loops.Select(delegate(System.Collections.Generic.List<Point2D> p){return new System.Collections.Generic.List<Point2D>(p);}).ToList();if(Attributes.Count>0)a.Attributes=Attributes.Select(delegate(EntityAttribute l){return l.Clone();}).ToList();return a;}
/// <summary>
/// Points, loops and clips are rebuilt as new lists, but attributes are changed in place, so a
/// clone sharing them moves with this entity.
/// </summary>
public void Translate(double dx,double dy){Points=Points.Select(delegate(Point2D p){return new Point2D(p.X+dx,p.Y+dy);}).ToList();Loops=Loops.Select(delegate(System.Collections.Generic.List<Point2D> c){return c.Select(delegate(Point2D p){return new Point2D(p.X+dx,p.Y+dy);}).ToList();}).ToList();Clips=Clips.Select(delegate(ClipBoundary c){return c.Offset(dx,dy);}).ToList();foreach(EntityAttribute a in Attributes)a.Position=new Point2D(a.Position.X+dx,a.Position.Y+dy);}
public System.Drawing.Color DisplayColor{get{return CadColors.Resolve(ColorIndex,TrueColor,Color.White,Color.White);}}
/// <summary>
/// Each clip narrows the box to its overlap with the clip bounds; width and height are floored at
/// zero, so a clip that misses the geometry leaves an empty box at the max of the two minimum
/// corners.
/// </summary>
public BoundingBox Bounds{get{BoundingBox a=GeometryBounds;foreach(ClipBoundary f in Clips){BoundingBox c=f.Bounds;double d=Math.Max(a.MinX,c.MinX),e=Math.Max(a.MinY,c.MinY);a=new BoundingBox(d,e,Math.Max(0,Math.Min(a.MaxX,c.MaxX)-d),Math.Max(0,Math.Min(a.MaxY,c.MaxY)-e));}return a;}}
/// <summary>
/// Arc box holds both end points plus any of the 0, 90, 180 and 270 degree extremes the sweep
/// passes. Example: start 350, end 10 gives a 20 degree sweep that takes in 0 degrees. A sweep of
/// zero or less gains 360, so equal start and end angles mean a full circle.
/// </summary>
public BoundingBox GeometryBounds{get{if(Points.Count==0)return new BoundingBox();if(EntityType=="CIRCLE"||EntityType=="ARC"){Point2D center=Points[0];if(EntityType=="CIRCLE")return new BoundingBox(center.X-Radius,center.Y-Radius,Radius*2,Radius*2);double a=StartAngle,b=EndAngle-a;while(b<=0)b+=360;b=Math.Min(360,b);a=((a%360)+360)%360;System.Collections.Generic.List<Point2D> t=new System.Collections.Generic.List<Point2D>();System.Action<double> add=delegate(double angle){double r=angle*Math.PI/180;t.Add(new Point2D(center.X+Radius*Math.Cos(r),center.Y+Radius*Math.Sin(r)));};add(a);add(a+b);for(int i=0;i<4;i++){double c=i*90;if((c-a+360)%360<=b)add(c);}return BoundingBox.FromPoints(t);}if(EntityType=="IMAGE"&&Points.Count>=3)return BoundingBox.FromPoints(Points.Concat(new[]{new Point2D(Points[1].X+Points[2].X-Points[0].X,Points[1].Y+Points[2].Y-Points[0].Y)}));
// Shape-font text measures its real outline and maps all four corners to world space, so rotation
// is handled; a null outline falls through to the estimate.
if(EntityType=="TEXT"){if(ShapeWidths!=null||FontFile.EndsWith(".shx",StringComparison.OrdinalIgnoreCase)){TextOutline h=ShapeText.BuildOutline(this);if(h!=null){BoundingBox v=h.Bounds;return BoundingBox.FromPoints(new[]{new Point2D(v.MinX,v.MinY),new Point2D(v.MaxX,v.MinY),new Point2D(v.MaxX,v.MaxY),new Point2D(v.MinX,v.MaxY)}.Select(delegate(Point2D q){return ShapeText.ToWorld(this,q);}));}}
// Fallback text box: half-width is the longest line's character count times TextHeight times
// WidthFactor, at least one TextHeight; half-height is TextHeight times (line count + 1) times
// LineSpacing. Example: "ab\ncde" at height 20, spacing 1.2 gives half-width 60 and half-height
// 72, rotated about Points[0].
string[] lines=Text.Split('\n');double h2=Math.Max(TextHeight,lines.Max(delegate(string l){return l.Length;})*TextHeight)*WidthFactor;if(HasBoxWidth&&BoxWidth>0)h2=Math.Max(h2,BoxWidth);double lh=TextHeight*(lines.Length+1)*LineSpacing,vr=Rotation*Math.PI/180,vc=Math.Cos(vr),vs=Math.Sin(vr);if(HasBoxWidth&&BoxWidth>0)lh*=Math.Max(1,h2/BoxWidth);var t=Points[0];return BoundingBox.FromPoints(new[]{new Point2D(t.X-h2*vc-lh*vs,t.Y-h2*vs+lh*vc),new Point2D(t.X+h2*vc+lh*vs,t.Y+h2*vs-lh*vc),new Point2D(t.X-h2*vc+lh*vs,t.Y-h2*vs-lh*vc),new Point2D(t.X+h2*vc-lh*vs,t.Y+h2*vs+lh*vc)});}
return BoundingBox.FromPoints(GetOutlinePoints());}}
/// <summary>
/// Steps are roughly one per 2 degrees of sweep and never fewer than 8, and i runs to d inclusive,
/// so d+1 points come back. A 90 degree arc gives 46 points. Non-circular types return the live
/// Points list itself, not a copy.
/// </summary>
public System.Collections.Generic.List<Point2D> GetOutlinePoints(){if(EntityType!="CIRCLE"&&EntityType!="ARC")return Points;if(Points.Count==0)return new System.Collections.Generic.List<Point2D>();double s=EntityType=="CIRCLE"?0:StartAngle,e=EntityType=="CIRCLE"?360:EndAngle-StartAngle;while(e<=0)e+=360;e=Math.Min(e,360);System.Collections.Generic.List<Point2D> p=new System.Collections.Generic.List<Point2D>();int d=Math.Max(8,(int)Math.Ceiling(e/2));for(int i=0;i<=d;i++){double a=(s+e*i/d)*Math.PI/180;p.Add(new Point2D(Points[0].X+Radius*Math.Cos(a),Points[0].Y+Radius*Math.Sin(a)));}return p;}
/// <summary>
/// An open polyline adds the closing segment only when Closed and there are at least three points.
/// </summary>
public double Length{get{if(EntityType=="CIRCLE")return 2*Math.PI*Radius;if(EntityType=="ARC"){double s=EndAngle-StartAngle;while(s<=0)s+=360;return Math.Min(360,s)*Math.PI*Radius/180;}double d=0;for(int i=1;i<Points.Count;i++)d+=Distance(Points[i-1],Points[i]);if(Closed&&Points.Count>2)d+=Distance(Points[Points.Count-1],Points[0]);return d;}}
public static double Distance(Point2D a,Point2D b){double dx=a.X-b.X,dy=a.Y-b.Y;return Math.Sqrt(dx*dx+dy*dy);}}}
