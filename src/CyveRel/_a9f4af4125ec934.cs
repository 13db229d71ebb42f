using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace CyveRel {
public sealed class DrawingView : Control {
private readonly _aee5570b5d3243d _document; private _a5f454eb45c7d00 _prepared; private IntPtr _hdc; private IntPtr _hglrc; private _adb0f2be25fc15e _tessellator;
private readonly Dictionary<int,LodChain> _lodChains=new Dictionary<int,LodChain>();
private readonly Dictionary<long,CachedList> _batchLists=new Dictionary<long,CachedList>();
private readonly Dictionary<_a639f4e25d472b3,uint> _glyphLists=new Dictionary<_a639f4e25d472b3,uint>(); private readonly Dictionary<object,uint> _textures=new Dictionary<object,uint>();
private long _useCounter; private bool _panning; private Point _panStart, _mouse; private _aa651e61b6b41a8 _panCenter; private bool _spaceDown, _mouseInside;
public bool ShowGrid, ShowCrosshair, LightBackground, BlackBackground, Monochrome, CommandMode; public int SelectedId; public long FrameCount,ListBuildCount; public Action Overlay;
public double QueryMs,BuildMs,DrawMs,SwapMs,LineBuildMs,TextBuildMs,OtherBuildMs,SlowestBatchMs; public int ListCount;
public double DpiScale=1.0; public double Zoom{get;set;}=1.0; public string Tool="select"; public string GlInfo="",SlowestBatch=""; private string _visibleKey=""; private uint[] _callLists;
private readonly List<CachedView> _viewCache=new List<CachedView>();private List<int> _hatchBatches; private _a732ba838a87769 _cachedBox; private int _cachedLevel; public _aa651e61b6b41a8 Center{get;set;} public double FrameMs{get;private set;}
public event Action CameraChanged; public event Action<Exception> RenderFailed; public event Action<string,MouseEventArgs,int> Pointer; public event Action<KeyEventArgs,bool> Key;
public bool IsPanning=>_panning; public string[] Layers=>_document._a6785ccc0010507.ToArray();
public DrawingView(_aee5570b5d3243d document,_a5f454eb45c7d00 prepared){_document=document;_prepared=prepared;Dock=DockStyle.Fill;TabStop=true;SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.AllPaintingInWmPaint,true);}
/// <summary>
/// Sets class style 0x20 and window styles 0x02000000|0x04000000 on the window this control
/// creates.
/// </summary>
protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ClassStyle|=0x20;p.Style|=0x02000000|0x04000000;return p;}}
/// <summary>
/// Glyph lists and textures are only deleted while a context exists. Without a context the
/// dictionaries keep their ids.
/// </summary>
public void ReplaceScene(_a5f454eb45c7d00 prepared){ClearCache();if(_hglrc!=IntPtr.Zero){foreach(uint l in _glyphLists.Values)_a09d08aa119ef21.glDeleteLists(l,1);foreach(uint t in _textures.Values){uint x=t;_a09d08aa119ef21.glDeleteTextures(1,ref x);}_glyphLists.Clear();_textures.Clear();}_prepared=prepared;SelectedId=0;Invalidate();}
/// <summary>
/// List keys whose key/64 equals a batch index belong to that batch at any level. Its LOD chain is
/// dropped whole so it rebuilds consistently.
/// </summary>
public void InvalidateEntities(IEnumerable<_af74b52365adcd3> changed){_callLists=null;_viewCache.Clear();if(_hglrc==IntPtr.Zero)return;_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc);foreach(var en in changed)foreach(int index in _prepared._a964135c1634a52(en._ac8c43997df76bd))foreach(long key in _batchLists.Keys.Where(k=>k/64==index).ToArray()){var old=_batchLists[key];if(old.Batch._a7ecbda401dbb87.Any(i=>ReferenceEquals(i._ae4e95b8d39f57b,en))){_a09d08aa119ef21.glDeleteLists(old.ListId,1);_batchLists.Remove(key);_lodChains.Remove(index);}}Invalidate();}
/// <summary>
/// Requests a double-buffered RGBA pixel format with 24-bit depth and 8-bit stencil; the stencil is
/// needed by ApplyClip. Any failure releases partial GL state before rethrowing.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);try{_hdc=_a09d08aa119ef21.GetDC(Handle);var p=new _a09d08aa119ef21._a206c1897812f91{_a0e2cb1d10b0a25=(ushort)Marshal.SizeOf(typeof(_a09d08aa119ef21._a206c1897812f91)),_a90b2101bd974ee=1,_a30fda3fd0250b6=0x25,_a589d2788ec9cd6=32,_af7ffe3fd9aedfb=24,_a7dc55fade113df=8};int fmt=_a09d08aa119ef21.ChoosePixelFormat(_hdc,ref p);if(fmt==0||!_a09d08aa119ef21.SetPixelFormat(_hdc,fmt,ref p))throw new InvalidOperationException(_aad5c5981876bc7._s34);_hglrc=_a09d08aa119ef21.wglCreateContext(_hdc);if(_hglrc==IntPtr.Zero||!_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc))throw new InvalidOperationException(_aad5c5981876bc7._s35);_tessellator=new _adb0f2be25fc15e();GlInfo=Marshal.PtrToStringAnsi(_a09d08aa119ef21.glGetString(0x1F01))+" / "+Marshal.PtrToStringAnsi(_a09d08aa119ef21.glGetString(0x1F02));if(string.IsNullOrEmpty(GlInfo))throw new InvalidOperationException(_aad5c5981876bc7._s36);}catch{ReleaseGl();throw;}}
protected override void OnHandleDestroyed(EventArgs e){ReleaseGl();base.OnHandleDestroyed(e);}
/// <summary>
/// The context must be current for deletes to reach it, and is made not current before it is
/// deleted.
/// </summary>
private void ReleaseGl(){_callLists=null;_viewCache.Clear();_lodChains.Clear();if(_hglrc!=IntPtr.Zero){_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc);foreach(var g in _batchLists.Values)_a09d08aa119ef21.glDeleteLists(g.ListId,1);foreach(uint l in _glyphLists.Values)_a09d08aa119ef21.glDeleteLists(l,1);foreach(uint t in _textures.Values){uint x=t;_a09d08aa119ef21.glDeleteTextures(1,ref x);}_batchLists.Clear();_glyphLists.Clear();_textures.Clear();if(_tessellator!=null){_tessellator.Dispose();_tessellator=null;}_a09d08aa119ef21.wglMakeCurrent(IntPtr.Zero,IntPtr.Zero);_a09d08aa119ef21.wglDeleteContext(_hglrc);_hglrc=IntPtr.Zero;}if(_hdc!=IntPtr.Zero){_a09d08aa119ef21.ReleaseDC(Handle,_hdc);_hdc=IntPtr.Zero;}}
/// <summary>
/// Leaves a 50-pixel margin and guards against zero-size extents. Zoom never falls below 1e-7.
/// </summary>
public void ZoomExtents(){var ext=_document._a6949c90c211ed0();Center=new _aa651e61b6b41a8(ext._acee42cd422a87c+ext._af4c0d636986124/2,ext._aed3b7dfe9cee95+ext._a57af598e457fab/2);Zoom=Math.Max(1e-7,Math.Min(Math.Max(1,Width-50)/Math.Max(1e-9,ext._af4c0d636986124),Math.Max(1,Height-50)/Math.Max(1e-9,ext._a57af598e457fab)));RaiseCameraChanged();}
public _aa651e61b6b41a8 ScreenToWorld(Point p){return new _aa651e61b6b41a8(Center._a2a0bfeb9222107+(p.X-Width*0.5)/Zoom,Center._a8c815ddc2b532f-(p.Y-Height*0.5)/Zoom);}
/// <summary>
/// Keeps the world point under the cursor fixed while zooming. Zoom is clamped to 1e-7..100000.
/// </summary>
public void ZoomAt(Point p,double factor){var anchor=ScreenToWorld(p);Zoom=Math.Max(1e-7,Math.Min(100000,Zoom*factor));Center=new _aa651e61b6b41a8(anchor._a2a0bfeb9222107-(p.X-Width*0.5)/Zoom,anchor._a8c815ddc2b532f+(p.Y-Height*0.5)/Zoom);RaiseCameraChanged();}
private void RaiseCameraChanged(){Invalidate();CameraChanged?.Invoke();}
public void ClearCache(){_callLists=null;_viewCache.Clear();_lodChains.Clear();if(_hglrc==IntPtr.Zero)return;_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc);foreach(var g in _batchLists.Values)_a09d08aa119ef21.glDeleteLists(g.ListId,1);_batchLists.Clear();}
/// <summary>
/// Exponential mapping makes equal wheel steps zoom by equal ratios. One 120 notch gives e^0.192,
/// about 1.21.
/// </summary>
protected override void OnMouseWheel(MouseEventArgs e){ZoomAt(e.Location,Math.Exp(e.Delta*0.0016));base.OnMouseWheel(e);}
protected override void OnMouseDown(MouseEventArgs e){Focus();
// Middle button, right button outside command mode, or left button with Space held or the pan tool
// starts panning. Panning uses the camera captured at press time.
if(e.Button==MouseButtons.Middle||(!CommandMode&&e.Button==MouseButtons.Right)||(e.Button==MouseButtons.Left&&(_spaceDown||Tool=="pan"))){_panning=true;_panStart=e.Location;_panCenter=Center;Capture=true;Cursor=Cursors.Hand;}
else{Capture=true;int id=0;if(e.Button==MouseButtons.Left&&Tool=="select"){int hit=_document._a0f21dbe581a5d3(ScreenToWorld(e.Location),6*DpiScale/Zoom);id=hit>=0?_prepared._a7ecbda401dbb87[hit]._ae4e95b8d39f57b._a1bfaf91d0b106f:0;if(!CommandMode){SelectedId=id;Invalidate();}}Pointer?.Invoke("down",e,id);}
base.OnMouseDown(e);}
/// <summary>
/// Panning offsets from the center at press time, not incrementally, so rounding never accumulates.
/// </summary>
protected override void OnMouseMove(MouseEventArgs e){_mouse=e.Location;_mouseInside=true;if(_panning){Center=new _aa651e61b6b41a8(_panCenter._a2a0bfeb9222107-(e.X-_panStart.X)/Zoom,_panCenter._a8c815ddc2b532f+(e.Y-_panStart.Y)/Zoom);RaiseCameraChanged();}else{if(ShowCrosshair)Invalidate();Pointer?.Invoke("move",e,0);}base.OnMouseMove(e);}
protected override void OnMouseLeave(EventArgs e){_mouseInside=false;if(ShowCrosshair)Invalidate();base.OnMouseLeave(e);}
protected override void OnMouseUp(MouseEventArgs e){if(_panning){_panning=false;Capture=false;Cursor=Cursors.Default;RaiseCameraChanged();}else{Capture=false;Pointer?.Invoke("up",e,0);}base.OnMouseUp(e);}
protected override void OnMouseDoubleClick(MouseEventArgs e){Pointer?.Invoke("double",e,0);base.OnMouseDoubleClick(e);}
/// <summary>
/// Losing capture from outside ends any pan so the cursor and state do not stick.
/// </summary>
protected override void OnMouseCaptureChanged(EventArgs e){if(!Capture){_panning=false;Cursor=Cursors.Default;}base.OnMouseCaptureChanged(e);}
protected override void OnLostFocus(EventArgs e){_spaceDown=false;_panning=false;Capture=false;base.OnLostFocus(e);}
/// <summary>
/// Every key is treated as input so arrows, Tab and Space reach OnKeyDown.
/// </summary>
protected override bool IsInputKey(Keys keyData){return true;}
protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Space)_spaceDown=true;if(CommandMode){Key?.Invoke(e,false);e.Handled=true;e.SuppressKeyPress=true;}else{if(e.KeyCode==Keys.F)ZoomExtents();if(e.KeyCode==Keys.Escape){SelectedId=0;Invalidate();}}base.OnKeyDown(e);}
protected override void OnKeyUp(KeyEventArgs e){if(e.KeyCode==Keys.Space)_spaceDown=false;if(CommandMode)Key?.Invoke(e,true);base.OnKeyUp(e);}
protected override void OnResize(EventArgs e){base.OnResize(e);Invalidate();}
protected override void OnPaintBackground(PaintEventArgs e){}
protected override void OnPaint(PaintEventArgs e){try{if(_hglrc!=IntPtr.Zero)RenderFrame(true);}catch(Exception ex){if(RenderFailed!=null)RenderFailed(ex);else throw;}}
/// <summary>
/// Near-white colours are darkened on a light background so they stay visible. Monochrome forces
/// black or white.
/// </summary>
private void SetColor(Color c){if(Monochrome)c=LightBackground?Color.Black:Color.White;else if(LightBackground&&c.R>245&&c.G>245&&c.B>245)c=Color.FromArgb(32,40,48);_a09d08aa119ef21.glColor4ub(c.R,c.G,c.B,255);}
private static List<List<_aa651e61b6b41a8>> Flatten(GraphicsPath path){var loops=new List<List<_aa651e61b6b41a8>>();if(path==null||path.PointCount==0)return loops;
// Tolerance 0.0005 gives fine flattening. Subpath starts (type&7==0) begin a new loop. The close
// flag (0x80) repeats the first point, but only when the loop has more than one point.
using(var flat=(GraphicsPath)path.Clone()){flat.Flatten(null,0.0005f);PointF[] pts=flat.PathPoints;byte[] types=flat.PathTypes;List<_aa651e61b6b41a8> cur=null;for(int i=0;i<pts.Length;i++){if((types[i]&7)==0||cur==null){cur=new List<_aa651e61b6b41a8>();loops.Add(cur);}cur.Add(new _aa651e61b6b41a8(pts[i].X,pts[i].Y));if((types[i]&0x80)!=0&&cur.Count>1)cur.Add(cur[0]);}}
return loops;}
private static void DrawLoops(IEnumerable<List<_aa651e61b6b41a8>> loops){foreach(var loop in loops){if(loop.Count<2)continue;_a09d08aa119ef21.glBegin(3);foreach(var p in loop)_a09d08aa119ef21.glVertex2d(p._a2a0bfeb9222107,p._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();}}
/// <summary>
/// Stencil testing is always switched off first, so a batch without clips is never tested against
/// the previous batch's stencil.
/// </summary>
private void ApplyClip(_a5f454eb45c7d00._aba6975226cf7e4 batch){_a09d08aa119ef21.glDisable(0x0B90);if(batch._a55d78b6648e29a.Count==0)return;
_a09d08aa119ef21.glEnable(0x0B90);_a09d08aa119ef21.glStencilMask(0xFF);_a09d08aa119ef21.glClearStencil(0);_a09d08aa119ef21.glClear(0x400);_a09d08aa119ef21.glColorMask(0,0,0,0);
// Each clip loop gets its own stencil bit, so at most 8 clips fit in the 8-bit mask. Example:
// three clips set bits 1, 2 and 4, so all becomes 7. The invert op toggles the bit for each
// covering triangle, giving even-odd fill per clip.
int bit=1;int all=0;foreach(var clip in batch._a55d78b6648e29a){if(bit>128)throw new NotSupportedException(_aad5c5981876bc7._s37);_a09d08aa119ef21.glStencilMask((uint)bit);_a09d08aa119ef21.glStencilFunc(0x207,bit,0xFF);_a09d08aa119ef21.glStencilOp(0x1E00,0x1E00,0x1E01);_tessellator._aeaf3391ca1f8d4(new[]{clip._a38c45b39a3e75b});all|=bit;bit<<=1;}
// Drawing then passes only where every clip bit is set, which is the intersection of all clips.
// Stencil writes are masked off so later geometry does not disturb it.
_a09d08aa119ef21.glColorMask(1,1,1,1);_a09d08aa119ef21.glStencilMask(0);_a09d08aa119ef21.glStencilFunc(0x202,all,(uint)all);_a09d08aa119ef21.glStencilOp(0x1E00,0x1E00,0x1E00);}
/// <summary>
/// A new chain starts with BuiltLevel -31, one below the lowest clamped level, so the loop below
/// treats no level as built yet.
/// </summary>
private void CollectLod(int index,int level,List<uint> calls){LodChain chain;if(!_lodChains.TryGetValue(index,out chain)){chain=new LodChain{BuiltLevel=-31};_lodChains[index]=chain;}
if(chain.Lists.Count==0){var first=GetBatchList(index,level,0);first.Level=int.MinValue;chain.Lists.Add(first);chain.BuiltLevel=level;}
for(int lv=chain.BuiltLevel+1;lv<=level;lv++){double before=Math.Pow(2,lv-1);double now=Math.Pow(2,lv);bool grows=false;foreach(var item in _prepared._a37cc74cc6a1e20[index]._a7ecbda401dbb87){double size=Math.Max(item._ac8c43997df76bd._af4c0d636986124,item._ac8c43997df76bd._a57af598e457fab);if(item._ae4e95b8d39f57b._ad67074a87d2d92&&size*now>=0.15&&size*before<0.15){grows=true;break;}}if(grows){var extra=GetBatchList(index,lv,before);extra.Level=lv;chain.Lists.Add(extra);}chain.BuiltLevel=lv;}
// Only lists at or below the current level are called, so zooming out drops finer detail without
// rebuilding.
foreach(var list in chain.Lists)if(list.Level<=level){list.LastUse=++_useCounter;calls.Add(list.ListId);}}
/// <summary>
/// Cache key packs batch index and level: index*64 plus a slot, where levels -30..30 map to 0..60
/// and the default level 31 maps to 63. Example: index 5, level 2 gives 5*64+32=352.
/// InvalidateEntities relies on key/64 recovering the index, so levels must stay within -30..30 or
/// keys collide across batches.
/// </summary>
private CachedList GetBatchList(int index,int level=31,double previousScale=0){long key=index*64L+(level==31?63:level+30);CachedList cached;
if(_batchLists.TryGetValue(key,out cached)){cached.LastUse=++_useCounter;return cached;}
var batch=_prepared._a37cc74cc6a1e20[index];
// Glyph lists and textures are created before glNewList opens. Creating lists or uploading
// textures while another list is being compiled is not allowed.
if(!batch._a98a0172171d832)foreach(var item in batch._a7ecbda401dbb87){if(item._ae4e95b8d39f57b._a4734ed957dd6c4=="TEXT")GetGlyphList(item._ae4e95b8d39f57b);else if(item._ae4e95b8d39f57b._a4734ed957dd6c4=="IMAGE"||item._ae4e95b8d39f57b._a9980c212c9232a)GetTexture(item._ae4e95b8d39f57b);}
uint id=_a09d08aa119ef21.glGenLists(1);if(id==0)throw new InvalidOperationException(_aad5c5981876bc7._s38);
cached=new CachedList{ListId=id,Batch=batch,LastUse=++_useCounter};
_a09d08aa119ef21.glNewList(id,0x1300);
// Geometry is stored relative to the batch origin and translated back. This keeps float vertex
// data precise for large world coordinates.
try{ApplyClip(batch);_a09d08aa119ef21.glPushMatrix();var origin=batch._aaa7b2dab71518c;_a09d08aa119ef21.glTranslated(origin._a2a0bfeb9222107,origin._a8c815ddc2b532f,0);
if(batch._a98a0172171d832){var data=new List<float>();double scale=Math.Pow(2,level);
foreach(var item in batch._a7ecbda401dbb87){var en=item._ae4e95b8d39f57b;if(!en._ad67074a87d2d92)continue;double size=Math.Max(item._ac8c43997df76bd._af4c0d636986124,item._ac8c43997df76bd._a57af598e457fab);if(size*scale<0.15)continue;if(previousScale>0&&size*previousScale>=0.15)continue;
var pts=item._a38c45b39a3e75b;Color color=en._a474cfd758baba3;if(Monochrome)color=LightBackground?Color.Black:Color.White;else if(LightBackground&&color.R>245&&color.G>245&&color.B>245)color=Color.FromArgb(32,40,48);
// Polylines become separate line segments, so each interior point is emitted twice. Closed items
// add a last-to-first segment.
for(int i=1;i<pts.Count;i++){AddVertex(data,pts[i-1],origin,color);AddVertex(data,pts[i],origin,color);}
if(en._aee5cbd7c1abd74&&pts.Count>1){AddVertex(data,pts[pts.Count-1],origin,color);AddVertex(data,pts[0],origin,color);}}
// Each vertex has 5 floats (x, y, r, g, b), 20 bytes in total. Colour begins 8 bytes in, and the
// vertex count is length/5. The array is pinned only while the draw call is recorded into the
// list.
if(data.Count>0){float[] arr=data.ToArray();GCHandle pin=GCHandle.Alloc(arr,GCHandleType.Pinned);try{IntPtr ptr=pin.AddrOfPinnedObject();_a09d08aa119ef21.glEnableClientState(0x8074);_a09d08aa119ef21.glEnableClientState(0x8076);_a09d08aa119ef21.glVertexPointer(2,0x1406,20,ptr);_a09d08aa119ef21.glColorPointer(3,0x1406,20,new IntPtr(ptr.ToInt64()+8));_a09d08aa119ef21.glDrawArrays(1,0,arr.Length/5);}finally{_a09d08aa119ef21.glDisableClientState(0x8076);_a09d08aa119ef21.glDisableClientState(0x8074);pin.Free();}}}
else{Func<_aa651e61b6b41a8,_aa651e61b6b41a8> local=p=>new _aa651e61b6b41a8(p._a2a0bfeb9222107-origin._a2a0bfeb9222107,p._a8c815ddc2b532f-origin._a8c815ddc2b532f);
foreach(var item in batch._a7ecbda401dbb87){var en=item._ae4e95b8d39f57b;SetColor(en._a474cfd758baba3);string type=en._a4734ed957dd6c4;
if(type=="REGION")DrawLoops(en._a39690d1e92c0d0.Select(loop=>loop.Select(local).Concat(loop.Count>0?new[]{local(loop[0])}:new _aa651e61b6b41a8[0]).ToList()));
else if(type=="FILL"&&!en._a9980c212c9232a)_tessellator._aeaf3391ca1f8d4(en._a39690d1e92c0d0.Select(loop=>loop.Select(local).ToList()));
else if(type=="WIPEOUT"){_a09d08aa119ef21.glColor4ub(LightBackground?(byte)255:(byte)(BlackBackground?0:7),LightBackground?(byte)255:(byte)(BlackBackground?0:13),LightBackground?(byte)255:(byte)(BlackBackground?0:23),255);_tessellator._aeaf3391ca1f8d4(en._a39690d1e92c0d0.Select(loop=>loop.Select(local).ToList()));}
else if(type=="POINT"){_a09d08aa119ef21.glBegin(0);_a09d08aa119ef21.glVertex2d(en._a38c45b39a3e75b[0]._a2a0bfeb9222107-origin._a2a0bfeb9222107,en._a38c45b39a3e75b[0]._a8c815ddc2b532f-origin._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();}
else if(type=="HATCH"&&!item._a099017cab4d09e){_a09d08aa119ef21.glPushMatrix();_a09d08aa119ef21.glTranslated(item._a34741f98ab7f9e._a2a0bfeb9222107-origin._a2a0bfeb9222107,item._a34741f98ab7f9e._a8c815ddc2b532f-origin._a8c815ddc2b532f,0);DrawLoops(Flatten(item._adb90637a1cdef9));_a09d08aa119ef21.glPopMatrix();_a09d08aa119ef21.glBegin(0);foreach(var dot in item._ad9123b7383b8de??new List<_aa651e61b6b41a8>())_a09d08aa119ef21.glVertex2d(dot._a2a0bfeb9222107-origin._a2a0bfeb9222107,dot._a8c815ddc2b532f-origin._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();}}}
_a09d08aa119ef21.glPopMatrix();
// Text, images and gradients are drawn after the pop, in world coordinates, because their own
// transforms and points are not relative to the origin.
if(!batch._a98a0172171d832)foreach(var item in batch._a7ecbda401dbb87){var en=item._ae4e95b8d39f57b;if(!en._ad67074a87d2d92)continue;if(en._a4734ed957dd6c4=="TEXT")DrawText(en);else if(en._a4734ed957dd6c4=="IMAGE")DrawImage(en);else if(en._a9980c212c9232a)DrawGradient(en);}}
finally{_a09d08aa119ef21.glEndList();}
_batchLists[key]=cached;ListBuildCount++;return cached;}
private static void AddVertex(List<float> data,_aa651e61b6b41a8 p,_aa651e61b6b41a8 origin,Color c){data.Add((float)(p._a2a0bfeb9222107-origin._a2a0bfeb9222107));data.Add((float)(p._a8c815ddc2b532f-origin._a8c815ddc2b532f));data.Add(c.R/255f);data.Add(c.G/255f);data.Add(c.B/255f);}
/// <summary>
/// Glyph lists are shared by glyph key, so equal text shapes are compiled only once.
/// </summary>
private uint GetGlyphList(_af74b52365adcd3 en){var glyph=_ae027181aab9bb5._a55810eeb47ab3c(en)??_ae027181aab9bb5._a26b63f0c569b12(en);uint list;
if(!_glyphLists.TryGetValue(glyph,out list)){list=_a09d08aa119ef21.glGenLists(1);if(list==0)throw new InvalidOperationException(_aad5c5981876bc7._s39);_a09d08aa119ef21.glNewList(list,0x1300);try{_tessellator._aeaf3391ca1f8d4(Flatten(glyph._ab3ccc8805375e1));DrawLoops(Flatten(glyph._a797f31f8528076));}finally{_a09d08aa119ef21.glEndList();}_glyphLists[glyph]=list;ListBuildCount++;}
return list;}
private void DrawText(_af74b52365adcd3 en){uint list=GetGlyphList(en);double[] m=_ae027181aab9bb5._a81f65281f74770(en);_a09d08aa119ef21.glPushMatrix();_a09d08aa119ef21.glTranslated(en._a38c45b39a3e75b[0]._a2a0bfeb9222107,en._a38c45b39a3e75b[0]._a8c815ddc2b532f,0);_a09d08aa119ef21.glMultMatrixd(new double[]{m[0],m[1],0,0,m[2],m[3],0,0,0,0,1,0,0,0,0,1});SetColor(en._a474cfd758baba3);_a09d08aa119ef21.glCallList(list);_a09d08aa119ef21.glPopMatrix();}
/// <summary>
/// Images share a texture by their source reference, or by the fallback field when that is null.
/// Gradients are keyed per entity.
/// </summary>
private uint GetTexture(_af74b52365adcd3 en){object key=en._a4734ed957dd6c4!="IMAGE"?en:(en._a74c66a6e7edd1b==null?(object)en._a88139cdee9d32c:en._a74c66a6e7edd1b);uint tex;
if(_textures.TryGetValue(key,out tex))return tex;
using(Bitmap bmp=en._a4734ed957dd6c4=="IMAGE"?LoadImage(en):RenderGradient(en)){if(bmp==null)throw new InvalidOperationException("图片资源无法解码。");
// Clamp-to-edge and linear filtering stop gradient and image edges from wrapping.
_a09d08aa119ef21.glGenTextures(1,out tex);_a09d08aa119ef21.glBindTexture(0x0DE1,tex);_a09d08aa119ef21.glTexParameteri(0x0DE1,0x2801,0x2601);_a09d08aa119ef21.glTexParameteri(0x0DE1,0x2800,0x2601);_a09d08aa119ef21.glTexParameteri(0x0DE1,0x2802,0x812F);_a09d08aa119ef21.glTexParameteri(0x0DE1,0x2803,0x812F);
BitmapData data=bmp.LockBits(new Rectangle(0,0,bmp.Width,bmp.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
try{_a09d08aa119ef21.glPixelStorei(0x0CF5,4);_a09d08aa119ef21.glTexImage2D(0x0DE1,0,0x1908,bmp.Width,bmp.Height,0,0x80E1,0x1401,data.Scan0);}finally{bmp.UnlockBits(data);}
_textures[key]=tex;ListBuildCount++;return tex;}}
private Bitmap LoadImage(_af74b52365adcd3 en){var img=_document._a533083a8ad2cb6(en);if(img!=null)return new Bitmap(img);return MissingImage();}
private static Bitmap MissingImage(){var bmp=new Bitmap(32,32);using(var g=Graphics.FromImage(bmp)){g.Clear(Color.FromArgb(16,24,34));g.DrawRectangle(Pens.Orange,1,1,29,29);g.DrawLine(Pens.Orange,2,2,29,29);g.DrawLine(Pens.Orange,2,29,29,2);}return bmp;}
/// <summary>
/// The gradient is drawn into a fixed 256x256 square with Y flipped, then stretched over the
/// entity's box by texgen.
/// </summary>
private static Bitmap RenderGradient(_af74b52365adcd3 en){var bmp=new Bitmap(256,256);var copy=en._afb85dd3cd0ee27();copy._a39690d1e92c0d0=new List<List<_aa651e61b6b41a8>>{new List<_aa651e61b6b41a8>{new _aa651e61b6b41a8(0,0),new _aa651e61b6b41a8(256,0),new _aa651e61b6b41a8(256,256),new _aa651e61b6b41a8(0,256)}};copy._a38c45b39a3e75b=copy._a39690d1e92c0d0[0];
using(var g=Graphics.FromImage(bmp)){if(!_aed418f68f27371._aa318f2f3b09da8(g,copy,p=>new PointF((float)p._a2a0bfeb9222107,(float)(256-p._a8c815ddc2b532f))))throw new NotSupportedException("未支持的渐变类型。");}
return bmp;}
private void DrawImage(_af74b52365adcd3 en){_a09d08aa119ef21.glEnable(0x0DE1);_a09d08aa119ef21.glBindTexture(0x0DE1,GetTexture(en));_a09d08aa119ef21.glColor4ub(255,255,255,255);var a=en._a38c45b39a3e75b;
_a09d08aa119ef21.glBegin(7);_a09d08aa119ef21.glTexCoord2d(0,1);_a09d08aa119ef21.glVertex2d(a[0]._a2a0bfeb9222107,a[0]._a8c815ddc2b532f);_a09d08aa119ef21.glTexCoord2d(1,1);_a09d08aa119ef21.glVertex2d(a[1]._a2a0bfeb9222107,a[1]._a8c815ddc2b532f);_a09d08aa119ef21.glTexCoord2d(1,0);_a09d08aa119ef21.glVertex2d(a[1]._a2a0bfeb9222107+a[2]._a2a0bfeb9222107-a[0]._a2a0bfeb9222107,a[1]._a8c815ddc2b532f+a[2]._a8c815ddc2b532f-a[0]._a8c815ddc2b532f);_a09d08aa119ef21.glTexCoord2d(0,0);_a09d08aa119ef21.glVertex2d(a[2]._a2a0bfeb9222107,a[2]._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();
_a09d08aa119ef21.glDisable(0x0DE1);}
private void DrawGradient(_af74b52365adcd3 en){if(Monochrome){SetColor(en._a474cfd758baba3);_tessellator._aeaf3391ca1f8d4(en._a39690d1e92c0d0);return;}
var box=en._a9fac24b25ccdd8;if(box._af4c0d636986124<=0||box._a57af598e457fab<=0)return;
_a09d08aa119ef21.glEnable(0x0DE1);_a09d08aa119ef21.glBindTexture(0x0DE1,GetTexture(en));_a09d08aa119ef21.glColor4ub(255,255,255,255);
_a09d08aa119ef21.glTexGeni(0x2000,0x2500,0x2401);_a09d08aa119ef21.glTexGeni(0x2001,0x2500,0x2401);
// Texgen maps the box left edge to s=0 and its right edge to s=1. It maps the top to t=0 and the
// bottom to t=1, which matches the flipped bitmap.
_a09d08aa119ef21.glTexGendv(0x2000,0x2501,new double[]{1/box._af4c0d636986124,0,0,-box._acee42cd422a87c/box._af4c0d636986124});_a09d08aa119ef21.glTexGendv(0x2001,0x2501,new double[]{0,-1/box._a57af598e457fab,0,box._a1581ef130777b9/box._a57af598e457fab});
_a09d08aa119ef21.glEnable(0x0C60);_a09d08aa119ef21.glEnable(0x0C61);
try{_tessellator._aeaf3391ca1f8d4(en._a39690d1e92c0d0);}finally{_a09d08aa119ef21.glDisable(0x0C60);_a09d08aa119ef21.glDisable(0x0C61);_a09d08aa119ef21.glDisable(0x0DE1);}}
public void DrawPaths(IEnumerable<List<_aa651e61b6b41a8>> paths,Color color,bool fill){SetColor(color);if(fill){_tessellator._aeaf3391ca1f8d4(paths);return;}DrawLoops(paths);}
public uint CreateLabelList(string text){_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc);uint list=_a09d08aa119ef21.glGenLists(1);
using(var path=new GraphicsPath())using(var family=new FontFamily("Microsoft YaHei UI")){path.AddString(text,family,0,11f,PointF.Empty,StringFormat.GenericTypographic);_a09d08aa119ef21.glNewList(list,0x1300);try{_tessellator._aeaf3391ca1f8d4(Flatten(path));}finally{_a09d08aa119ef21.glEndList();}}
return list;}
/// <summary>
/// Labels are built in pixels with Y down, so they are scaled by DpiScale/Zoom with Y flipped and
/// offset 12 by -24 from the anchor.
/// </summary>
public void DrawLabel(uint list,_aa651e61b6b41a8 at,Color color){SetColor(color);_a09d08aa119ef21.glPushMatrix();_a09d08aa119ef21.glTranslated(at._a2a0bfeb9222107,at._a8c815ddc2b532f,0);_a09d08aa119ef21.glScaled(DpiScale/Zoom,-DpiScale/Zoom,1);_a09d08aa119ef21.glTranslated(12,-24,0);_a09d08aa119ef21.glCallList(list);_a09d08aa119ef21.glPopMatrix();}
private void DrawGrid(_a732ba838a87769 box){if(!ShowGrid||LightBackground||BlackBackground)return;
// Picks a power of ten near 80 pixels, then widens by 5 below 40 pixels or halves above 260.
// Example: 2 pixels per unit gives step 10 at 20 pixels, widened to 50.
double pxPerUnit=Zoom/DpiScale;double step=Math.Pow(10,Math.Floor(Math.Log10(80/pxPerUnit)));double px=step*pxPerUnit;if(px<40)step*=5;else if(px>260)step/=2;
if(double.IsInfinity(step)||step<=0)return;
_a09d08aa119ef21.glColor4ub(94,196,255,12);_a09d08aa119ef21.glBegin(1);
// Line count is capped at 1000 per axis.
double start=Math.Floor(box._acee42cd422a87c/step)*step;for(int i=0;i<Math.Min(1000,Math.Ceiling(box._af4c0d636986124/step)+2);i++){double x=start+i*step;_a09d08aa119ef21.glVertex2d(x,box._aed3b7dfe9cee95);_a09d08aa119ef21.glVertex2d(x,box._a1581ef130777b9);}
start=Math.Floor(box._aed3b7dfe9cee95/step)*step;for(int i=0;i<Math.Min(1000,Math.Ceiling(box._a57af598e457fab/step)+2);i++){double y=start+i*step;_a09d08aa119ef21.glVertex2d(box._acee42cd422a87c,y);_a09d08aa119ef21.glVertex2d(box._ac91443304abbf7,y);}
_a09d08aa119ef21.glEnd();}
/// <summary>
/// Leaves a gap of 12 device-scaled pixels around the cursor.
/// </summary>
private void DrawCrosshair(_a732ba838a87769 box){if(!ShowCrosshair||!_mouseInside||_panning)return;var m=ScreenToWorld(_mouse);double gap=12*DpiScale/Zoom;
_a09d08aa119ef21.glColor4ub(53,224,255,41);_a09d08aa119ef21.glBegin(1);
_a09d08aa119ef21.glVertex2d(box._acee42cd422a87c,m._a8c815ddc2b532f);_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107-gap,m._a8c815ddc2b532f);_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107+gap,m._a8c815ddc2b532f);_a09d08aa119ef21.glVertex2d(box._ac91443304abbf7,m._a8c815ddc2b532f);
_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107,box._aed3b7dfe9cee95);_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107,m._a8c815ddc2b532f-gap);_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107,m._a8c815ddc2b532f+gap);_a09d08aa119ef21.glVertex2d(m._a2a0bfeb9222107,box._a1581ef130777b9);
_a09d08aa119ef21.glEnd();}
public void DeleteList(uint list){if(_hglrc==IntPtr.Zero)return;_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc);_a09d08aa119ef21.glDeleteLists(list,1);}
public void RenderFrame(bool present){if(_hglrc==IntPtr.Zero||Width<1||Height<1)return;var watch=Stopwatch.StartNew();
if(!_a09d08aa119ef21.wglMakeCurrent(_hdc,_hglrc))throw new InvalidOperationException(_aad5c5981876bc7._s3a);
_a09d08aa119ef21.glViewport(0,0,Width,Height);_a09d08aa119ef21.glDisable(0x0B90);
_a09d08aa119ef21.glClearColor(LightBackground?1f:BlackBackground?0f:0.02745098f,LightBackground?1f:BlackBackground?0f:0.050980393f,LightBackground?1f:BlackBackground?0f:0.09019608f,1f);
_a09d08aa119ef21.glClear(0x4000);_a09d08aa119ef21.glEnable(0x0BE2);_a09d08aa119ef21.glBlendFunc(0x302,0x303);
// World units map to pixels by Zoom, with Center at the middle of the viewport. This matches
// ScreenToWorld.
_a09d08aa119ef21.glMatrixMode(0x1701);_a09d08aa119ef21.glLoadIdentity();_a09d08aa119ef21.glOrtho(-Width/(2*Zoom),Width/(2*Zoom),-Height/(2*Zoom),Height/(2*Zoom),-1,1);
_a09d08aa119ef21.glMatrixMode(0x1700);_a09d08aa119ef21.glLoadIdentity();_a09d08aa119ef21.glTranslated(-Center._a2a0bfeb9222107,-Center._a8c815ddc2b532f,0);
var view=new _a732ba838a87769(Center._a2a0bfeb9222107-Width/(2*Zoom),Center._a8c815ddc2b532f-Height/(2*Zoom),Width/Zoom,Height/Zoom);
// Level is ceil(log2 Zoom) clamped to -30..30. Example: Zoom 3 gives level 2. The clamp keeps the
// batch cache key slots valid.
int level=Math.Max(-30,Math.Min(30,(int)Math.Ceiling(Math.Log(Zoom,2))));
string layerKey=string.Join("|",_document._a6785ccc0010507.OrderBy(n=>n));
bool reuse=_callLists!=null&&_cachedLevel==level&&_visibleKey==layerKey&&view._acee42cd422a87c>=_cachedBox._acee42cd422a87c&&view._ac91443304abbf7<=_cachedBox._ac91443304abbf7&&view._aed3b7dfe9cee95>=_cachedBox._aed3b7dfe9cee95&&view._a1581ef130777b9<=_cachedBox._a1581ef130777b9;
// Falls back to the last 8 views, newest first, whose padded box still contains the current view
// at the same level and layer set.
if(!reuse)for(int i=_viewCache.Count-1;i>=0;i--){var cv=_viewCache[i];if(cv.Level==level&&cv.LayerKey==layerKey&&view._acee42cd422a87c>=cv.Box._acee42cd422a87c&&view._ac91443304abbf7<=cv.Box._ac91443304abbf7&&view._aed3b7dfe9cee95>=cv.Box._aed3b7dfe9cee95&&view._a1581ef130777b9<=cv.Box._a1581ef130777b9){_callLists=cv.Lists;_hatchBatches=cv.HatchBatches;_cachedBox=cv.Box;_cachedLevel=level;_visibleKey=layerKey;reuse=true;break;}}
QueryMs=0;BuildMs=0;LineBuildMs=0;TextBuildMs=0;OtherBuildMs=0;SlowestBatchMs=0;SlowestBatch="";
// The cached box pads the view by 30% on each side (1.6 times the size), so small pans reuse the
// same call lists without a new query.
if(!reuse){_cachedBox=new _a732ba838a87769(view._acee42cd422a87c-view._af4c0d636986124*0.3,view._aed3b7dfe9cee95-view._a57af598e457fab*0.3,view._af4c0d636986124*1.6,view._a57af598e457fab*1.6);var calls=new List<uint>();_hatchBatches=new List<int>();
var indices=_prepared._a0cf5ac3501024a(_cachedBox,Math.Pow(2,level),_document._a6785ccc0010507);QueryMs=watch.Elapsed.TotalMilliseconds;
foreach(int index in indices){var batch=_prepared._a37cc74cc6a1e20[index];double started=watch.Elapsed.TotalMilliseconds;if(batch._a98a0172171d832)CollectLod(index,level,calls);else calls.Add(GetBatchList(index).ListId);double spent=watch.Elapsed.TotalMilliseconds-started;
if(spent>SlowestBatchMs){SlowestBatchMs=spent;SlowestBatch=batch._a7ecbda401dbb87[0]._ae4e95b8d39f57b._a4734ed957dd6c4+":"+batch._a7ecbda401dbb87.Count;}
if(batch._a98a0172171d832)LineBuildMs+=spent;else if(batch._a7ecbda401dbb87[0]._ae4e95b8d39f57b._a4734ed957dd6c4=="TEXT")TextBuildMs+=spent;else OtherBuildMs+=spent;
if(!batch._a98a0172171d832&&batch._a7ecbda401dbb87[0]._a099017cab4d09e)_hatchBatches.Add(index);}
_callLists=calls.ToArray();_cachedLevel=level;_visibleKey=layerKey;BuildMs=watch.Elapsed.TotalMilliseconds-QueryMs;
_viewCache.Add(new CachedView{Lists=_callLists,HatchBatches=_hatchBatches,Box=_cachedBox,Level=level,LayerKey=layerKey});if(_viewCache.Count>8)_viewCache.RemoveAt(0);}
ListCount=_callLists.Length;double drawStart=watch.Elapsed.TotalMilliseconds;
// Hatch batches split the call sequence, because their patterns depend on the live view and zoom
// and are drawn right after their list, under the same clip. Draw order is kept.
if(_hatchBatches.Count==0){if(_callLists.Length!=0)_a09d08aa119ef21.glCallLists(_callLists.Length,0x1405,_callLists);}
else{var hatchByList=new Dictionary<uint,int>();foreach(int index in _hatchBatches)hatchByList[GetBatchList(index).ListId]=index;var pending=new List<uint>();
foreach(uint list in _callLists){pending.Add(list);int hatchIndex;if(!hatchByList.TryGetValue(list,out hatchIndex))continue;_a09d08aa119ef21.glCallLists(pending.Count,0x1405,pending.ToArray());pending.Clear();var batch=_prepared._a37cc74cc6a1e20[hatchIndex];ApplyClip(batch);
// Hatch geometry is regenerated every frame for the current view, with a cap of 30000 passed in.
foreach(var item in batch._a7ecbda401dbb87){if(!item._ae4e95b8d39f57b._ad67074a87d2d92||!item._a099017cab4d09e)continue;var hatch=_a83ee285907d15f._af2e1a02b97758a(item._ae4e95b8d39f57b,view,Zoom,30000);SetColor(item._ae4e95b8d39f57b._a474cfd758baba3);
_a09d08aa119ef21.glBegin(1);foreach(var p in hatch._acc00924767e4b4)_a09d08aa119ef21.glVertex2d(p._a2a0bfeb9222107,p._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();
_a09d08aa119ef21.glBegin(0);foreach(var p in hatch._a0ac58b0e01d9cd)_a09d08aa119ef21.glVertex2d(p._a2a0bfeb9222107,p._a8c815ddc2b532f);_a09d08aa119ef21.glEnd();}}
if(pending.Count>0)_a09d08aa119ef21.glCallLists(pending.Count,0x1405,pending.ToArray());}
// Stencil is disabled again so overlays are not clipped by the last hatch batch's clip.
_a09d08aa119ef21.glDisable(0x0B90);DrawGrid(view);DrawCrosshair(view);
if(SelectedId!=0){var sel=_prepared._a7ecbda401dbb87.FirstOrDefault(i=>i._ae4e95b8d39f57b._a1bfaf91d0b106f==SelectedId);if(sel!=null){_a09d08aa119ef21.glColor4ub(53,224,255,255);var box=sel._ac8c43997df76bd;_a09d08aa119ef21.glBegin(2);_a09d08aa119ef21.glVertex2d(box._acee42cd422a87c,box._aed3b7dfe9cee95);_a09d08aa119ef21.glVertex2d(box._ac91443304abbf7,box._aed3b7dfe9cee95);_a09d08aa119ef21.glVertex2d(box._ac91443304abbf7,box._a1581ef130777b9);_a09d08aa119ef21.glVertex2d(box._acee42cd422a87c,box._a1581ef130777b9);_a09d08aa119ef21.glEnd();}}
Overlay?.Invoke();
// GL errors are checked once per frame, after the overlay, so a failing caller-drawn overlay
// surfaces here too.
uint error=_a09d08aa119ef21.glGetError();if(error!=0)throw new InvalidOperationException(_aad5c5981876bc7._s3b+error);
DrawMs=watch.Elapsed.TotalMilliseconds-drawStart;double swapStart=watch.Elapsed.TotalMilliseconds;
if(present&&!_a09d08aa119ef21.SwapBuffers(_hdc))throw new InvalidOperationException(_aad5c5981876bc7._s3c);
SwapMs=watch.Elapsed.TotalMilliseconds-swapStart;FrameCount++;FrameMs=watch.Elapsed.TotalMilliseconds;}
/// <summary>
/// Renders without swapping and reads the back buffer, 4 bytes per pixel, with rows bottom-up.
/// </summary>
public byte[] CapturePixels(){RenderFrame(false);_a09d08aa119ef21.glFinish();_a09d08aa119ef21.glReadBuffer(0x405);var pixels=new byte[Width*Height*4];_a09d08aa119ef21.glReadPixels(0,0,Width,Height,0x1908,0x1401,pixels);return pixels;}
private sealed class CachedList{public uint ListId;public _a5f454eb45c7d00._aba6975226cf7e4 Batch;public long LastUse;public int Level;}
private sealed class LodChain{public int BuiltLevel;public readonly List<CachedList> Lists=new List<CachedList>();}
private sealed class CachedView{public uint[] Lists;public List<int> HatchBatches;public _a732ba838a87769 Box;public int Level;public string LayerKey;}
}
}
