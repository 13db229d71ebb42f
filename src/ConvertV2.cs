/*
 * Converts a loaded CAD document's entities into a JSON file, or into plain object graphs for
 * callers of Ents. Convert resets the shared static tables and assigns clip-set ids. It then
 * writes the header sections in a fixed order and streams each entity through Ent and the
 * hand-written WriteValue serializer. Ent flattens one entity into a dictionary. With packing on,
 * Ent moves shared attributes into a deduplicated style table, and Pts replaces long point lists
 * with deduplicated base64 binary. All tables are static fields, so only one conversion should run
 * at a time.
 */
using System;
using System.Linq;

public class ConvertV2{
/// <summary>
/// Both are set at the start of Convert and Ents and read by Pts and Ent. Compact enables binary
/// point lists, and packStyles enables style and geometry deduplication.
/// </summary>
static bool _compact,_packStyles;
static object Pt(CyveRel.CadPoint p){
  return new double[]{p.X,p.Y};
}
/// <summary>
/// When compact is off, or the list has fewer than 8 points, points stay as [x,y] pairs. Otherwise
/// each point becomes two 8-byte little-endian doubles from BinaryWriter, so 10 points give 160
/// bytes before base64.
/// </summary>
static object Pts(System.Collections.Generic.IEnumerable<CyveRel.CadPoint> ps){
  var r=ps as System.Collections.Generic.IList<CyveRel.CadPoint>??System.Linq.Enumerable.ToArray(ps);
  if(!_compact || r.Count<8) return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r,Pt));
  using(var ms=new System.IO.MemoryStream(r.Count*16))
  using(var w=new System.IO.BinaryWriter(ms)){
   // With packing, points are stored relative to the first point, but only if subtracting and
   // re-adding the origin gives back every coordinate exactly. If any point fails this check, the
   // origin resets to 0,0, so decoding never loses precision.
   double ox=_packStyles?r[0].X:0,oy=_packStyles?r[0].Y:0;
   if(_packStyles)foreach(var p in r)if(p.X-ox+ox!=p.X||p.Y-oy+oy!=p.Y){ox=oy=0;break;}
   foreach(var p in r){w.Write(p.X-ox);w.Write(p.Y-oy);}
   // GetBuffer can be longer than the written data, so only ms.Length bytes are encoded.
   string key=System.Convert.ToBase64String(ms.GetBuffer(),0,(int)ms.Length);
   int gi;if(!_packStyles)return new System.Collections.Generic.Dictionary<string,object>{["xy64"]=key};
   // Identical encoded lists share one _geometry entry. The entity refers to it by index "g" and
   // keeps its own origin in "o".
   if(!_geometryIds.TryGetValue(key,out gi)){gi=_geometry.Count;_geometryIds[key]=gi;_geometry.Add(key);}
   return new System.Collections.Generic.Dictionary<string,object>{["g"]=gi,["o"]=new double[]{ox,oy}};
  }
}
/// <summary>
/// Formats a lowercase six-digit hex colour, e.g. 255 gives "#0000ff".
/// </summary>
static string Hex(int n){return "#"+n.ToString("x6");}
static object Box(CyveRel.CadRect b){return new {min=new[]{b.Left,b.Top},max=new[]{b.Right,b.Bottom}};}
static System.Collections.Generic.Dictionary<string,object> Ent(CyveRel.CadEntity e){
  // Keys common to every type are set first. The switch then overwrites "t" for several types and
  // adds shape keys, converting angles from degrees to radians, so 90 becomes π/2.
  var d=new System.Collections.Generic.Dictionary<string,object>{["t"]=e.EntityType,["layer"]=e.Layer,["ci"]=e.ColorIndex,["col"]=Hex(CyveRel.CadColorUtil.ToRgb(e.DisplayColor)),["core"]=true};
  if(_compact&&e.Id>0) d["id"]=e.Id;
  if(!e.Visible) d["hid"]=true;
  if(e.ParentIndex>=0) d["blockGroup"]=e.ParentIndex;
  if(e.LayoutName!="Model") d["space"]=e.LayoutName;
  if(e.OwnerLayers.Count>0) d["ancestors"]=e.OwnerLayers;
  // _clipIds must already hold this clip list, because Convert and Ents fill it before calling
  // Ent. Lists are matched by instance, since List does not compare contents.
  if(e.Clips.Count>0) d["clipRef"]=_clipIds[e.Clips];
  switch(e.EntityType){
    case "LINE": d["a"]=Pt(e.Points[0]);d["b"]=Pt(e.Points[1]);break;
    case "CIRCLE": case "ARC":
      d["c"]=Pt(e.Points[0]);d["r"]=e.Radius;d["s"]=e.StartAngle*Math.PI/180;d["e"]=e.EndAngle*Math.PI/180;break;
    case "TEXT":
      d["t"]=e.IsMText?"MTEXT":"TEXT";
      d["p"]=Pt(e.Points[0]);d["txt"]=e.Text;d["h"]=e.TextHeight;
      d["rot"]=e.Rotation*Math.PI/180;d["w"]=e.WidthFactor;d["ha"]=e.HorizontalAlignment;d["va"]=e.VerticalAlignment;
      d["font"]=e.FontName;
      d["boxWidth"]=e.BoxWidth;
      d["lineSpacing"]=e.LineSpacing;
      d["fontFile"]=e.FontFile;
      d["bigFontFile"]=e.BigFontFile;
      d["textStyle"]=e.TextStyle;
      d["fontSubstituted"]=e.FontSubstituted;
      if(e.TextBasis!=null)d["textBasis"]=e.TextBasis;
      break;
    case "IMAGE":
      d["t"]="IMG";d["bb"]=Box(e.Bounds);
      // Corners are listed as q2, the fourth corner q1+q2−q0, then q1 and q0. For example,
      // q0=(0,0), q1=(10,0), q2=(0,5) gives (0,5),(10,5),(10,0),(0,0).
      var q=e.Points;d["quad"]=new object[]{Pt(q[2]),Pt(new CyveRel.CadPoint(q[1].X+q[2].X-q[0].X,q[1].Y+q[2].Y-q[0].Y)),Pt(q[1]),Pt(q[0])};
      if(e.RawCodes!=null)d["oleRecord"]=e.RawCodes;
      // Embedded image data takes precedence over the file path. Any read or decode failure stores
      // the exception message in "imageError" and leaves "src" unset.
      try{ using(var bmp=e.ImageData!=null?CyveRel.OleImageDecoder.FromPackedDib(e.ImageData):CyveRel.OleImageDecoder.FromPackedDib(System.IO.File.ReadAllBytes(e.ImageFile))) using(var ms=new System.IO.MemoryStream()){ bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Png); d["src"]="data:image/png;base64,"+System.Convert.ToBase64String(ms.ToArray()); } }
      catch(Exception ex){ d["imageError"]=ex.Message; }
      break;
    case "POINT": d["p"]=Pt(e.Points[0]);break;
    case "REGION": d["t"]="REGION"; d["paths"]=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(e.Loops,Pts));break;
    case "FILL":
    case "HATCH":
      d["t"]="HATCH"; d["paths"]=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(e.Loops,Pts));
      // FILL is written as a hatch and is told apart only by "solid".
      d["solid"]=e.EntityType=="FILL";d["pat"]=e.HatchPattern;
      d["gradient"]=e.IsGradient;
      if(e.IsGradient){
       d["gradientName"]=e.GradientName;d["gradientColors"]=e.GradientColors;d["gradientAngle"]=e.GradientAngle;d["gradientShift"]=e.GradientShift;
      }
      d["pl"]=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(e.PatternLines,l=>new {o=Pt(l.Origin),d=Pt(l.Direction),step=Pt(l.Offset),dash=l.Dashes}));break;
    default:
      // Every type not named above, WIPEOUT included, is written as a point list with a closed
      // flag.
      d["t"]=e.EntityType=="WIPEOUT"?"WIPEOUT":"PLY"; d["pts"]=Pts(e.Points);d["closed"]=e.Closed;break;
  }
  if(e.EntityType=="WIPEOUT")d["frame"]=_frame;
  if(_packStyles){
   var rec=new object[_styleKeys.Length]; int m=0;
   // Each style key present in d sets bit i of the mask and is moved into rec. Records that differ
   // only in which keys are absent therefore get different styles. The 21 keys fit in the int
   // mask.
   for(int i=0;i<_styleKeys.Length;i++){ object v; if(d.TryGetValue(_styleKeys[i],out v)){rec[i]=v;m|=1<<i;d.Remove(_styleKeys[i]);} }
   var sig=new StyleKey(rec,m); int si;
   // A new signature gets the next index and a dictionary holding only its present keys, in
   // _styleKeys order.
   if(!_styleIds.TryGetValue(sig,out si)){si=_styles.Count;_styleIds[sig]=si;var nd=new System.Collections.Generic.Dictionary<string,object>();for(int i=0;i<_styleKeys.Length;i++)if((m&(1<<i))!=0)nd[_styleKeys[i]]=rec[i];_styles.Add(nd);}
   d["k"]=si;
  }
  return d;
}
public static object[] Ents(System.Collections.Generic.IEnumerable<CyveRel.CadEntity> ents){
  // Returns objects rather than JSON, so packing and compaction are switched off and clips are
  // inlined as point arrays in place of clipRef. Here "id" is always set, whereas Ent sets it only
  // in compact mode for positive ids.
  _compact=false;_packStyles=false;
  var list=System.Linq.Enumerable.ToList(ents);
  _clipIds.Clear();foreach(var e in list)if(e.Clips.Count>0&&!_clipIds.ContainsKey(e.Clips))_clipIds[e.Clips]=_clipIds.Count;
  return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(list,e=>{var d=Ent(e);d["id"]=e.Id;d.Remove("clipRef");if(e.Clips.Count>0)d["clips"]=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(e.Clips,cl=>System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cl.Points,Pt))));return (object)d;}));
}
/// <summary>
/// Takes the input path, the output path and an optional third argument passed to load in place of
/// the input path. Returns 0 on success, or 1 after printing the exception to standard error.
/// </summary>
internal static int Sub(string[] args){ try{ Convert(CyveRel.DxfImporter.load(args[0],args.Length>2?args[2]:args[0]), args[1], false, null, false); return 0; } catch(Exception ex){ Console.Error.WriteLine(ex.ToString()); return 1; } }
public static void Convert(CyveRel.CadDocument d,string output,bool compact=false,System.Collections.Generic.List<CyveRel.CadEntity> subset=null,bool packStyles=false){
  // Clearing every static table keeps ids from an earlier call out of this output.
  _compact=compact;_packStyles=packStyles;_styles.Clear();_styleIds.Clear();_geometry.Clear();_geometryIds.Clear();_frame=d.WipeFrame;_clipIds.Clear();var ents=subset??d.Entities;
  // Clip-set ids follow first appearance among the written entities. clipTable uses the same
  // order, so clipRef values index into it.
  var clipSets=System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ents,e=>e.Clips).Where(c=>c.Count>0)).ToArray();for(int ci=0;ci<clipSets.Length;ci++)_clipIds[clipSets[ci]]=ci;
  var json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=256};
  using(var w=new System.IO.StreamWriter(output,false,new System.Text.UTF8Encoding(false)))
  {
   // The JSON is assembled by hand in a fixed key order, with each section serialized separately
   // and joined by literal commas.
   w.Write("{\"v\":2,\"engine\":\"minolin-core-0.7\",\"units\":\"mm\",\"blocks\":");
   // Blocks missing from BlockUsage report 0 uses, and their entity list is always empty.
   w.Write(json.Serialize(System.Linq.Enumerable.ToDictionary(d.BlockSizes,k=>k.Key,k=>new {ents=new object[0],size=k.Value,uses=d.BlockUsage.ContainsKey(k.Key)?d.BlockUsage[k.Key]:0})));
   w.Write(",\"blockGroups\":");w.Write(json.Serialize(d.BlockGroups));
   w.Write(",\"clipTable\":");w.Write(json.Serialize(System.Linq.Enumerable.Select(clipSets,cs=>System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cs,c=>Pts(c.Points))))));
   w.Write(",\"layers\":");w.Write(json.Serialize(System.Linq.Enumerable.Select(d.Layers.Values,l=>new {name=l.Name,ci=l.ColorIndex,col=Hex(CyveRel.CadColorUtil.ToRgb(CyveRel.CadColorUtil.FromAci(l.ColorIndex,l.TrueColorRgb,System.Drawing.Color.White,System.Drawing.Color.White))),on=l.Visible})));
   w.Write(",\"fontInventory\":");w.Write(json.Serialize(CyveRel.AATFontHelper.ReportJson()));
   w.Write(",\"activeSpace\":");w.Write(json.Serialize(d.CurrentSpace));
   w.Write(",\"spaces\":");var orig=d.CurrentSpace;
   var spaceBounds=new System.Collections.Generic.Dictionary<string,object>();
   // CurrentSpace is switched to read each space's bounds and restored afterwards. With a layout
   // loader, spaces not in LoadedLayouts get null bounds.
   w.Write(json.Serialize(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(d.Layouts,s=>{ d.CurrentSpace=s; var b=d.LayoutLoader!=null&&!d.LoadedLayouts.Contains(s)?null:Box(d.Bounds); spaceBounds[s]=b;return new {name=s,loaded=d.LayoutLoader==null||d.LoadedLayouts.Contains(s),bounds=b};}))));
   // Restoring the space is required because extents is looked up by this space and later sections
   // read d.Bounds.
   d.CurrentSpace=orig;
   w.Write(",\"nextId\":1000000000");
   w.Write(",\"warnings\":");w.Write(json.Serialize(d.Messages));
   // If the original space is not among Layouts, the current bounds are used instead. An unloaded
   // space yields null here.
   w.Write(",\"extents\":");w.Write(json.Serialize(spaceBounds.ContainsKey(orig)?spaceBounds[orig]:Box(d.Bounds)));
   // Counts cover all document entities, not the subset, and total is imported plus skipped.
   w.Write(",\"stats\":");w.Write(json.Serialize(new {total=d.Entities.Count+d.UnsupportedCount,imported=d.Entities.Count,skipped=d.UnsupportedCount,types=System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.GroupBy(d.Entities,e=>e.EntityType),g=>g.Key,g=>g.Count())}));
   w.Write(",\"entities\":[");
   bool first=true;
   // Entities with no vertices are left out, and this includes types that would index Points[0].
   foreach(var e in ents){if(e.Points.Count==0)continue;if(!first)w.Write(',');first=false;
     // Entities go through WriteValue rather than the serializer, so doubles keep full G17
     // precision.
     var sb=new System.Text.StringBuilder();WriteValue(sb,Ent(e),json);w.Write(sb.ToString());}
   w.Write(']');
   // Styles and geometry must come last, because Ent and Pts fill those tables while the entities
   // are written.
   if(_packStyles)
    {
     w.Write(",\"styles\":");var sb2=new System.Text.StringBuilder();WriteValue(sb2,_styles,json);w.Write(sb2.ToString());
     w.Write(",\"geometry\":");w.Write(json.Serialize(_geometry));
    }
   w.Write('}');
  }
}
/// <summary>
/// Strings and dictionaries are themselves enumerable, so they must be checked before the generic
/// sequence case. Anonymous types and other objects fall through to the serializer.
/// </summary>
static void WriteValue(System.Text.StringBuilder b,object value,System.Web.Script.Serialization.JavaScriptSerializer json)
{
 if(value==null){b.Append("null");return;}
 if(value is string){WriteString(b,(string)value);return;}
 if(value is bool){b.Append((bool)value?"true":"false");return;}
 // G17 with the invariant culture round-trips exactly, e.g. 0.1 becomes 0.10000000000000001.
 if(value is double){b.Append(((double)value).ToString("G17",System.Globalization.CultureInfo.InvariantCulture));return;}
 if(value is int){b.Append((int)value);return;}
 var dict=value as System.Collections.IDictionary;
 if(dict!=null)
 {
  b.Append('{');bool f=true;
  foreach(System.Collections.DictionaryEntry kv in dict)
  {
   if(!f)b.Append(',');f=false;
   // Keys are cast to string, so a dictionary with non-string keys throws here.
   WriteString(b,(string)kv.Key);b.Append(':');WriteValue(b,kv.Value,json);
  }
  b.Append('}');return;
 }
 var seq=value as System.Collections.IEnumerable;
 if(seq!=null)
 {
  b.Append('[');bool f=true;
  foreach(var it in seq)
  {if(!f)b.Append(',');f=false;WriteValue(b,it,json);}
  b.Append(']');return;
 }
 b.Append(json.Serialize(value));
}
/// <summary>
/// Escapes quotes, backslashes and control characters. Other characters, non-ASCII included, are
/// written as is and rely on the UTF-8 writer.
/// </summary>
static void WriteString(System.Text.StringBuilder b,string s)
{
 b.Append('"');
 foreach(char c in s)
	switch(c)
	{
	 case '"':b.Append("\\\"");break;
	 case '\\':b.Append("\\\\");break;
	 case '\n':b.Append("\\n");break;
	 case '\r':b.Append("\\r");break;
	 case '\t':b.Append("\\t");break;
	 default:if(c<32)b.Append("\\u"+((int)c).ToString("x4"));else b.Append(c);break;
	}
 b.Append('"');
}
static System.Collections.Generic.Dictionary<System.Collections.Generic.List<CyveRel.ClipBoundary>,int> _clipIds=new System.Collections.Generic.Dictionary<System.Collections.Generic.List<CyveRel.ClipBoundary>,int>();
/// <summary>
/// Maps an encoded point list to its index in _geometry.
/// </summary>
static readonly System.Collections.Generic.Dictionary<string,int> _geometryIds=new System.Collections.Generic.Dictionary<string,int>();
static readonly System.Collections.Generic.List<string> _geometry=new System.Collections.Generic.List<string>();
static System.Collections.Generic.Dictionary<StyleKey,int> _styleIds=new System.Collections.Generic.Dictionary<StyleKey,int>();
static System.Collections.Generic.List<object> _styles=new System.Collections.Generic.List<object>();
/// <summary>
/// The order of these keys sets each key's bit in a StyleKey mask and the key order inside style
/// dictionaries.
/// </summary>
static readonly string[] _styleKeys={"layer","ci","col","core","hid","blockGroup","space","ancestors","clipRef","h","rot","w","ha","va","font","boxWidth","lineSpacing","fontFile","bigFontFile","textStyle","fontSubstituted"};
/// <summary>
/// Convert copies this from the document and adds it to every WIPEOUT entity. Ents does not set it,
/// so it keeps the value from the last Convert call.
/// </summary>
static bool _frame;
/// <summary>
/// Compares style records by mask and values, comparing lists element by element so equal ancestor
/// lists from different instances match. The hash is computed once, in the constructor.
/// </summary>
sealed class StyleKey:IEquatable<StyleKey>{
 public object[] Values;public int Mask;readonly int hash;
 static int HashOf(object o){if(o==null)return 0;var l=o as System.Collections.IList;if(l==null)return o.GetHashCode();int h=17;foreach(var x in l)h=h*31+HashOf(x);return h;}
 static bool Same(object a,object b){if(ReferenceEquals(a,b))return true;var l=a as System.Collections.IList;var m2=b as System.Collections.IList;if(l==null||m2==null)return Equals(a,b);if(l.Count!=m2.Count)return false;for(int i=0;i<l.Count;i++)if(!Same(l[i],m2[i]))return false;return true;}
 public StyleKey(object[] values,int mask){this.Values=values;this.Mask=mask;int h=mask;foreach(var e in values)h=h*31+HashOf(e);this.hash=h;}
 /// <summary>
 /// Comparing hashes first is a cheap rejection, and it stays consistent because HashOf and Same
 /// both treat lists by content.
 /// </summary>
 public bool Equals(StyleKey o){if(o==null||Mask!=o.Mask||hash!=o.hash)return false;for(int i=0;i<Values.Length;i++)if(!Same(Values[i],o.Values[i]))return false;return true;}
 public override bool Equals(object o){return Equals(o as StyleKey);}
 public override int GetHashCode(){return hash;}}
}
