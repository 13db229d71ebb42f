/*
 * Holds one drawing in memory as layout names, case-insensitive layers and a flat entity list, and
 * writes it back as text DXF. Layouts can be loaded lazily through a callback the caller supplies,
 * and the bounds getter measures only what is currently shown in the active space. A sample floor
 * plan can be built without any file. Saving runs its guard checks first, then builds the header,
 * layer table and entities in that order into one string, and writes the file once at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.IO;
namespace CyveRel;
public sealed class CadDocument{
/// <summary>
/// LoadedLayouts ignores case, but Layouts uses List.Contains with ordinal comparison, so
/// EnsureLayoutLoaded only accepts a name whose case matches exactly.
/// </summary>
public HashSet<string> LoadedLayouts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);public List<string> Layouts=new List<string>();public string CurrentSpace="Model";
public Dictionary<string,int> BlockSizes=new Dictionary<string,int>();public Dictionary<string,int> BlockUsage=new Dictionary<string,int>();public List<string[]> BlockGroups=new List<string[]>();
public string Name="未打开图纸";public string FilePath="";public List<string> Messages=new List<string>();
public Dictionary<string,CadLayerInfo> Layers=new Dictionary<string,CadLayerInfo>(StringComparer.OrdinalIgnoreCase);public List<CadEntity> Entities=new List<CadEntity>();
public bool WipeFrame;public int UnsupportedCount;
public Action<string>LayoutLoader;
/// <summary>
/// Throws for unknown names, and otherwise calls the loader only when the name is not in
/// LoadedLayouts. Nothing here marks the layout as loaded, so repeat calls reach the loader again
/// unless the loader records the name itself. With no loader set, an unloaded layout is passed over
/// silently.
/// </summary>
public void EnsureLayoutLoaded(string space){if(!Layouts.Contains(space))throw new InvalidDataException("图纸中没有该布局："+space);if(!LoadedLayouts.Contains(space)&&LayoutLoader!=null)LayoutLoader(space);}
/// <summary>
/// Entities and layers are copied through their own Clone, and the lists become new lists.
/// LoadedLayouts, the block collections and LayoutLoader are not set, so the copy starts with their
/// defaults.
/// </summary>
public CadDocument Clone(){return new CadDocument{Layouts=new List<string>(Layouts),CurrentSpace=CurrentSpace,WipeFrame=WipeFrame,Name=Name,FilePath=FilePath,UnsupportedCount=UnsupportedCount,Messages=new List<string>(Messages),Entities=Entities.Select(e=>e.Clone()).ToList(),Layers=Layers.ToDictionary(p=>p.Key,p=>p.Value.Clone(),StringComparer.OrdinalIgnoreCase)};}
/// <summary>
/// Skips entities outside CurrentSpace, hidden entities, and entities whose own layer or any owner
/// layer is hidden; a layer name missing from Layers counts as visible. For example, boxes spanning
/// left 0, top 0, right 10, bottom 10 and left 5, top -2, right 25, bottom 3 give
/// CadRect(0,-2,25,12). An empty result falls back to a 100 by 100 box at the origin.
/// </summary>
public CadRect Bounds{get{bool any=false;double left=0,top=0,right=0,bottom=0;foreach(var e in Entities){if(e.LayoutName!=CurrentSpace||!e.Visible)continue;CadLayerInfo layer;if(Layers.TryGetValue(e.Layer,out layer)&&!layer.Visible)continue;bool ownerHidden=false;foreach(var c in e.OwnerLayers){if(Layers.TryGetValue(c,out layer)&&!layer.Visible){ownerHidden=true;break;}}if(ownerHidden)continue;var box=e.Bounds;if(!any){left=box.Left;top=box.Top;right=box.Right;bottom=box.Bottom;any=true;}else{left=Math.Min(left,box.Left);top=Math.Min(top,box.Top);right=Math.Max(right,box.Right);bottom=Math.Max(bottom,box.Bottom);}}return any?new CadRect(left,top,right-left,bottom-top):new CadRect(0,0,100,100);}}
/// <summary>
/// The line helper adds a two-point entity of the default type. The rect helper adds a closed
/// LWPOLYLINE with four corners, starting at (x,y).
/// </summary>
public static CadDocument CreateSample(){var d=new CadDocument{Name=_aad5c5981876bc7._s0};Action<double,double,double,double,string> line=(x,y,xx,yy,l)=>{d.Entities.Add(new CadEntity{Layer=l,Points={new CadPoint(x,y),new CadPoint(xx,yy)}});};Action<double,double,double,double,string> rect=(x,y,w,h,l)=>{d.Entities.Add(new CadEntity{EntityType="LWPOLYLINE",Layer=l,Closed=true,Points={new CadPoint(x,y),new CadPoint(x+w,y),new CadPoint(x+w,y+h),new CadPoint(x,y+h)}});};
// The inner wall rectangle is inset by 140 on every side (140+18220 = 18500-140). The loop places
// four pairs of shapes at x = 7200, 8700, 10200 and 11700.
rect(0,0,18500,12600,"墙体 WALLS");rect(140,140,18220,12320,"墙体 WALLS");line(0,8800,18500,8800,"墙体 WALLS");line(0,3400,18500,3400,"墙体 WALLS");line(6200,8800,6200,12600,"墙体 WALLS");line(12100,8800,12100,12600,"墙体 WALLS");line(6200,0,6200,3400,"墙体 WALLS");line(14600,0,14600,3400,"墙体 WALLS");for(int i=0;i<4;i++){rect(7200+i*1500,4200,1100,2000,_aad5c5981876bc7._s1);rect(7500+i*1500,3800,500,350,_aad5c5981876bc7._s1);}rect(7500,700,2300,1600,_aad5c5981876bc7._s1);rect(10600,700,2300,1600,_aad5c5981876bc7._s1);
foreach(double x in new double[]{3100,15200})d.Entities.Add(new CadEntity{EntityType="CIRCLE",Layer=_aad5c5981876bc7._s1,Radius=1050,Points={new CadPoint(x,10700)}});
d.Entities.Add(new CadEntity{EntityType="ARC",Layer="门窗 DOORS",Radius=1500,StartAngle=0,EndAngle=90,Points={new CadPoint(1800,8800)}});line(1800,8800,3300,8800,"门窗 DOORS");line(1800,8800,1800,10300,"门窗 DOORS");
Action<double,double,string> txt=(x,y,s)=>{d.Entities.Add(new CadEntity{EntityType="TEXT",Layer="文字 TEXT",Text=s,TextHeight=260,Points={new CadPoint(x,y)}});};txt(1500,11700,_aad5c5981876bc7._s2);txt(7600,11700,_aad5c5981876bc7._s3);txt(13500,11700,_aad5c5981876bc7._s4);txt(7500,2900,_aad5c5981876bc7._s5);txt(15500,1500,"设备间");
// Ids run from 1 in insertion order. The colour comes from the first matching rule: a layer
// containing WALLS gives 4, one containing DOORS gives 2, TEXT entities give 7, and everything
// else gives 3. The first entity on each layer also sets that layer's colour.
int id=0;foreach(var e in d.Entities){e.Id=++id;e.ColorIndex=e.Layer.Contains("WALLS")?4:e.Layer.Contains("DOORS")?2:e.EntityType=="TEXT"?7:3;if(!d.Layers.ContainsKey(e.Layer))d.Layers[e.Layer]=new CadLayerInfo{Name=e.Layer,ColorIndex=e.ColorIndex};}return d;}
// 加载
public static CadDocument Load(string path){if(!string.Equals(Path.GetExtension(path),".dxf",StringComparison.OrdinalIgnoreCase))throw new NotSupportedException(_aad5c5981876bc7._s6);return DxfImporter.load(path);}
// 保存为文本DXF，保留图层和几何。
public void SaveDxf(string path){
// Only a single model-space layout can be saved. The checks below reject content that this writer
// cannot reproduce before any output is built.
if(Layouts.Count>1||CurrentSpace!="Model")throw new NotSupportedException(_aad5c5981876bc7._s7);
if(Entities.Any(e=>e.Clips.Count>0))throw new NotSupportedException(_aad5c5981876bc7._s8);
if(Entities.Any(e=>e.EntityType=="WIPEOUT"))throw new NotSupportedException(_aad5c5981876bc7._s9);
if(Entities.Any(e=>e.IsGradient))throw new NotSupportedException(_aad5c5981876bc7._sa);
var sb=new StringBuilder();
// Writes the group code, then the value, each followed by CRLF. Doubles use the invariant "R"
// format, so 0.1 is written as "0.1" whatever the machine's locale.
Action<int,object> p=(c,v)=>sb.Append(c.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(v is double d?d.ToString("R",CultureInfo.InvariantCulture):Convert.ToString(v,CultureInfo.InvariantCulture)).Append("\r\n");
p(0,"SECTION");p(2,"HEADER");p(9,"$ACADVER");p(1,"AC1021");p(0,"ENDSEC");
// Layer names referenced only by entities are merged in, with duplicates removed
// case-insensitively, so every entity's layer gets a table record.
p(0,"SECTION");p(2,"TABLES");p(0,"TABLE");p(2,"LAYER");var names=Layers.Keys.Concat(Entities.Select(e=>e.Layer)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();p(70,names.Length);
// The sign of code 62 carries visibility and its size is at least 1. A hidden layer with colour 0
// writes -1, and a visible layer with colour -5 writes 5.
foreach(var n in names){CadLayerInfo l;if(!Layers.TryGetValue(n,out l))l=new CadLayerInfo{Name=n};p(0,"LAYER");p(100,"AcDbSymbolTableRecord");p(100,"AcDbLayerTableRecord");p(2,n);p(70,0);p(62,(l.Visible?1:-1)*Math.Max(1,Math.Abs(l.ColorIndex)));if(l.TrueColorRgb>=0)p(420,l.TrueColorRgb);p(6,"CONTINUOUS");}
p(0,"ENDTAB");p(0,"ENDSEC");
p(0,"SECTION");p(2,"ENTITIES");
// Entities without points are skipped. IMAGE replays its RawCodes in order but replaces codes
// 10/20 with Points[2] and 11/21 with Points[1], so it needs at least three points.
foreach(var e in Entities){if(e.Points.Count==0)continue;if(e.EntityType=="IMAGE"){if(e.RawCodes==null)throw new NotSupportedException(_aad5c5981876bc7._sb);
foreach(var kv in e.RawCodes){if(kv.Key==10)p(10,e.Points[2].X);else if(kv.Key==20)p(20,e.Points[2].Y);else if(kv.Key==11)p(11,e.Points[1].X);else if(kv.Key==21)p(21,e.Points[1].Y);else p(kv.Key,kv.Value);}continue;}
if(e.EntityType=="POINT"){p(0,"POINT");p(8,e.Layer);p(420,CadColorUtil.ToRgb(e.DisplayColor));if(!e.Visible||e.OwnerLayers.Any(l=>Layers.ContainsKey(l)&&!Layers[l].Visible))p(60,1);p(10,e.Points[0].X);p(20,e.Points[0].Y);continue;}
// FILL becomes a HATCH with pattern SOLID and solid flag 1. The elevation is zero and the
// extrusion is (0,0,1).
if(e.EntityType=="FILL"||e.EntityType=="HATCH"){p(0,"HATCH");p(100,"AcDbEntity");p(8,e.Layer);p(420,CadColorUtil.ToRgb(e.DisplayColor));if(!e.Visible||e.OwnerLayers.Any(l=>Layers.ContainsKey(l)&&!Layers[l].Visible))p(60,1);p(100,"AcDbHatch");p(10,0);p(20,0);p(30,0);p(210,0);p(220,0);p(230,1);p(2,e.EntityType=="FILL"?"SOLID":e.HatchPattern);p(70,e.EntityType=="FILL"?1:0);p(71,0);p(91,e.Loops.Count);
// Each loop is written as a closed polyline boundary without bulges and without source boundary
// objects.
foreach(var loop in e.Loops){p(92,2);p(72,0);p(73,1);p(93,loop.Count);foreach(var v in loop){p(10,v.X);p(20,v.Y);}p(97,0);}p(75,e.HatchStyle);p(76,0);
// The angle is taken from the direction vector, so a direction of (0,1) gives 90 degrees.
if(e.EntityType=="HATCH"){p(52,0);p(41,1);p(77,0);p(78,e.PatternLines.Count);foreach(var line in e.PatternLines){p(53,Math.Atan2(line.Direction.Y,line.Direction.X)*180/Math.PI);p(43,line.Origin.X);p(44,line.Origin.Y);p(45,line.Offset.X);p(46,line.Offset.Y);p(79,line.Dashes.Length);foreach(var dash in line.Dashes)p(49,dash);}}
p(98,0);continue;}
p(0,e.IsMText?"MTEXT":e.EntityType);p(100,"AcDbEntity");p(8,e.Layer);p(62,e.ColorIndex);if(e.TrueColor>=0)p(420,e.TrueColor);if(!e.Visible||e.OwnerLayers.Any(l=>Layers.ContainsKey(l)&&!Layers[l].Visible))p(60,1);
if(e.EntityType=="LWPOLYLINE"){p(100,"AcDbPolyline");p(90,e.Points.Count);p(70,e.Closed?1:0);foreach(var v in e.Points){p(10,v.X);p(20,v.Y);}continue;}
if(e.EntityType=="LINE"){p(100,"AcDbLine");p(10,e.Points[0].X);p(20,e.Points[0].Y);p(30,0);p(11,e.Points[1].X);p(21,e.Points[1].Y);p(31,0);continue;}
// For MTEXT the attachment code is 1+h+3v, so h=1 and v=2 gives 8. Newlines become \P, and a
// 500-character string is written as two 240-character code-3 chunks followed by a 20-character
// code 1. TEXT writes the alignment point only when the alignment is not the default.
if(e.EntityType=="TEXT"){p(100,e.IsMText?"AcDbMText":"AcDbText");p(10,e.Points[0].X);p(20,e.Points[0].Y);p(40,e.TextHeight);p(50,e.Rotation);if(e.IsMText){p(41,e.BoxWidth);p(71,1+e.HorizontalAlignment+3*e.VerticalAlignment);string s=e.Text.Replace("\n","\\P");for(;s.Length>240;s=s.Substring(240))p(3,s.Substring(0,240));p(1,s);}else{p(1,e.Text);p(41,e.WidthFactor);p(72,e.HorizontalAlignment);p(73,e.VerticalAlignment);if(e.HorizontalAlignment!=0||e.VerticalAlignment!=0){p(11,e.Points[0].X);p(21,e.Points[0].Y);}}continue;}
// Every type not handled above reaches this point and gets centre and radius data; only ARC adds
// angles.
p(100,"AcDbCircle");p(10,e.Points[0].X);p(20,e.Points[0].Y);p(40,e.Radius);
if(e.EntityType=="ARC"){p(100,"AcDbArc");p(50,e.StartAngle);p(51,e.EndAngle);}
}
// Output is written once as UTF-8 without a BOM, so an exception thrown earlier leaves the file
// untouched.
p(0,"ENDSEC");p(0,"EOF");
File.WriteAllText(path,sb.ToString(),new UTF8Encoding(false));
}
}
