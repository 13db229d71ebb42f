/*
 * Renders a prepared CAD scene into a WinForms control with legacy OpenGL, and turns mouse and
 * keyboard input into panning, zooming, picking and forwarded Pointer and Key events. Each paint
 * builds an orthographic camera from Center and Zoom and picks a power-of-two detail level. It
 * then either reuses a cached array of display-list ids or asks the RenderCache for visible groups
 * and compiles the missing lists through GetBatchList and CollectLod. The list, glyph and texture
 * dictionaries hold GL object names, so they are only valid while the context exists; ClearCache,
 * ReplaceScene, InvalidateEntities and ReleaseGl delete them with the context made current.
 * DrawPaths and DrawLabel issue GL calls without making the context current, so they rely on it
 * already being current, as it is inside RenderFrame when Overlay runs.
 */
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
/// <summary>
/// _hdc and _hglrc are the window's device context and the GL context. A zero _hglrc means no GL
/// state exists and every GL-touching method returns early or skips deletion.
/// </summary>
private readonly Viewport _viewport; private RenderCache _prepared; private IntPtr _hdc; private IntPtr _hglrc; private NativePolygonTesselator _tessellator;
private readonly Dictionary<int,LodChain> _lodChains=new Dictionary<int,LodChain>();
/// <summary>
/// Keyed by group index times 64 plus a level slot, so key / 64 recovers the group index (see
/// GetBatchList).
/// </summary>
private readonly Dictionary<long,CachedList> _batchLists=new Dictionary<long,CachedList>();
/// <summary>
/// Textures are keyed by the gradient entity itself, or for images by their data or file name (see
/// GetTexture).
/// </summary>
private readonly Dictionary<TextOutline,uint> _glyphLists=new Dictionary<TextOutline,uint>(); private readonly Dictionary<object,uint> _textures=new Dictionary<object,uint>();
/// <summary>
/// _useCounter only grows; each use stamps it into a list's LastUse.
/// </summary>
private long _useCounter; private bool _panning; private Point _panStart, _mouse; private CadPoint _panCenter; private bool _spaceDown, _mouseInside;
public bool ShowGrid, ShowCrosshair, LightBackground, BlackBackground, Monochrome, CommandMode; public int SelectedId; public long FrameCount,ListBuildCount; public Action Overlay;
public double QueryMs,BuildMs,DrawMs,SwapMs,LineBuildMs,TextBuildMs,OtherBuildMs,SlowestBatchMs; public int ListCount;
public double DpiScale=1.0; public double Zoom{get;set;}=1.0; public string Tool="select"; public string GlInfo="",SlowestBatch=""; private string _visibleKey=""; private uint[] _callLists;
/// <summary>
/// _viewCache holds up to eight recent call-list arrays with the box, level and hidden-layer key
/// they were built for.
/// </summary>
private readonly List<CachedView> _viewCache=new List<CachedView>();private List<int> _hatchBatches; private CadRect _cachedBox; private int _cachedLevel; public CadPoint Center{get;set;} public double FrameMs{get;private set;}
public event Action CameraChanged; public event Action<Exception> RenderFailed; public event Action<string,MouseEventArgs,int> Pointer; public event Action<KeyEventArgs,bool> Key;
public bool IsPanning=>_panning; public string[] Layers=>_viewport.HiddenLayers.ToArray();
public bool IsReady=>_hglrc!=IntPtr.Zero;
public DrawingView(Viewport viewport,RenderCache prepared){_viewport=viewport;_prepared=prepared;Dock=DockStyle.Fill;TabStop=true;SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.AllPaintingInWmPaint,true);}
/// <summary>
/// 0x20 is CS_OWNDC, so the device context fetched once in OnHandleCreated stays valid for the
/// window's life. The style bits are WS_CLIPCHILDREN and WS_CLIPSIBLINGS, which GL needs on a
/// window it draws into.
/// </summary>
protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ClassStyle|=0x20;p.Style|=0x02000000|0x04000000;return p;}}
/// <summary>
/// ClearCache runs first, and it also makes the context current, so the glyph and texture deletions
/// that follow act on this control's context.
/// </summary>
public void ReplaceScene(RenderCache prepared){ClearCache();if(_hglrc!=IntPtr.Zero){foreach(uint l in _glyphLists.Values)NativeMethods.glDeleteLists(l,1);foreach(uint t in _textures.Values){uint x=t;NativeMethods.glDeleteTextures(1,ref x);}_glyphLists.Clear();_textures.Clear();}_prepared=prepared;SelectedId=0;Invalidate();}
/// <summary>
/// Only lists whose group really holds the changed entity are deleted, and that group's LOD chain
/// is dropped so CollectLod rebuilds it. Example: key 645 gives index 645 / 64 = 10. The entity's
/// texture is removed too, so an edited gradient is rendered again.
/// </summary>
public void InvalidateEntities(IEnumerable<CadEntity> changed){_callLists=null;_viewCache.Clear();if(_hglrc==IntPtr.Zero)return;NativeMethods.wglMakeCurrent(_hdc,_hglrc);foreach(var en in changed){uint tex;if(_textures.TryGetValue(en,out tex)){NativeMethods.glDeleteTextures(1,ref tex);_textures.Remove(en);}foreach(int index in _prepared.QueryGroups(en.Bounds))foreach(long key in _batchLists.Keys.Where(k=>k/64==index).ToArray()){var old=_batchLists[key];if(old.Batch.Records.Any(i=>ReferenceEquals(i.Entity,en))){NativeMethods.glDeleteLists(old.ListId,1);_batchLists.Remove(key);_lodChains.Remove(index);}}}Invalidate();}
/// <summary>
/// dwFlags 0x25 asks for a double-buffered, window-drawable, GL-capable format with 32-bit colour,
/// 24-bit depth and 8 stencil bits; ApplyClip needs the stencil bits. GlInfo joins the GL renderer
/// and version strings. On any failure ReleaseGl undoes the partial setup before the exception is
/// rethrown.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);try{_hdc=NativeMethods.GetDC(Handle);var p=new NativeMethods.PixelFormatDescriptor{nSize=(ushort)Marshal.SizeOf(typeof(NativeMethods.PixelFormatDescriptor)),nVersion=1,dwFlags=0x25,cColorBits=32,cDepthBits=24,cStencilBits=8};int fmt=NativeMethods.ChoosePixelFormat(_hdc,ref p);if(fmt==0||!NativeMethods.SetPixelFormat(_hdc,fmt,ref p))throw new InvalidOperationException(_aad5c5981876bc7._s34);_hglrc=NativeMethods.wglCreateContext(_hdc);if(_hglrc==IntPtr.Zero||!NativeMethods.wglMakeCurrent(_hdc,_hglrc))throw new InvalidOperationException(_aad5c5981876bc7._s35);_tessellator=new NativePolygonTesselator();GlInfo=Marshal.PtrToStringAnsi(NativeMethods.glGetString(0x1F01))+" / "+Marshal.PtrToStringAnsi(NativeMethods.glGetString(0x1F02));if(string.IsNullOrEmpty(GlInfo))throw new InvalidOperationException(_aad5c5981876bc7._s36);}catch{ReleaseGl();throw;}}
protected override void OnHandleDestroyed(EventArgs e){ReleaseGl();base.OnHandleDestroyed(e);}
/// <summary>
/// The context is made current before its lists, textures and tessellator are freed, and is unbound
/// before wglDeleteContext. The device context is released last.
/// </summary>
private void ReleaseGl(){_callLists=null;_viewCache.Clear();_lodChains.Clear();if(_hglrc!=IntPtr.Zero){NativeMethods.wglMakeCurrent(_hdc,_hglrc);foreach(var g in _batchLists.Values)NativeMethods.glDeleteLists(g.ListId,1);foreach(uint l in _glyphLists.Values)NativeMethods.glDeleteLists(l,1);foreach(uint t in _textures.Values){uint x=t;NativeMethods.glDeleteTextures(1,ref x);}_batchLists.Clear();_glyphLists.Clear();_textures.Clear();if(_tessellator!=null){_tessellator.Dispose();_tessellator=null;}NativeMethods.wglMakeCurrent(IntPtr.Zero,IntPtr.Zero);NativeMethods.wglDeleteContext(_hglrc);_hglrc=IntPtr.Zero;}if(_hdc!=IntPtr.Zero){NativeMethods.ReleaseDC(Handle,_hdc);_hdc=IntPtr.Zero;}}
/// <summary>
/// Leaves a 25-pixel margin on each side and fits the tighter axis. Example: a 1050×650 control and
/// content 100×50 gives min(1000/100, 600/50) = 10. The 1e-9 floors avoid dividing by zero for a
/// flat or empty extent.
/// </summary>
public void ZoomExtents(){var ext=_viewport.ContentBounds();Center=new CadPoint(ext.Left+ext.Width/2,ext.Top+ext.Height/2);Zoom=Math.Max(1e-7,Math.Min(Math.Max(1,Width-50)/Math.Max(1e-9,ext.Width),Math.Max(1,Height-50)/Math.Max(1e-9,ext.Height)));RaiseCameraChanged();}
/// <summary>
/// Screen y grows downward and world y upward, hence the sign flip. Example: an 800×600 control,
/// Zoom 2, Center (0,0): pixel (500,100) maps to (50,100).
/// </summary>
public CadPoint ScreenToWorld(Point p){return new CadPoint(Center.X+(p.X-Width*0.5)/Zoom,Center.Y-(p.Y-Height*0.5)/Zoom);}
/// <summary>
/// Keeps the world point under p fixed while Zoom is clamped to 1e-7..100000, by solving
/// ScreenToWorld for Center after the zoom changes.
/// </summary>
public void ZoomAt(Point p,double factor){var anchor=ScreenToWorld(p);Zoom=Math.Max(1e-7,Math.Min(100000,Zoom*factor));Center=new CadPoint(anchor.X-(p.X-Width*0.5)/Zoom,anchor.Y+(p.Y-Height*0.5)/Zoom);RaiseCameraChanged();}
private void RaiseCameraChanged(){Invalidate();CameraChanged?.Invoke();}
public void ClearCache(){_callLists=null;_viewCache.Clear();_lodChains.Clear();if(_hglrc==IntPtr.Zero)return;NativeMethods.wglMakeCurrent(_hdc,_hglrc);foreach(var g in _batchLists.Values)NativeMethods.glDeleteLists(g.ListId,1);_batchLists.Clear();}
/// <summary>
/// One wheel notch (Delta 120) scales Zoom by exp(0.192) ≈ 1.21, and the opposite notch undoes it
/// exactly.
/// </summary>
protected override void OnMouseWheel(MouseEventArgs e){ZoomAt(e.Location,Math.Exp(e.Delta*0.0016));base.OnMouseWheel(e);}
protected override void OnMouseDown(MouseEventArgs e){Focus();
// The middle button, the right button outside CommandMode, or the left button with Space held or
// the pan tool starts a pan. Any other press captures the mouse and, for a left click with the
// select tool, picks within 6 DPI-scaled pixels. In CommandMode the picked id is only reported
// through Pointer, not stored in SelectedId.
if(e.Button==MouseButtons.Middle||(!CommandMode&&e.Button==MouseButtons.Right)||(e.Button==MouseButtons.Left&&(_spaceDown||Tool=="pan"))){_panning=true;_panStart=e.Location;_panCenter=Center;Capture=true;Cursor=Cursors.Hand;}
else{Capture=true;int id=0;if(e.Button==MouseButtons.Left&&Tool=="select"){int hit=_viewport.PickIndex(ScreenToWorld(e.Location),6*DpiScale/Zoom);id=hit>=0?_prepared.Records[hit].Entity.Id:0;if(!CommandMode){SelectedId=id;Invalidate();}}Pointer?.Invoke("down",e,id);}
base.OnMouseDown(e);}
/// <summary>
/// The pan is measured from the press point and the centre at press time, so no error builds up
/// between moves; y is added because screen y is inverted.
/// </summary>
protected override void OnMouseMove(MouseEventArgs e){_mouse=e.Location;_mouseInside=true;if(_panning){Center=new CadPoint(_panCenter.X-(e.X-_panStart.X)/Zoom,_panCenter.Y+(e.Y-_panStart.Y)/Zoom);RaiseCameraChanged();}else{if(ShowCrosshair)Invalidate();Pointer?.Invoke("move",e,0);}base.OnMouseMove(e);}
protected override void OnMouseLeave(EventArgs e){_mouseInside=false;if(ShowCrosshair)Invalidate();base.OnMouseLeave(e);}
protected override void OnMouseUp(MouseEventArgs e){if(_panning){_panning=false;Capture=false;Cursor=Cursors.Default;RaiseCameraChanged();}else{Capture=false;Pointer?.Invoke("up",e,0);}base.OnMouseUp(e);}
protected override void OnMouseDoubleClick(MouseEventArgs e){Pointer?.Invoke("double",e,0);base.OnMouseDoubleClick(e);}
/// <summary>
/// Losing capture ends a pan even if the mouse-up never arrives.
/// </summary>
protected override void OnMouseCaptureChanged(EventArgs e){if(!Capture){_panning=false;Cursor=Cursors.Default;}base.OnMouseCaptureChanged(e);}
protected override void OnLostFocus(EventArgs e){_spaceDown=false;_panning=false;Capture=false;base.OnLostFocus(e);}
/// <summary>
/// Returning true lets arrows, Tab and similar keys reach OnKeyDown instead of being used for focus
/// navigation.
/// </summary>
protected override bool IsInputKey(Keys keyData){return true;}
/// <summary>
/// In CommandMode every key goes to Key with false for key-down and is suppressed. Otherwise F
/// zooms to extents and Escape clears the selection.
/// </summary>
protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Space)_spaceDown=true;if(CommandMode){Key?.Invoke(e,false);e.Handled=true;e.SuppressKeyPress=true;}else{if(e.KeyCode==Keys.F)ZoomExtents();if(e.KeyCode==Keys.Escape){SelectedId=0;Invalidate();}}base.OnKeyDown(e);}
protected override void OnKeyUp(KeyEventArgs e){if(e.KeyCode==Keys.Space)_spaceDown=false;if(CommandMode)Key?.Invoke(e,true);base.OnKeyUp(e);}
protected override void OnResize(EventArgs e){base.OnResize(e);Invalidate();}
/// <summary>
/// Left empty because every frame clears the whole viewport with GL; a GDI erase would only cause
/// flicker.
/// </summary>
protected override void OnPaintBackground(PaintEventArgs e){}
/// <summary>
/// With a RenderFailed subscriber, rendering errors are handed to it instead of escaping the paint
/// handler.
/// </summary>
protected override void OnPaint(PaintEventArgs e){try{if(_hglrc!=IntPtr.Zero)RenderFrame(true);}catch(Exception ex){if(RenderFailed!=null)RenderFailed(ex);else throw;}}
/// <summary>
/// Monochrome forces black or white. On a light background a near-white colour, such as
/// (250,250,250), becomes (32,40,48) so it stays visible.
/// </summary>
private void SetColor(Color c){if(Monochrome)c=LightBackground?Color.Black:Color.White;else if(LightBackground&&c.R>245&&c.G>245&&c.B>245)c=Color.FromArgb(32,40,48);NativeMethods.glColor4ub(c.R,c.G,c.B,255);}
private static List<List<CadPoint>> Flatten(GraphicsPath path){var loops=new List<List<CadPoint>>();if(path==null||path.PointCount==0)return loops;
// Flattens curves to a 0.0005 tolerance. A point whose type has 0 in the low three bits starts a
// new figure, and the 0x80 close flag appends the figure's first point, which is skipped for
// one-point figures.
using(var flat=(GraphicsPath)path.Clone()){flat.Flatten(null,0.0005f);PointF[] pts=flat.PathPoints;byte[] types=flat.PathTypes;List<CadPoint> cur=null;for(int i=0;i<pts.Length;i++){if((types[i]&7)==0||cur==null){cur=new List<CadPoint>();loops.Add(cur);}cur.Add(new CadPoint(pts[i].X,pts[i].Y));if((types[i]&0x80)!=0&&cur.Count>1)cur.Add(cur[0]);}}
return loops;}
/// <summary>
/// Each loop is drawn as an open line strip; loops with fewer than two points are skipped.
/// </summary>
private static void DrawLoops(IEnumerable<List<CadPoint>> loops){foreach(var loop in loops){if(loop.Count<2)continue;NativeMethods.glBegin(3);foreach(var p in loop)NativeMethods.glVertex2d(p.X,p.Y);NativeMethods.glEnd();}}
/// <summary>
/// Each clip polygon is written into its own stencil bit with colour writes off. Drawing then
/// passes only where every bit is set, which is the intersection of all clips. Example: two clips
/// set bits 1 and 2, so all = 3 and GL_EQUAL with mask 3 draws only where both cover. These calls
/// are recorded into display lists, so the stencil clear runs each time the list is called.
/// </summary>
private void ApplyClip(RenderCache.RenderGroup batch){NativeMethods.glDisable(0x0B90);if(batch.Clips.Count==0)return;
NativeMethods.glEnable(0x0B90);NativeMethods.glStencilMask(0xFF);NativeMethods.glClearStencil(0);NativeMethods.glClear(0x400);NativeMethods.glColorMask(0,0,0,0);
// Eight stencil bits allow at most eight clips; a ninth raises NotSupportedException.
int bit=1;int all=0;foreach(var clip in batch.Clips){if(bit>128)throw new NotSupportedException(_aad5c5981876bc7._s37);NativeMethods.glStencilMask((uint)bit);NativeMethods.glStencilFunc(0x207,bit,0xFF);NativeMethods.glStencilOp(0x1E00,0x1E00,0x1E01);_tessellator.Tessellate(new[]{clip.Points});all|=bit;bit<<=1;}
NativeMethods.glColorMask(1,1,1,1);NativeMethods.glStencilMask(0);NativeMethods.glStencilFunc(0x202,all,(uint)all);NativeMethods.glStencilOp(0x1E00,0x1E00,0x1E00);}
/// <summary>
/// One chain per stroked group. BuiltLevel starts at -31, below the lowest level -30.
/// </summary>
private void CollectLod(int index,int level,List<uint> calls){LodChain chain;if(!_lodChains.TryGetValue(index,out chain)){chain=new LodChain{BuiltLevel=-31};_lodChains[index]=chain;}
// The first list holds everything visible at the level current when the chain starts, and its
// int.MinValue level makes it drawn at every level.
if(chain.Lists.Count==0){var first=GetBatchList(index,level,0);first.Level=int.MinValue;chain.Lists.Add(first);chain.BuiltLevel=level;}
// Each higher level adds a list only if some record first reaches the 0.15 size threshold there.
// Example: size 0.1 at level 1 gives 0.1 × 2 = 0.2 ≥ 0.15 while 0.1 × 1 < 0.15, so a level-1 list
// is built holding just such records.
for(int lv=chain.BuiltLevel+1;lv<=level;lv++){double before=Math.Pow(2,lv-1);double now=Math.Pow(2,lv);bool grows=false;foreach(var item in _prepared.Groups[index].Records){double size=Math.Max(item.Bounds.Width,item.Bounds.Height);if(item.Entity.Visible&&size*now>=0.15&&size*before<0.15){grows=true;break;}}if(grows){var extra=GetBatchList(index,lv,before);extra.Level=lv;chain.Lists.Add(extra);}chain.BuiltLevel=lv;}
// Lists built for levels above the current one are kept but not called, so zooming back in needs
// no rebuild.
foreach(var list in chain.Lists)if(list.Level<=level){list.LastUse=++_useCounter;calls.Add(list.ListId);}}
/// <summary>
/// Level 31 (unstroked groups) uses slot 63; levels -30..30 use slots 0..60. Example: index 5 at
/// level -2 gives key 5 × 64 + 28 = 348.
/// </summary>
private CachedList GetBatchList(int index,int level=31,double previousScale=0){long key=index*64L+(level==31?63:level+30);CachedList cached;
if(_batchLists.TryGetValue(key,out cached)){cached.LastUse=++_useCounter;return cached;}
var batch=_prepared.Groups[index];
// Glyph lists and textures are created before glNewList below, because a list can't be started
// while another is compiling; this list then only calls or binds them.
if(!batch.Stroked)foreach(var item in batch.Records){if(item.Entity.EntityType=="TEXT")GetGlyphList(item.Entity);else if(item.Entity.EntityType=="IMAGE"||item.Entity.IsGradient)GetTexture(item.Entity);}
// glGenLists returns 0 when no name can be allocated.
uint id=NativeMethods.glGenLists(1);if(id==0)throw new InvalidOperationException(_aad5c5981876bc7._s38);
cached=new CachedList{ListId=id,Batch=batch,LastUse=++_useCounter};bool compiled=false;
// 0x1300 is GL_COMPILE: commands are recorded, not executed.
NativeMethods.glNewList(id,0x1300);
// Vertices are stored relative to the group origin so float coordinates keep precision for
// drawings far from zero.
try{ApplyClip(batch);NativeMethods.glPushMatrix();var origin=batch.Origin;NativeMethods.glTranslated(origin.X,origin.Y,0);
// Stroked groups become one interleaved array of x, y, r, g, b floats drawn as GL_LINES.
if(batch.Stroked){var data=new List<float>();double scale=Math.Pow(2,level);
// Records smaller than 0.15 at this level's scale are left out. With previousScale set, records
// already big enough at the previous level are left out too, because an earlier chain list holds
// them.
foreach(var item in batch.Records){var en=item.Entity;if(!en.Visible)continue;double size=Math.Max(item.Bounds.Width,item.Bounds.Height);if(size*scale<0.15)continue;if(previousScale>0&&size*previousScale>=0.15)continue;
// Colour is baked into the vertex data here, so SetColor's rules are repeated and a later
// Monochrome or background change needs ClearCache.
var pts=item.Loop;Color color=en.DisplayColor;if(Monochrome)color=LightBackground?Color.Black:Color.White;else if(LightBackground&&color.R>245&&color.G>245&&color.B>245)color=Color.FromArgb(32,40,48);
// Each polyline segment is added as a separate vertex pair, and closed entities get a final
// last-to-first pair.
for(int i=1;i<pts.Count;i++){AddVertex(data,pts[i-1],origin,color);AddVertex(data,pts[i],origin,color);}
if(en.Closed&&pts.Count>1){AddVertex(data,pts[pts.Count-1],origin,color);AddVertex(data,pts[0],origin,color);}}
// Each vertex is 20 bytes with colour at byte offset 8. In compile mode the array contents are
// copied into the list, so the pinned buffer can be freed right after.
if(data.Count>0){float[] arr=data.ToArray();GCHandle pin=GCHandle.Alloc(arr,GCHandleType.Pinned);try{IntPtr ptr=pin.AddrOfPinnedObject();NativeMethods.glEnableClientState(0x8074);NativeMethods.glEnableClientState(0x8076);NativeMethods.glVertexPointer(2,0x1406,20,ptr);NativeMethods.glColorPointer(3,0x1406,20,new IntPtr(ptr.ToInt64()+8));NativeMethods.glDrawArrays(1,0,arr.Length/5);}finally{NativeMethods.glDisableClientState(0x8076);NativeMethods.glDisableClientState(0x8074);pin.Free();}}}
else{Func<CadPoint,CadPoint> local=p=>new CadPoint(p.X-origin.X,p.Y-origin.Y);
// Unstroked records use immediate-mode primitives in origin-relative coordinates. REGION outlines
// are closed by repeating the first point, non-gradient FILLs and WIPEOUTs are tessellated, and
// WIPEOUTs take the background colour. Static HATCHes draw their flattened path shifted by
// PathOrigin plus their dots. Dynamic-pattern hatches are skipped here and generated each frame in
// RenderFrame.
foreach(var item in batch.Records){var en=item.Entity;SetColor(en.DisplayColor);string type=en.EntityType;
if(type=="REGION")DrawLoops(en.Loops.Select(loop=>loop.Select(local).Concat(loop.Count>0?new[]{local(loop[0])}:new CadPoint[0]).ToList()));
else if(type=="FILL"&&!en.IsGradient)_tessellator.Tessellate(en.Loops.Select(loop=>loop.Select(local).ToList()));
else if(type=="WIPEOUT"){NativeMethods.glColor4ub(LightBackground?(byte)255:(byte)(BlackBackground?0:7),LightBackground?(byte)255:(byte)(BlackBackground?0:13),LightBackground?(byte)255:(byte)(BlackBackground?0:23),255);_tessellator.Tessellate(en.Loops.Select(loop=>loop.Select(local).ToList()));}
else if(type=="POINT"){NativeMethods.glBegin(0);NativeMethods.glVertex2d(en.Points[0].X-origin.X,en.Points[0].Y-origin.Y);NativeMethods.glEnd();}
else if(type=="HATCH"&&!item.DynamicPattern){NativeMethods.glPushMatrix();NativeMethods.glTranslated(item.PathOrigin.X-origin.X,item.PathOrigin.Y-origin.Y,0);DrawLoops(Flatten(item.Path));NativeMethods.glPopMatrix();NativeMethods.glBegin(0);foreach(var dot in item.HatchDots??new List<CadPoint>())NativeMethods.glVertex2d(dot.X-origin.X,dot.Y-origin.Y);NativeMethods.glEnd();}}}
NativeMethods.glPopMatrix();
// Text, images and gradients use absolute coordinates, so they are drawn after the origin
// translation is popped.
if(!batch.Stroked)foreach(var item in batch.Records){var en=item.Entity;if(!en.Visible)continue;if(en.EntityType=="TEXT")DrawText(en);else if(en.EntityType=="IMAGE")DrawImage(en);else if(en.IsGradient)DrawGradient(en);}compiled=true;}
finally{NativeMethods.glEndList();if(!compiled)NativeMethods.glDeleteLists(id,1);}
// Reached only when compilation succeeded; on failure the finally block has already deleted the
// list and the exception propagates.
_batchLists[key]=cached;ListBuildCount++;return cached;}
/// <summary>
/// Pushes one vertex as 5 floats: origin-relative x and y, then colour scaled to 0..1.
/// </summary>
private static void AddVertex(List<float> data,CadPoint p,CadPoint origin,Color c){data.Add((float)(p.X-origin.X));data.Add((float)(p.Y-origin.Y));data.Add(c.R/255f);data.Add(c.G/255f);data.Add(c.B/255f);}
/// <summary>
/// Lists are keyed by the outline object, so equal outlines share one compiled list.
/// </summary>
private uint GetGlyphList(CadEntity en){var glyph=TextGlyphRenderer.GetOutline(en)??TextGlyphRenderer.Layout(en);uint list;
// The fill is tessellated and the stroke drawn as line strips into one list.
if(!_glyphLists.TryGetValue(glyph,out list)){list=NativeMethods.glGenLists(1);if(list==0)throw new InvalidOperationException(_aad5c5981876bc7._s39);NativeMethods.glNewList(list,0x1300);try{_tessellator.Tessellate(Flatten(glyph.Fill));DrawLoops(Flatten(glyph.Stroke));}finally{NativeMethods.glEndList();}_glyphLists[glyph]=list;ListBuildCount++;}
return list;}
/// <summary>
/// The 2×2 glyph matrix fills the upper-left of a column-major 4×4, giving x' = m0·x + m2·y and y'
/// = m1·x + m3·y, applied about the insertion point Points[0].
/// </summary>
private void DrawText(CadEntity en){uint list=GetGlyphList(en);double[] m=TextGlyphRenderer.GlyphMatrix(en);NativeMethods.glPushMatrix();NativeMethods.glTranslated(en.Points[0].X,en.Points[0].Y,0);NativeMethods.glMultMatrixd(new double[]{m[0],m[1],0,0,m[2],m[3],0,0,0,0,1,0,0,0,0,1});SetColor(en.DisplayColor);NativeMethods.glCallList(list);NativeMethods.glPopMatrix();}
/// <summary>
/// Gradients are keyed per entity. Images are keyed by their data, or by file name when there is no
/// data, so images with the same key share one texture.
/// </summary>
private uint GetTexture(CadEntity en){object key=en.EntityType!="IMAGE"?en:(en.ImageData==null?(object)en.ImageFile:en.ImageData);uint tex;
if(_textures.TryGetValue(key,out tex))return tex;
using(Bitmap bmp=en.EntityType=="IMAGE"?LoadImage(en):RenderGradient(en)){if(bmp==null)throw new InvalidOperationException("图片资源无法解码。");
// Linear filtering and edge clamping, so stretched images are smoothed and edges don't wrap.
NativeMethods.glGenTextures(1,out tex);NativeMethods.glBindTexture(0x0DE1,tex);NativeMethods.glTexParameteri(0x0DE1,0x2801,0x2601);NativeMethods.glTexParameteri(0x0DE1,0x2800,0x2601);NativeMethods.glTexParameteri(0x0DE1,0x2802,0x812F);NativeMethods.glTexParameteri(0x0DE1,0x2803,0x812F);
// Format32bppArgb is laid out as B, G, R, A bytes, hence the BGRA upload. An alignment of 4
// matches the 4-byte pixels. GDI+ rows run top-down, so the first uploaded row is at t = 0.
BitmapData data=bmp.LockBits(new Rectangle(0,0,bmp.Width,bmp.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
try{NativeMethods.glPixelStorei(0x0CF5,4);NativeMethods.glTexImage2D(0x0DE1,0,0x1908,bmp.Width,bmp.Height,0,0x80E1,0x1401,data.Scan0);}finally{bmp.UnlockBits(data);}
_textures[key]=tex;ListBuildCount++;return tex;}}
/// <summary>
/// Copies the viewport's image so disposing the copy after upload leaves the original alone. A
/// missing image gets a placeholder.
/// </summary>
private Bitmap LoadImage(CadEntity en){var img=_viewport.ImageFor(en);if(img!=null)return new Bitmap(img);return MissingImage();}
/// <summary>
/// Placeholder: a 32×32 dark square with an orange box and cross.
/// </summary>
private static Bitmap MissingImage(){var bmp=new Bitmap(32,32);using(var g=Graphics.FromImage(bmp)){g.Clear(Color.FromArgb(16,24,34));g.DrawRectangle(Pens.Orange,1,1,29,29);g.DrawLine(Pens.Orange,2,2,29,29);g.DrawLine(Pens.Orange,2,29,29,2);}return bmp;}
/// <summary>
/// A clone with a 256-square boundary makes the gradient fill the whole bitmap. Y is flipped to
/// match bitmap rows.
/// </summary>
private static Bitmap RenderGradient(CadEntity en){var bmp=new Bitmap(256,256);var copy=en.Clone();copy.Loops=new List<List<CadPoint>>{new List<CadPoint>{new CadPoint(0,0),new CadPoint(256,0),new CadPoint(256,256),new CadPoint(0,256)}};copy.Points=copy.Loops[0];
using(var g=Graphics.FromImage(bmp)){if(!HatchImageRenderer.TryDraw(g,copy,p=>new PointF((float)p.X,(float)(256-p.Y))))throw new NotSupportedException("未支持的渐变类型。");}
return bmp;}
private void DrawImage(CadEntity en){NativeMethods.glEnable(0x0DE1);NativeMethods.glBindTexture(0x0DE1,GetTexture(en));NativeMethods.glColor4ub(255,255,255,255);var a=en.Points;
// The image is a parallelogram with the fourth corner at a[1] + a[2] − a[0]. Example: (0,0),
// (10,0), (0,5) gives (10,5). t = 1 at a[0] puts the bitmap's bottom row on the a[0]–a[1] edge.
NativeMethods.glBegin(7);NativeMethods.glTexCoord2d(0,1);NativeMethods.glVertex2d(a[0].X,a[0].Y);NativeMethods.glTexCoord2d(1,1);NativeMethods.glVertex2d(a[1].X,a[1].Y);NativeMethods.glTexCoord2d(1,0);NativeMethods.glVertex2d(a[1].X+a[2].X-a[0].X,a[1].Y+a[2].Y-a[0].Y);NativeMethods.glTexCoord2d(0,0);NativeMethods.glVertex2d(a[2].X,a[2].Y);NativeMethods.glEnd();
NativeMethods.glDisable(0x0DE1);}
/// <summary>
/// Monochrome draws a plain fill. A box with zero width or height is skipped, since texgen divides
/// by both.
/// </summary>
private void DrawGradient(CadEntity en){if(Monochrome){SetColor(en.DisplayColor);_tessellator.Tessellate(en.Loops);return;}
var box=en.GeometryBounds;if(box.Width<=0||box.Height<=0)return;
NativeMethods.glEnable(0x0DE1);NativeMethods.glBindTexture(0x0DE1,GetTexture(en));NativeMethods.glColor4ub(255,255,255,255);
NativeMethods.glTexGeni(0x2000,0x2500,0x2401);NativeMethods.glTexGeni(0x2001,0x2500,0x2401);
// Object-linear texgen maps x to s = (x − Left) / Width and y to t = (Bottom − y) / Height.
// Example: Left 10, Width 20, x = 20 gives s = 0.5.
NativeMethods.glTexGendv(0x2000,0x2501,new double[]{1/box.Width,0,0,-box.Left/box.Width});NativeMethods.glTexGendv(0x2001,0x2501,new double[]{0,-1/box.Height,0,box.Bottom/box.Height});
NativeMethods.glEnable(0x0C60);NativeMethods.glEnable(0x0C61);
try{_tessellator.Tessellate(en.Loops);}finally{NativeMethods.glDisable(0x0C60);NativeMethods.glDisable(0x0C61);NativeMethods.glDisable(0x0DE1);}}
public void DrawPaths(IEnumerable<List<CadPoint>> paths,Color color,bool fill){SetColor(color);if(fill){_tessellator.Tessellate(paths);return;}DrawLoops(paths);}
/// <summary>
/// Makes the context current itself, so it can run outside a frame. The caller owns the list and
/// frees it with DeleteList.
/// </summary>
public uint CreateLabelList(string text){NativeMethods.wglMakeCurrent(_hdc,_hglrc);uint list=NativeMethods.glGenLists(1);
using(var path=new GraphicsPath())using(var family=new FontFamily("Microsoft YaHei UI")){path.AddString(text,family,0,11f,PointF.Empty,StringFormat.GenericTypographic);NativeMethods.glNewList(list,0x1300);try{_tessellator.Tessellate(Flatten(path));}finally{NativeMethods.glEndList();}}
return list;}
/// <summary>
/// Scaling by DpiScale / Zoom keeps labels a fixed pixel size at any zoom. The negative y scale
/// turns GDI+ y-down glyphs upright, and (12, −24) then offsets the label 12 pixels right and 24
/// pixels up, both times DpiScale.
/// </summary>
public void DrawLabel(uint list,CadPoint at,Color color){SetColor(color);NativeMethods.glPushMatrix();NativeMethods.glTranslated(at.X,at.Y,0);NativeMethods.glScaled(DpiScale/Zoom,-DpiScale/Zoom,1);NativeMethods.glTranslated(12,-24,0);NativeMethods.glCallList(list);NativeMethods.glPopMatrix();}
/// <summary>
/// The grid is drawn only on the default dark background.
/// </summary>
private void DrawGrid(CadRect box){if(!ShowGrid||LightBackground||BlackBackground)return;
// Starts from the power of ten nearest below 80 pixels, then widens or halves it. Example: Zoom 2,
// DpiScale 1 gives 80/2 = 40, so step 10 at 20 px, which is under 40, so the step becomes 50 at
// 100 px.
double pxPerUnit=Zoom/DpiScale;double step=Math.Pow(10,Math.Floor(Math.Log10(80/pxPerUnit)));double px=step*pxPerUnit;if(px<40)step*=5;else if(px>260)step/=2;
// Extreme zoom can make the logarithm infinite, which would stall the loops below.
if(double.IsInfinity(step)||step<=0)return;
NativeMethods.glColor4ub(94,196,255,12);NativeMethods.glBegin(1);
// Starts on a grid multiple at or left of the view. At most 1000 lines are drawn per direction.
double start=Math.Floor(box.Left/step)*step;for(int i=0;i<Math.Min(1000,Math.Ceiling(box.Width/step)+2);i++){double x=start+i*step;NativeMethods.glVertex2d(x,box.Top);NativeMethods.glVertex2d(x,box.Bottom);}
start=Math.Floor(box.Top/step)*step;for(int i=0;i<Math.Min(1000,Math.Ceiling(box.Height/step)+2);i++){double y=start+i*step;NativeMethods.glVertex2d(box.Left,y);NativeMethods.glVertex2d(box.Right,y);}
NativeMethods.glEnd();}
/// <summary>
/// Leaves a 12 DPI-scaled pixel gap around the cursor.
/// </summary>
private void DrawCrosshair(CadRect box){if(!ShowCrosshair||!_mouseInside||_panning)return;var m=ScreenToWorld(_mouse);double gap=12*DpiScale/Zoom;
NativeMethods.glColor4ub(53,224,255,41);NativeMethods.glBegin(1);
NativeMethods.glVertex2d(box.Left,m.Y);NativeMethods.glVertex2d(m.X-gap,m.Y);NativeMethods.glVertex2d(m.X+gap,m.Y);NativeMethods.glVertex2d(box.Right,m.Y);
NativeMethods.glVertex2d(m.X,box.Top);NativeMethods.glVertex2d(m.X,m.Y-gap);NativeMethods.glVertex2d(m.X,m.Y+gap);NativeMethods.glVertex2d(m.X,box.Bottom);
NativeMethods.glEnd();}
public void DeleteList(uint list){if(_hglrc==IntPtr.Zero)return;NativeMethods.wglMakeCurrent(_hdc,_hglrc);NativeMethods.glDeleteLists(list,1);}
public void RenderFrame(bool present){if(_hglrc==IntPtr.Zero||Width<1||Height<1)return;var watch=Stopwatch.StartNew();
if(!NativeMethods.wglMakeCurrent(_hdc,_hglrc))throw new InvalidOperationException(_aad5c5981876bc7._s3a);
NativeMethods.glViewport(0,0,Width,Height);NativeMethods.glDisable(0x0B90);
NativeMethods.glClearColor(LightBackground?1f:BlackBackground?0f:0.02745098f,LightBackground?1f:BlackBackground?0f:0.050980393f,LightBackground?1f:BlackBackground?0f:0.09019608f,1f);
// The colour clear leaves stencil alone; ApplyClip clears stencil per group. Blending is standard
// source-alpha, needed by the faint grid and crosshair.
NativeMethods.glClear(0x4000);NativeMethods.glEnable(0x0BE2);NativeMethods.glBlendFunc(0x302,0x303);
// The projection is centred on zero and the modelview shifts by −Center, so Center lands
// mid-viewport and one world unit spans Zoom pixels.
NativeMethods.glMatrixMode(0x1701);NativeMethods.glLoadIdentity();NativeMethods.glOrtho(-Width/(2*Zoom),Width/(2*Zoom),-Height/(2*Zoom),Height/(2*Zoom),-1,1);
NativeMethods.glMatrixMode(0x1700);NativeMethods.glLoadIdentity();NativeMethods.glTranslated(-Center.X,-Center.Y,0);
var view=new CadRect(Center.X-Width/(2*Zoom),Center.Y-Height/(2*Zoom),Width/Zoom,Height/Zoom);
// level = ceil(log2 Zoom), clamped to ±30. Example: Zoom 3 gives level 2 and scale 4, so records
// under 0.15/4 ≈ 0.0375 units are culled.
int level=Math.Max(-30,Math.Min(30,(int)Math.Ceiling(Math.Log(Zoom,2))));
// Sorted so the same hidden set always gives the same key.
string layerKey=string.Join("|",_viewport.HiddenLayers.OrderBy(n=>n));
// The current lists are reused when level and hidden layers match and the view still lies inside
// the padded box they were built for.
bool reuse=_callLists!=null&&_cachedLevel==level&&_visibleKey==layerKey&&view.Left>=_cachedBox.Left&&view.Right<=_cachedBox.Right&&view.Top>=_cachedBox.Top&&view.Bottom<=_cachedBox.Bottom;
// Otherwise the view cache is searched newest first for a matching entry.
if(!reuse)for(int i=_viewCache.Count-1;i>=0;i--){var cv=_viewCache[i];if(cv.Level==level&&cv.LayerKey==layerKey&&view.Left>=cv.Box.Left&&view.Right<=cv.Box.Right&&view.Top>=cv.Box.Top&&view.Bottom<=cv.Box.Bottom){_callLists=cv.Lists;_hatchBatches=cv.HatchBatches;_cachedBox=cv.Box;_cachedLevel=level;_visibleKey=layerKey;reuse=true;break;}}
QueryMs=0;BuildMs=0;LineBuildMs=0;TextBuildMs=0;OtherBuildMs=0;SlowestBatchMs=0;SlowestBatch="";
// The query box pads the view by 30% on each side (1.6× size), so small pans still fit it.
if(!reuse){_cachedBox=new CadRect(view.Left-view.Width*0.3,view.Top-view.Height*0.3,view.Width*1.6,view.Height*1.6);var calls=new List<uint>();_hatchBatches=new List<int>();
var indices=_prepared.QueryVisibleGroups(_cachedBox,Math.Pow(2,level),_viewport.HiddenLayers);QueryMs=watch.Elapsed.TotalMilliseconds;
// Stroked groups may add several LOD lists; other groups add their single list.
foreach(int index in indices){var batch=_prepared.Groups[index];double started=watch.Elapsed.TotalMilliseconds;if(batch.Stroked)CollectLod(index,level,calls);else calls.Add(GetBatchList(index).ListId);double spent=watch.Elapsed.TotalMilliseconds-started;
// Timing per group feeds the SlowestBatch diagnostic, labelled with the first record's type and
// the record count.
if(spent>SlowestBatchMs){SlowestBatchMs=spent;SlowestBatch=batch.Records[0].Entity.EntityType+":"+batch.Records.Count;}
if(batch.Stroked)LineBuildMs+=spent;else if(batch.Records[0].Entity.EntityType=="TEXT")TextBuildMs+=spent;else OtherBuildMs+=spent;
// Dynamic-pattern hatch groups are remembered for per-frame generation.
if(!batch.Stroked&&batch.Records[0].DynamicPattern)_hatchBatches.Add(index);}
_callLists=calls.ToArray();_cachedLevel=level;_visibleKey=layerKey;BuildMs=watch.Elapsed.TotalMilliseconds-QueryMs;
// Oldest entry is dropped once more than eight are cached.
_viewCache.Add(new CachedView{Lists=_callLists,HatchBatches=_hatchBatches,Box=_cachedBox,Level=level,LayerKey=layerKey});if(_viewCache.Count>8)_viewCache.RemoveAt(0);}
ListCount=_callLists.Length;double drawStart=watch.Elapsed.TotalMilliseconds;
// 0x1405 marks the ids as unsigned ints; without dynamic hatches all lists go in one call.
if(_hatchBatches.Count==0){if(_callLists.Length!=0)NativeMethods.glCallLists(_callLists.Length,0x1405,_callLists);}
else{var hatchByList=new Dictionary<uint,int>();foreach(int index in _hatchBatches)hatchByList[GetBatchList(index).ListId]=index;var pending=new List<uint>();
// Lists queued so far, including the hatch group's own list, are flushed first so draw order is
// kept. Then the group's clip is applied directly and its hatch is generated for the current view
// and zoom.
foreach(uint list in _callLists){pending.Add(list);int hatchIndex;if(!hatchByList.TryGetValue(list,out hatchIndex))continue;NativeMethods.glCallLists(pending.Count,0x1405,pending.ToArray());pending.Clear();var batch=_prepared.Groups[hatchIndex];ApplyClip(batch);
foreach(var item in batch.Records){if(!item.Entity.Visible||!item.DynamicPattern)continue;var hatch=HatchGenerator.Generate(item.Entity,view,Zoom,30000);SetColor(item.Entity.DisplayColor);
NativeMethods.glBegin(1);foreach(var p in hatch.Segments)NativeMethods.glVertex2d(p.X,p.Y);NativeMethods.glEnd();
NativeMethods.glBegin(0);foreach(var p in hatch.Dots)NativeMethods.glVertex2d(p.X,p.Y);NativeMethods.glEnd();}}
if(pending.Count>0)NativeMethods.glCallLists(pending.Count,0x1405,pending.ToArray());}
// Stencil is switched off so grid, crosshair, selection and overlay aren't clipped by the last
// group.
NativeMethods.glDisable(0x0B90);DrawGrid(view);DrawCrosshair(view);
// Outlines the selected entity's bounds; a missing id draws nothing.
if(SelectedId!=0){var sel=_prepared.Records.FirstOrDefault(i=>i.Entity.Id==SelectedId);if(sel!=null){NativeMethods.glColor4ub(53,224,255,255);var box=sel.Bounds;NativeMethods.glBegin(2);NativeMethods.glVertex2d(box.Left,box.Top);NativeMethods.glVertex2d(box.Right,box.Top);NativeMethods.glVertex2d(box.Right,box.Bottom);NativeMethods.glVertex2d(box.Left,box.Bottom);NativeMethods.glEnd();}}
Overlay?.Invoke();
// GL errors are checked once per frame, after every draw call.
uint error=NativeMethods.glGetError();if(error!=0)throw new InvalidOperationException(_aad5c5981876bc7._s3b+error);
DrawMs=watch.Elapsed.TotalMilliseconds-drawStart;double swapStart=watch.Elapsed.TotalMilliseconds;
// With present false the frame stays in the back buffer for CapturePixels.
if(present&&!NativeMethods.SwapBuffers(_hdc))throw new InvalidOperationException(_aad5c5981876bc7._s3c);
SwapMs=watch.Elapsed.TotalMilliseconds-swapStart;FrameCount++;FrameMs=watch.Elapsed.TotalMilliseconds;}
/// <summary>
/// Reads the back buffer as RGBA bytes, rows bottom-up, 4 × Width × Height bytes.
/// </summary>
public byte[] CapturePixels(){RenderFrame(false);NativeMethods.glFinish();NativeMethods.glReadBuffer(0x405);var pixels=new byte[Width*Height*4];NativeMethods.glReadPixels(0,0,Width,Height,0x1908,0x1401,pixels);return pixels;}
/// <summary>
/// One compiled display list and the group it came from; Level is the LOD level it was added at.
/// </summary>
private sealed class CachedList{public uint ListId;public RenderCache.RenderGroup Batch;public long LastUse;public int Level;}
/// <summary>
/// BuiltLevel is the highest level already checked for extra lists.
/// </summary>
private sealed class LodChain{public int BuiltLevel;public readonly List<CachedList> Lists=new List<CachedList>();}
/// <summary>
/// Call lists for one padded view, with the level and hidden-layer key they are valid for.
/// </summary>
private sealed class CachedView{public uint[] Lists;public List<int> HatchBatches;public CadRect Box;public int Level;public string LayerKey;}
}
}
