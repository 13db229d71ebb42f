/*
 * Holds one drawing entity as loose public fields: type, layer, points, loops, text, hatch,
 * gradient, image and colour data. It derives display colour, bounds, outline points and length
 * from those fields by branching on the EntityType string. Bounds trims GeometryBounds by each
 * clip boundary. For TEXT, bounds come from TextGlyphRenderer outlines when available and from a
 * size estimate otherwise. Clone and CloneGeometry copy different amounts of list state, so code
 * that edits a copy must know which lists are still shared with the source.
 */
using System;using System.Drawing;using System.Collections.Generic;using System.Linq;namespace CyveRel{public sealed class CadEntity{public int Id;public byte[] ImageData;public bool IsGradient;public double[] TextBasis;public TextOutline CachedOutline;public int HatchStyle;
public bool Fit;public int[] GradientColors;public double GradientAngle;public double GradientShift;public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int,string>>RawCodes;public int HorizontalAlignment;public int VerticalAlignment;public bool IsMText;public double BoxWidth;
public bool FontSubstituted;public double Radius;public double StartAngle;public double EndAngle;public double Rotation;public bool Closed;
public int ParentIndex=-1;public string LayoutName="Model";public System.Collections.Generic.List<ClipBoundary>Clips=new System.Collections.Generic.List<ClipBoundary>();public string EntityType="LINE";public string Layer="0";
public string Text="";public string FontName="Microsoft YaHei UI";public string ImageFile="";public string TextStyle="Standard";public string FontFile="";public string BigFontFile="";public System.Collections.Generic.List<System.Collections.Generic.List<CadPoint>>Loops=new System.Collections.Generic.List<System.Collections.Generic.List<CadPoint>>();public string HatchPattern="SOLID";public string GradientName="";public System.Collections.Generic.List<Hatch>PatternLines=new System.Collections.Generic.List<Hatch>();
public double LineSpacing=1.2;public System.Collections.Generic.List<CadPoint>Points=new System.Collections.Generic.List<CadPoint>();public System.Collections.Generic.List<string>OwnerLayers=new System.Collections.Generic.List<string>();public double TextHeight=20;public double WidthFactor=1;public int ColorIndex=256;
public int TrueColor=-1;public bool Visible=true;
/// <summary>
/// Lists and attributes get fresh copies so the two entities can be edited apart; other reference
/// fields such as ImageData and TextBasis stay shared.
/// </summary>
public CadEntity Clone(){CadEntity a=(CadEntity)MemberwiseClone();a.Clips=new System.Collections.Generic.List<ClipBoundary>(Clips);a.Points=new System.Collections.Generic.List<CadPoint>(Points);a.OwnerLayers=new System.Collections.Generic.List<string>(OwnerLayers);a.Loops=Loops.Select(delegate(System.Collections.Generic.List<CadPoint> p){return new System.Collections.Generic.List<CadPoint>(p);}).ToList();a.PatternLines=PatternLines.Select(delegate(Hatch l){return l.Clone();}).ToList();if(RawCodes!=null)a.RawCodes=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int,string>>(RawCodes);return a;}
/// <summary>
/// The copy keeps sharing Clips and OwnerLayers with the source; Loops and PatternLines are shared too when
/// empty.
/// </summary>
public CadEntity CloneGeometry(){CadEntity a=(CadEntity)MemberwiseClone();a.Points=new List<CadPoint>(Points);if(Loops.Count>0)a.Loops=Loops.Select(delegate(System.Collections.Generic.List<CadPoint> p){return new System.Collections.Generic.List<CadPoint>(p);}).ToList();if(PatternLines.Count>0)a.PatternLines=PatternLines.Select(delegate(Hatch l){return l.Clone();}).ToList();return a;}
/// <summary>
/// Points, Loops and Clips are replaced with new lists, so a clone that shares those lists keeps
/// its old position. Hatch origins are changed in place, so the move also reaches any entity
/// holding the same Hatch objects.
/// </summary>
public void Translate(double dx,double dy){Points=Points.Select(delegate(CadPoint p){return new CadPoint(p.X+dx,p.Y+dy);}).ToList();Loops=Loops.Select(delegate(System.Collections.Generic.List<CadPoint> c){return c.Select(delegate(CadPoint p){return new CadPoint(p.X+dx,p.Y+dy);}).ToList();}).ToList();Clips=Clips.Select(delegate(ClipBoundary c){return c.Offset(dx,dy);}).ToList();foreach(Hatch a in PatternLines)a.Origin=new CadPoint(a.Origin.X+dx,a.Origin.Y+dy);}
public System.Drawing.Color DisplayColor{get{return CadColorUtil.FromAci(ColorIndex,TrueColor,Color.White,Color.White);}}
/// <summary>
/// Each clip narrows the box to its overlap with the clip. Width and height are clamped at zero
/// when there is no overlap. For example, a box spanning 0..10 against a clip spanning 20..30 gives
/// left 20 and width max(0, 10-20) = 0.
/// </summary>
public CadRect Bounds{get{CadRect box=GeometryBounds;foreach(ClipBoundary clip in Clips){CadRect c=clip.Bounds;double left=Math.Max(box.Left,c.Left),top=Math.Max(box.Top,c.Top);box=new CadRect(left,top,Math.Max(0,Math.Min(box.Right,c.Right)-left),Math.Max(0,Math.Min(box.Bottom,c.Bottom)-top));}return box;}}
/// <summary>
/// The arc sweep b is wrapped into (0, 360] and the start a into [0, 360). The box then covers both
/// endpoints plus each quarter angle (0, 90, 180, 270) that falls inside the sweep. For start 350
/// and end 10, b = 20, and angle 0 is added because (0-350+360)%360 = 10 &lt;= 20. An IMAGE's
/// fourth corner is completed as the parallelogram point P1+P2-P0.
/// </summary>
public CadRect GeometryBounds{get{if(Points.Count==0)return new CadRect();if(EntityType=="CIRCLE"||EntityType=="ARC"){CadPoint center=Points[0];if(EntityType=="CIRCLE")return new CadRect(center.X-Radius,center.Y-Radius,Radius*2,Radius*2);double a=StartAngle,b=EndAngle-a;while(b<=0)b+=360;b=Math.Min(360,b);a=((a%360)+360)%360;System.Collections.Generic.List<CadPoint> t=new System.Collections.Generic.List<CadPoint>();System.Action<double> add=delegate(double angle){double r=angle*Math.PI/180;t.Add(new CadPoint(center.X+Radius*Math.Cos(r),center.Y+Radius*Math.Sin(r)));};add(a);add(a+b);for(int i=0;i<4;i++){double c=i*90;if((c-a+360)%360<=b)add(c);}return CadRect.FromPoints(t);}if(EntityType=="IMAGE"&&Points.Count>=3)return CadRect.FromPoints(Points.Concat(new[]{new CadPoint(Points[1].X+Points[2].X-Points[0].X,Points[1].Y+Points[2].Y-Points[0].Y)}));
// The four corners of the outline box are mapped through TextGlyphRenderer.Transform and then
// boxed again, so rotation is handled by that transform. If BuildOutline returns null, the
// estimate below is used.
if(EntityType=="TEXT"){if(TextBasis!=null||FontFile.EndsWith(".shx",StringComparison.OrdinalIgnoreCase)){TextOutline outline=TextGlyphRenderer.BuildOutline(this);if(outline!=null){CadRect box=outline.Bounds;return CadRect.FromPoints(new[]{new CadPoint(box.Left,box.Top),new CadPoint(box.Right,box.Top),new CadPoint(box.Right,box.Bottom),new CadPoint(box.Left,box.Bottom)}.Select(delegate(CadPoint q){return TextGlyphRenderer.Transform(this,q);}));}}
// The estimate is a box centred on Points[0] and rotated by Rotation. For "abc" at height 20,
// width factor 1 and spacing 1.2, halfWidth = 60 and halfHeight = 20*(1+1)*1.2 = 48. Empty text
// still gives halfWidth = TextHeight. For MText, halfWidth is at least BoxWidth, and height grows
// by halfWidth/BoxWidth when the text is wider than the box.
string[] lines=Text.Split('\n');double halfWidth=Math.Max(TextHeight,lines.Max(delegate(string l){return l.Length;})*TextHeight)*WidthFactor;if(IsMText&&BoxWidth>0)halfWidth=Math.Max(halfWidth,BoxWidth);double halfHeight=TextHeight*(lines.Length+1)*LineSpacing,angle=Rotation*Math.PI/180,cos=Math.Cos(angle),sin=Math.Sin(angle);if(IsMText&&BoxWidth>0)halfHeight*=Math.Max(1,halfWidth/BoxWidth);var at=Points[0];return CadRect.FromPoints(new[]{new CadPoint(at.X-halfWidth*cos-halfHeight*sin,at.Y-halfWidth*sin+halfHeight*cos),new CadPoint(at.X+halfWidth*cos+halfHeight*sin,at.Y+halfWidth*sin-halfHeight*cos),new CadPoint(at.X-halfWidth*cos+halfHeight*sin,at.Y-halfWidth*sin-halfHeight*cos),new CadPoint(at.X+halfWidth*cos-halfHeight*sin,at.Y+halfWidth*sin+halfHeight*cos)});}
// Every other type is boxed from its raw Points through GetOutlinePoints.
return CadRect.FromPoints(GetOutlinePoints());}}
/// <summary>
/// For any type except CIRCLE and ARC, this returns the Points list itself, not a copy. Arcs are
/// sampled every 2 degrees or finer, with at least 8 segments and d+1 points. A 90° arc gives 45
/// segments and 46 points. A circle ends on a point equal to its first.
/// </summary>
public System.Collections.Generic.List<CadPoint> GetOutlinePoints(){if(EntityType!="CIRCLE"&&EntityType!="ARC")return Points;if(Points.Count==0)return new System.Collections.Generic.List<CadPoint>();double s=EntityType=="CIRCLE"?0:StartAngle,e=EntityType=="CIRCLE"?360:EndAngle-StartAngle;while(e<=0)e+=360;e=Math.Min(e,360);System.Collections.Generic.List<CadPoint> p=new System.Collections.Generic.List<CadPoint>();int d=Math.Max(8,(int)Math.Ceiling(e/2));for(int i=0;i<=d;i++){double a=(s+e*i/d)*Math.PI/180;p.Add(new CadPoint(Points[0].X+Radius*Math.Cos(a),Points[0].Y+Radius*Math.Sin(a)));}return p;}
/// <summary>
/// ARC length uses the same sweep wrapping as the bounds. The closing segment is added only for
/// Closed entities with more than two points.
/// </summary>
public double Length{get{if(EntityType=="CIRCLE")return 2*Math.PI*Radius;if(EntityType=="ARC"){double s=EndAngle-StartAngle;while(s<=0)s+=360;return Math.Min(360,s)*Math.PI*Radius/180;}double d=0;for(int i=1;i<Points.Count;i++)d+=Distance(Points[i-1],Points[i]);if(Closed&&Points.Count>2)d+=Distance(Points[Points.Count-1],Points[0]);return d;}}
public static double Distance(CadPoint a,CadPoint b){double dx=a.X-b.X,dy=a.Y-b.Y;return Math.Sqrt(dx*dx+dy*dy);}}}
