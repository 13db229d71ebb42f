/*
 * A WinForms control that draws a CAD document's model space and handles picking, panning, wheel
 * zoom and simple two-click drawing tools. Geometry is read through a RenderCache of batches,
 * which EnsurePrepared rebuilds whenever the Document object or its entity count changes.
 * RenderWorld draws that cache into an off-screen bitmap, and OnPaint copies the bitmap to the
 * screen. While the view is panned or zoomed, OnPaint only rescales the last bitmap until a
 * debounce timer commits a full redraw, and a second timer turns QueueRender requests into
 * Invalidate calls. RenderPayload turns the same batches into nested dictionaries, arrays and
 * anonymous objects, with deduplicated base64 path data. World Y points up and screen Y points
 * down, mapped through Origin and Zoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace CyveRel
{
    /// <summary>模型空間渲染與互動畫布。</summary>
    public sealed class Viewport : Control
    {
        /// <summary>
        /// ShowGrid draws a fixed 32-pixel screen grid. ClassicWhiteCanvas and ThemeMono only
        /// change stroke colours through OnScreen, and ThemeMono takes precedence over
        /// ClassicWhiteCanvas.
        /// </summary>
        public bool ShowGrid = false;
        public bool ClassicWhiteCanvas = false;
        public bool ThemeMono = false;
        /// <summary>
        /// _drag is true between a panning mouse-down and the matching mouse-up. While it stays
        /// true, the debounce timer keeps ticking without committing a full render.
        /// </summary>
        bool _drag = false;
        Point _last;
        /// <summary>
        /// _start holds the first click of a two-click tool, and null means no operation is
        /// pending. While it is set, RenderWorld draws a dashed preview from it to _cursor, the
        /// last mouse position in world units.
        /// </summary>
        CadPoint? _start;
        CadPoint _cursor;
        /// <summary>
        /// _prepared is the batch cache for _preparedDocument. It stays valid while Document is
        /// that same object and its entity count still equals _preparedEntityCount; the initial -1
        /// makes the first EnsurePrepared build it.
        /// </summary>
        RenderCache _prepared;
        CadDocument _preparedDocument;
        int _preparedEntityCount = -1;
        /// <summary>
        /// _surface holds the last full frame, and _showOrigin and _showZoom record the view it was
        /// drawn with, so OnPaint can rescale it while the view is in motion.
        /// </summary>
        Bitmap _surface;
        CadPoint _showOrigin;
        double _showZoom;
        Timer _renderDebounce, _motionPump;
        /// <summary>
        /// RenderTime is the duration in milliseconds of the last RenderWorld body. VisibleTotal
        /// counts the batches returned by the view query, before visibility and layer filtering.
        /// </summary>
        public long RenderTime;
        public int VisibleTotal;
        /// <summary>
        /// _bitmapOnly makes OnPaint reuse _surface instead of redrawing. _repaintQueued is set by
        /// QueueRender and consumed by the 25 ms pump.
        /// </summary>
        bool _bitmapOnly = false, _repaintQueued = false;
        public event Action SelectionChanged;
        public event Action<CadPoint> CoordinateChanged;
        public event Action<CadEntity> EntityCreated;
        public event Action<double> Measured;
        public CadDocument Document = new CadDocument();
        public HashSet<string> HiddenLayers = new HashSet<string>();
        public int SelectedIndex = -1;
        public string Tool = "选择";
        /// <summary>
        /// Zoom is pixels per world unit, and Origin is the world point shown at the control
        /// centre. Screen and World convert between the two spaces with these values and flip Y.
        /// </summary>
        public double Zoom = 0.03;
        public CadPoint Origin = new CadPoint(0, 0);
        /// <summary>
        /// _images is keyed by the image byte array or the file path, and it can hold null for
        /// images that failed to decode. _fonts is keyed by font name and quarter-pixel size, and
        /// _heights caches the H-height ratio for each font name.
        /// </summary>
        readonly Dictionary<object, Bitmap> _images = new Dictionary<object, Bitmap>();
        readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
        readonly Dictionary<string, float> _heights = new Dictionary<string, float>();
        /// <summary>
        /// Both tables are static and are reset at the start of every RenderPayload call.
        /// EncodePath depends on that call having run first, and the ids it returns only mean
        /// something within one payload.
        /// </summary>
        static Dictionary<string, int> _pathIndex;
        static List<string> _pathTokens;
        /// <summary>
        /// Writes every point as two floats and a type byte, 9 bytes per point, then base64-encodes
        /// the bytes and returns that key's index in _pathTokens. A later path with the same points
        /// and types finds its key in _pathIndex and gets the same id. A null or empty path yields
        /// null instead of an id.
        /// </summary>
        static object EncodePath(GraphicsPath path)
        {
            if (path == null || path.PointCount == 0) return null;
            var pts = path.PathPoints;
            var types = path.PathTypes;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                for (var i = 0; i < pts.Length; i++)
                {
                    writer.Write(pts[i].X);
                    writer.Write(pts[i].Y);
                    writer.Write(types[i]);
                }
                var key = Convert.ToBase64String(stream.ToArray());
                int id;
                if (!_pathIndex.TryGetValue(key, out id))
                {
                    id = _pathTokens.Count;
                    _pathIndex[key] = id;
                    _pathTokens.Add(key);
                }
                return id;
            }
        }
        /// <summary>
        /// Turns each loop into an array of [x, y] pairs relative to origin, so coordinates in the
        /// payload are local to the batch origin that is sent alongside them.
        /// </summary>
        static object LoopsPayload(IEnumerable<List<CadPoint>> loops, CadPoint origin)
        {
            var list = new List<object>();
            foreach (var loop in loops)
            {
                var points = new List<object>();
                foreach (var p in loop) points.Add(new double[] { p.X - origin.X, p.Y - origin.Y });
                list.Add(points.ToArray());
            }
            return list.ToArray();
        }
        /// <summary>
        /// Bounds are emitted as [Left, Top, Right, Bottom]. Top is the smaller Y, just as in the
        /// view rectangle that RenderWorld builds.
        /// </summary>
        static object BoundsPayload(CadRect b)
        {
            return new double[] { b.Left, b.Top, b.Right, b.Bottom };
        }
        /// <summary>
        /// Unions the bounds of batches that are visible and whose own layer and ancestor layers
        /// are on in Document.Layers; HiddenLayers is not consulted here. A layer name missing from
        /// Document.Layers counts as visible. When no batch qualifies, the result is a 100 by 100
        /// rectangle at the origin.
        /// </summary>
        public CadRect ContentBounds()
        {
            EnsurePrepared();
            var found = false;
            double left = 0, top = 0, right = 0, bottom = 0;
            foreach (var batch in _prepared.Groups)
            {
                if (!batch.Visible) continue;
                if (Document.Layers.ContainsKey(batch.Layer) && !Document.Layers[batch.Layer].Visible) continue;
                // ParentLayerNames tagged with the space prefix hide the batch when their space differs
                // from the active space, with the prefix stripped. Any other ancestor is treated
                // as a layer name and hides the batch when that layer is off.
                if (batch.ParentLayerNames.Any(n => n.StartsWith("\u0001space:") ? n.Substring(7) != Document.CurrentSpace : (Document.Layers.ContainsKey(n) && !Document.Layers[n].Visible))) continue;
                var b = batch.Bounds;
                if (!found)
                {
                    left = b.Left; top = b.Top; right = b.Right; bottom = b.Bottom;
                    found = true;
                }
                else
                {
                    left = Math.Min(left, b.Left);
                    top = Math.Min(top, b.Top);
                    right = Math.Max(right, b.Right);
                    bottom = Math.Max(bottom, b.Bottom);
                }
            }
            if (!found) return new CadRect(0, 0, 100, 100);
            return new CadRect(left, top, right - left, bottom - top);
        }
        /// <summary>
        /// Uses the stored outline when GetOutline returns one, and lays the text out otherwise.
        /// Each distinct TextOutline key is stored once in shapes. Every text entry points to its
        /// shape by index and carries its own insertion point, glyph matrix and height.
        /// </summary>
        object TextPayload(CadEntity e, Dictionary<TextOutline, int> ids, List<object> shapes)
        {
            var shape = TextGlyphRenderer.GetOutline(e) ?? TextGlyphRenderer.Layout(e);
            int textId;
            if (!ids.TryGetValue(shape, out textId))
            {
                textId = shapes.Count;
                ids[shape] = textId;
                shapes.Add(new { fill = EncodePath(shape.Fill), outline = EncodePath(shape.Stroke) });
            }
            return new { shape = textId, at = new double[] { e.Points[0].X, e.Points[0].Y }, transform = TextGlyphRenderer.GlyphMatrix(e), height = e.TextHeight };
        }
        /// <summary>
        /// Works in two modes. With area null, it pages through batches by index from firstBatch,
        /// taking at most batchCount, and leaves each batch's visible flag for the reader. With an
        /// area, it queries the spatial index and drops invisible batches and those on
        /// HiddenLayers. Example: with 10 groups, firstBatch 8 and the default count, Range(8, 2)
        /// yields 8 and 9. A firstBatch above the group count makes the count negative, and
        /// Enumerable.Range rejects a negative count.
        /// </summary>
        public object RenderPayload(CadRect? area = null, double pixelScale = 0, int firstBatch = 0, int batchCount = int.MaxValue)
        {
            EnsurePrepared();
            // Resetting the path tables here makes path ids start at 0 for each payload, so they
            // index the paths list returned at the end.
            _pathIndex = new Dictionary<string, int>();
            _pathTokens = new List<string>();
            var batches = new List<object>();
            var texts = new List<object>();
            var textIds = new Dictionary<TextOutline, int>();
            IEnumerable<int> ids = area == null ? Enumerable.Range(firstBatch, Math.Min(batchCount, _prepared.Groups.Length - firstBatch)) : _prepared.QueryGroups(area.Value);
            foreach (var batchIndex in ids)
            {
                var batch = _prepared.Groups[batchIndex];
                if (area != null)
                {
                    if (!batch.Visible || HiddenLayers.Contains(batch.Layer)) continue;
                    if (batch.ParentLayerNames.Any(HiddenLayers.Contains)) continue;
                }
                // With pixelScale above zero, anything whose larger side is under 0.15 pixels is
                // dropped. Example: a batch 0.1 units across at pixelScale 1 spans 0.1 pixels and
                // is skipped.
                if (pixelScale > 0 && Math.Max(batch.Bounds.Width, batch.Bounds.Height) * pixelScale < 0.15) continue;
                var origin = batch.Origin;
                var h = new Dictionary<string, object>();
                h["layer"] = batch.Layer;
                h["ancestors"] = batch.ParentLayerNames;
                h["visible"] = batch.Visible;
                h["bounds"] = BoundsPayload(batch.Bounds);
                h["origin"] = new double[] { origin.X, origin.Y };
                h["order"] = batchIndex;
                h["clips"] = LoopsPayload(batch.Clips.Select(c => c.Points), origin);
                if (batch.Stroked)
                {
                    h["kind"] = "paths";
                    if (area != null)
                    {
                        // 只送出與視野相交、且在畫面上夠大的圖元，依顏色合併成路徑。
                        var colorGroups = batch.Records.Where(i =>
                        {
                            if (!i.Entity.Visible) return false;
                            var b = i.Bounds;
                            if (b.Right < area.Value.Left || b.Left > area.Value.Right ||
                                b.Bottom < area.Value.Top || b.Top > area.Value.Bottom) return false;
                            // As for batches, pixelScale 0 turns the size check off. Items also
                            // need at least two points, since a path figure needs a segment.
                            return (pixelScale <= 0 || Math.Max(b.Width, b.Height) * pixelScale >= 0.15) && i.Loop.Count > 1;
                        }).GroupBy(i => i.Entity.DisplayColor.ToArgb()).ToArray();
                        var visiblePaths = new List<object>();
                        foreach (var group in colorGroups)
                        {
                            using (var path = new GraphicsPath())
                            {
                                var entityIds = new List<int>();
                                foreach (var item in group)
                                {
                                    // Each item becomes its own figure in its colour's path, with
                                    // points made relative to the batch origin. A figure is closed
                                    // only for closed entities, and the ids array lists entity ids
                                    // in figure order.
                                    var pts = item.Loop.Select(v => new PointF((float)(v.X - origin.X), (float)(v.Y - origin.Y))).ToArray();
                                    path.StartFigure();
                                    path.AddLines(pts);
                                    if (item.Entity.Closed) path.CloseFigure();
                                    entityIds.Add(item.Entity.Id);
                                }
                                visiblePaths.Add(new { color = StyleCatalog.Intern(Color.FromArgb(group.Key)), path = EncodePath(path), ids = entityIds.ToArray() });
                            }
                        }
                        // A stroked batch with no item left in view is left out of the payload
                        // entirely.
                        if (visiblePaths.Count == 0) continue;
                        h["paths"] = visiblePaths;
                    }
                    else
                    {
                        // Without an area, the cached per-colour paths are reused. The ids filter
                        // applies the same tests as RebuildBatches: the entity is visible, has at
                        // least two points and has a matching colour key.
                        batch.EnsurePaths();
                        h["paths"] = batch.PathsByColor.Select(p => new { color = StyleCatalog.Intern(Color.FromArgb(p.Key)), path = EncodePath(p.Value), ids = batch.Records.Where(i => i.Entity.Visible && i.Loop.Count > 1 && i.Entity.DisplayColor.ToArgb() == p.Key).Select(i => i.Entity.Id).ToArray() }).ToArray();
                    }
                }
                else
                {
                    // A non-stroked batch is serialized from its first record only.
                    var item = batch.Records[0];
                    var e = item.Entity;
                    h["id"] = e.Id;
                    h["color"] = StyleCatalog.Intern(e.DisplayColor);
                    h["kind"] = e.EntityType;
                    if (e.EntityType == "TEXT")
                    {
                        h["text"] = TextPayload(e, textIds, texts);
                    }
                    else if (e.EntityType == "HATCH")
                    {
                        // The hatch is sent as its encoded path plus dot positions relative to
                        // PathOrigin. A dynamic pattern also sends its boundary loops and each
                        // pattern line's origin, direction, offset and dashes, with origins
                        // relative to the batch origin.
                        h["dynamic"] = item.DynamicPattern;
                        h["path"] = EncodePath(item.Path);
                        h["hatchOrigin"] = new double[] { item.PathOrigin.X, item.PathOrigin.Y };
                        h["dots"] = item.HatchDots == null ? new double[0][] : item.HatchDots.Select(p => new double[] { p.X - item.PathOrigin.X, p.Y - item.PathOrigin.Y }).ToArray();
                        if (item.DynamicPattern)
                        {
                            h["loops"] = LoopsPayload(e.Loops, origin);
                            h["pattern"] = e.PatternLines.Select(l => new { o = new double[] { l.Origin.X - origin.X, l.Origin.Y - origin.Y }, d = new double[] { l.Direction.X, l.Direction.Y }, step = new double[] { l.Offset.X, l.Offset.Y }, dash = l.Dashes }).ToArray();
                        }
                    }
                    else if (e.EntityType == "IMAGE")
                    {
                        // The bitmap is re-encoded as a PNG data URI on every call. When decoding
                        // failed, the image key is left out and only the corner points are sent.
                        var bitmap = Image(e);
                        if (bitmap != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                h["image"] = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                            }
                        }
                        h["points"] = LoopsPayload(new[] { e.Points }, origin);
                    }
                    else if (e.EntityType == "POINT")
                    {
                        h["point"] = new double[] { e.Points[0].X - origin.X, e.Points[0].Y - origin.Y };
                    }
                    else
                    {
                        h["loops"] = LoopsPayload(e.Loops, origin);
                        if (e.EntityType == "WIPEOUT") h["frame"] = Document.WipeFrame;
                        if (e.IsGradient) h["gradient"] = new { name = e.GradientName, colors = e.GradientColors, angle = e.GradientAngle, intensity = e.GradientShift, bounds = BoundsPayload(e.GeometryBounds) };
                    }
                }
                batches.Add(h);
            }
            // paths holds the token list that the integer path ids index into, and total holds the
            // full group count for paging.
            return new { version = 2, batches = batches, texts = texts, paths = _pathTokens, total = _prepared.Groups.Length };
        }
        /// <summary>
        /// Hides entities by clearing Visible rather than deleting them from Document, so the
        /// entity count stays the same and EnsurePrepared does not rebuild the cache. Only batches
        /// holding the exact records are rebuilt, using _prepared as it stands, and the selection
        /// is cleared afterwards.
        /// </summary>
        public void RemoveEntities(IEnumerable<CadEntity> removed)
        {
            var dirty = new HashSet<RenderCache.RenderGroup>();
            foreach (var e in removed)
            {
                foreach (var index in _prepared.QueryGroups(e.Bounds))
                {
                    var batch = _prepared.Groups[index];
                    // Groups are found by querying the tree with the entity bounds and then
                    // matching by reference, so only batches that hold this exact record are
                    // rebuilt.
                    if (batch.Records.Any(item => ReferenceEquals(item.Entity, e))) dirty.Add(batch);
                }
                e.Visible = false;
            }
            RebuildBatches(dirty);
            SelectedIndex = -1;
        }
        /// <summary>
        /// Rebuilds only those batches found by the spatial query on the entity's current Bounds
        /// that also hold this exact entity. This refreshes their visible flag and colour paths.
        /// </summary>
        public void RefreshEntity(CadEntity e)
        {
            var dirty = new HashSet<RenderCache.RenderGroup>();
            foreach (var index in _prepared.QueryGroups(e.Bounds))
            {
                var batch = _prepared.Groups[index];
                if (batch.Records.Any(item => ReferenceEquals(item.Entity, e))) dirty.Add(batch);
            }
            RebuildBatches(dirty);
        }
        /// <summary>
        /// Visible becomes true when any record is visible. A batch whose entities are all hidden
        /// is then skipped by RenderWorld and by area payloads.
        /// </summary>
        void RebuildBatches(IEnumerable<RenderCache.RenderGroup> dirty)
        {
            foreach (var batch in dirty)
            {
                batch.Visible = batch.Records.Any(item => item.Entity.Visible);
                if (!batch.Stroked) continue;
                // Cached paths are disposed and rebuilt from the visible items. Non-stroked
                // batches have no path cache, so only their flag is updated.
                foreach (var path in batch.PathsByColor.Values) path.Dispose();
                batch.PathsByColor.Clear();
                foreach (var item in batch.Records)
                {
                    // Items with fewer than two points cannot form a segment and are left out,
                    // just as RenderPayload leaves them out.
                    if (!item.Entity.Visible || item.Loop.Count < 2) continue;
                    var key = item.Entity.DisplayColor.ToArgb();
                    GraphicsPath path;
                    if (!batch.PathsByColor.TryGetValue(key, out path))
                    {
                        path = new GraphicsPath();
                        batch.PathsByColor[key] = path;
                    }
                    // Points are stored relative to batch.Origin. The matrix in RenderWorld adds
                    // that origin back while scaling by Zoom.
                    var pts = item.Loop.Select(p => new PointF((float)(p.X - batch.Origin.X), (float)(p.Y - batch.Origin.Y))).ToArray();
                    path.StartFigure();
                    path.AddLines(pts);
                    if (item.Entity.Closed) path.CloseFigure();
                }
            }
        }
        const string DefaultTool = "选择";
        /// <summary>
        /// Example: with Width 800, Height 600, Zoom 0.5 and Origin (100, 200), pixel (500, 100)
        /// maps to world (300, 600). World maps (300, 600) back to (500, 100), since screen Y grows
        /// downward and world Y upward.
        /// </summary>
        public CadPoint Screen(Point p)
        {
            return new CadPoint(Origin.X + (p.X - Width * 0.5) / Zoom, Origin.Y - (p.Y - Height * 0.5) / Zoom);
        }
        public PointF World(CadPoint p)
        {
            return new PointF((float)(Width * 0.5 + (p.X - Origin.X) * Zoom), (float)(Height * 0.5 - (p.Y - Origin.Y) * Zoom));
        }
        /// <summary>
        /// Sets up double-buffered user painting on a black background. The render pump timers
        /// start here, so QueueRender works from construction on.
        /// </summary>
        public Viewport() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.FromArgb(0, 0, 0); TabStop = true; Dock = DockStyle.Fill; InitializeRenderPump(); }
        /// <summary>
        /// Cancels a pending two-click operation and returns to the default tool, without touching
        /// Origin or Zoom.
        /// </summary>
        public void ResetView() { _start = null; Tool = DefaultTool; QueueRender(); }
        public void FitView() { FitView(Document.Bounds); }
        public void FitView(CadRect b)
        {
            // Centres the rectangle and picks the zoom that fits both sides with 60 pixels of
            // margin on each side. Example: an 800 by 600 control and a 1000 by 200 rectangle give
            // min(680/1000, 480/200) = 0.68. A control dimension under 150 pixels still uses 30,
            // rectangle sides under 1 count as 1, and the zoom never drops below 1e-7.
            Origin = new CadPoint(b.Left + b.Width / 2, b.Top + b.Height / 2);
            Zoom = Math.Max(1e-7, Math.Min(Math.Max(30, Width - 120) / Math.Max(1, b.Width), Math.Max(30, Height - 120) / Math.Max(1, b.Height)));
            QueueRender();
        }
        /// <summary>
        /// Reuses the click-selection logic without user input. Centring the view on point with
        /// Zoom = 8 / tolerance makes the 8-pixel pick radius equal tolerance in world units; for
        /// example, tolerance 0.5 gives Zoom 16. The result is read before the finally block
        /// restores the view, tool and selection, but SelectionChanged still fires and a render is
        /// queued during the simulated click.
        /// </summary>
        public int PickIndex(CadPoint point, double tolerance)
        {
            var oldOrigin = Origin;
            var oldZoom = Zoom;
            var oldSelection = SelectedIndex;
            var oldTool = Tool;
            try
            {
                Origin = point;
                Zoom = 8.0 / Math.Max(1e-12, tolerance);
                Tool = "选择";
                OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
                return SelectedIndex;
            }
            finally { Origin = oldOrigin; Zoom = oldZoom; SelectedIndex = oldSelection; Tool = oldTool; }
        }
        /// <summary>
        /// Returns record indices from a square query 2·tolerance wide around point, minus hidden
        /// entities, with no distance test.
        /// </summary>
        public int[] BoxCandidates(CadPoint point, double tolerance)
        {
            EnsurePrepared();
            return _prepared.QueryRecords(new CadRect(point.X - tolerance, point.Y - tolerance, tolerance * 2, tolerance * 2)).Where(i => !Hidden(_prepared.Records[i].Entity)).ToArray();
        }
        /// <summary>
        /// Crossing mode keeps every record the query returns. Window mode also requires both
        /// corners of the record's bounds to lie inside box.
        /// </summary>
        public int[] BoxPick(CadRect box, bool crossing)
        {
            EnsurePrepared();
            return _prepared.QueryRecords(box).Where(i =>
            {
                var item = _prepared.Records[i];
                return !Hidden(item.Entity) && (crossing || (box.Contains(new CadPoint(item.Bounds.Left, item.Bounds.Top)) && box.Contains(new CadPoint(item.Bounds.Right, item.Bounds.Bottom))));
            }).ToArray();
        }
        Color OnScreen(Color color)
        {
            // 單色主題依背景亮度改用黑或白；白底畫布把近白色改成深色。
            if (ThemeMono) return BackColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
            // Example: (250, 250, 250) on the white canvas becomes (32, 40, 48), while (244, 255,
            // 255) is kept because one channel is under 245.
            if (ClassicWhiteCanvas && color.R >= 245 && color.G >= 245 && color.B >= 245)
                return Color.FromArgb(32, 40, 48);
            return color;
        }
        void InitializeRenderPump()
        {
            // While panning or zooming the last bitmap is shown; 140 ms after the input stops
            // the full vector frame is drawn again.
            _renderDebounce = new Timer { Interval = 140 };
            // The debounce tick does nothing while a drag is held, so a pan keeps showing the
            // scaled bitmap until OnMouseUp commits a full render.
            _renderDebounce.Tick += delegate { if (!_drag) { CommitRender(); _renderDebounce.Stop(); } };
            _motionPump = new Timer { Interval = 25 };
            // QueueRender only sets a flag. This 25 ms tick turns any number of requests made
            // since the last tick into a single Invalidate.
            _motionPump.Tick += delegate { if (_repaintQueued) { _repaintQueued = false; Invalidate(); } };
            _motionPump.Start();
        }
        public void QueueRender() { _repaintQueued = true; }
        /// <summary>
        /// Restarting the timer on every wheel or move event pushes the full redraw to 140 ms after
        /// the last event.
        /// </summary>
        void BeginMotion()
        {
            _bitmapOnly = true;
            _renderDebounce.Stop();
            _renderDebounce.Start();
        }
        void CommitRender()
        {
            _bitmapOnly = false;
            _renderDebounce.Stop();
            QueueRender();
        }
        /// <summary>
        /// Drops the cache and the frame bitmap, and clears _bitmapOnly because no surface is left
        /// to scale. The next EnsurePrepared then rebuilds the cache from Document.
        /// </summary>
        public void InvalidatePrepared()
        {
            if (_prepared != null) { _prepared.Dispose(); _prepared = null; }
            if (_surface != null) { _surface.Dispose(); _surface = null; }
            _bitmapOnly = false;
            QueueRender();
        }
        void ClearImages()
        {
            foreach (var b in _images.Values) if (b != null) b.Dispose();
            _images.Clear();
        }
        /// <summary>
        /// Installs a cache built elsewhere and empties the image cache. Recording the current
        /// Document and entity count afterwards stops EnsurePrepared from replacing the new cache
        /// right away.
        /// </summary>
        public void SetPrepared(RenderCache prepared)
        {
            InvalidatePrepared();
            ClearImages();
            _prepared = prepared;
            _preparedDocument = Document;
            _preparedEntityCount = Document.Entities.Count;
        }
        public RenderCache Prepared
        {
            get { EnsurePrepared(); return _prepared; }
        }
        public Bitmap ImageFor(CadEntity entity)
        {
            return Image(entity);
        }
        /// <summary>
        /// Draws into any Graphics sized like the control in this order: background, optional grid,
        /// visible batches in query order, selection highlight, two-click preview, then optional
        /// overlays. Clip and transform state is saved and restored around each batch, the
        /// selection highlight and each matrix, so it never carries into later drawing.
        /// </summary>
        public void RenderWorld(Graphics g, Rectangle area, bool overlays)
        {
            var sw = Stopwatch.StartNew();
            EnsurePrepared();
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // An empty document shows a fixed placeholder message and returns before the stopwatch
            // is read, so RenderTime keeps its previous value.
            if (Document.Entities.Count == 0)
            {
                using (Font f = new Font("Microsoft YaHei UI", 14)) using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 160, 180))) g.DrawString("AutoCAD-class NOVA-MINOLIN 2D Renderer · 等待图形", f, b, 32, 44);
                return;
            }
            // The query rectangle extends 64 pixels beyond each edge. tl has the largest world Y
            // and br the smallest, so br.Y becomes the rectangle's Top.
            var tl = Screen(new Point(-64, -64));
            var br = Screen(new Point(Width + 64, Height + 64));
            var view = new CadRect(tl.X, br.Y, br.X - tl.X, tl.Y - br.Y);
            if (ShowGrid)
            {
                using (Pen grid = new Pen(Color.FromArgb(17, 43, 60)))
                {
                    // Grid lines are fixed in screen space every 32 pixels and do not follow
                    // panning or zoom.
                    for (int x = 0; x < area.Width; x += 32) g.DrawLine(grid, x, 0, x, area.Width == 0 ? 0 : area.Height);
                    for (int y = 0; y < area.Height; y += 32) g.DrawLine(grid, 0, y, area.Width, y);
                }
            }

            // 以視野範圍查詢 QuadTree，只繪製候選批次。
            var candidates = _prepared.QueryGroups(view);
            VisibleTotal = candidates.Count;
            // Pens are shared by ARGB colour across all batches in this frame and are disposed in
            // the finally block.
            var pens = new Dictionary<int, Pen>();

            try
            {
                foreach (int idx in candidates)
                {
                    var b = _prepared.Groups[idx];
                    if (!b.Visible || HiddenLayers.Contains(b.Layer)) continue;
                    if (b.ParentLayerNames.Any(HiddenLayers.Contains)) continue;
                    // Each clip polygon narrows the drawing region by intersection, and the state
                    // saved here is restored after the batch.
                    var clipSave = b.Clips.Count > 0 ? g.Save() : null;
                    foreach (var clip in b.Clips)
                        using (var clipPath = new GraphicsPath())
                        {
                            clipPath.AddPolygon(clip.Points.Select(World).ToArray());
                            g.SetClip(clipPath, CombineMode.Intersect);
                        }

                    if (b.Stroked)
                    {
                        b.EnsurePaths();
                        // The cached paths are drawn through a matrix only while every edge of the
                        // bounds stays within 100000 pixels of the view centre. Otherwise each
                        // segment is first clipped against the view in world coordinates, so only
                        // its visible part is drawn.
                        if (Math.Max(Math.Abs((b.Bounds.Left - Origin.X) * Zoom),
                                Math.Abs((b.Bounds.Right - Origin.X) * Zoom)) < 100000 &&
                            Math.Max(Math.Abs((b.Bounds.Top - Origin.Y) * Zoom),
                                Math.Abs((b.Bounds.Bottom - Origin.Y) * Zoom)) < 100000)
                        {
                            var saved = g.Save();
                            // The matrix scales batch-local coordinates by Zoom, flips Y and
                            // translates by the batch origin's screen position, which gives the
                            // same result as World. A pen width of 1/Zoom therefore comes out as
                            // one pixel.
                            using (var m = new Matrix((float)Zoom, 0, 0, (float)-Zoom,
                                 (float)(Width * 0.5 + (b.Origin.X - Origin.X) * Zoom),
                                 (float)(Height * 0.5 - (b.Origin.Y - Origin.Y) * Zoom))) g.Transform = m;
                            foreach (var kv in b.PathsByColor)
                            {
                                Pen p;
                                if (!pens.TryGetValue(kv.Key, out p))
                                { p = new Pen(OnScreen(Color.FromArgb(kv.Key)), (float)(1.0 / Zoom)); pens[kv.Key] = p; }
                                g.DrawPath(p, kv.Value);
                            }
                            g.Restore(saved);
                        }
                        else
                            foreach (var item in b.Records)
                            {
                                if (!item.Entity.Visible) continue;
                                using (var p = new Pen(OnScreen(item.Entity.DisplayColor), 1)) for (int i = 1; i < item.Loop.Count; i++) DrawApproximateSegment(g, p, item.Loop[i - 1], item.Loop[i], tl, br);
                                if (item.Entity.Closed && item.Loop.Count > 1) using (var p = new Pen(OnScreen(item.Entity.DisplayColor), 1)) DrawApproximateSegment(g, p, item.Loop[item.Loop.Count - 1], item.Loop[0], tl, br);
                            }
                    }
                    else
                    {
                        foreach (var item in b.Records)
                        {
                        var e = item.Entity;
                        var c = OnScreen(e.DisplayColor);
                        if (e.EntityType == "REGION")
                        {
                            using (var wire = new Pen(c, 1))
                                foreach (var loop in e.Loops)
                                    if (loop.Count > 1) g.DrawLines(wire, loop.Select(World).ToArray());
                            continue;
                        }
                        if (e.EntityType == "TEXT") DrawText(g, e, c);
                        else if (e.EntityType == "HATCH") Hatch(g, item, view);
                        else if (e.EntityType == "IMAGE")
                        {
                            var bmp = Image(e);
                            // The three destination points are the image's upper-left, upper-right
                            // and lower-left corners: Points[2], the fourth corner Points[1] +
                            // Points[2] - Points[0], and Points[0]. This draws the image as a
                            // parallelogram, and a failed decode shows an orange outline instead.
                            var d = new[] { World(e.Points[2]), World(new CadPoint(e.Points[1].X + e.Points[2].X - e.Points[0].X, e.Points[1].Y + e.Points[2].Y - e.Points[0].Y)), World(e.Points[0]) };
                            if (bmp != null) { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(bmp, d); }
                            else using (var pen = new Pen(Color.Orange, 1)) g.DrawLines(pen, new[] { d[0], d[1], World(e.Points[1]), d[2], d[0] });
                        }
                        else if (e.EntityType == "WIPEOUT")
                        {
                            // A wipeout fills its loops with the background colour using alternate
                            // fill, so nested loops leave holes. Loops with fewer than three
                            // points are skipped, and the outline is drawn only when
                            // Document.WipeFrame is set.
                            using (var m = new GraphicsPath(FillMode.Alternate))
                            using (var paper = new SolidBrush(BackColor))
                            {
                                foreach (var l in e.Loops) if (l.Count >= 3) m.AddPolygon(l.Select(World).ToArray());
                                g.FillPath(paper, m);
                                if (Document.WipeFrame) using (var pen = new Pen(OnScreen(e.DisplayColor), 1)) g.DrawPath(pen, m);
                            }
                        }
                        else if (e.EntityType == "FILL" && !ThemeMono && HatchImageRenderer.TryDraw(g, e, World)) { /* 漸層填充已繪製 */ }
                        else if (e.EntityType == "FILL")
                        {
                            // A solid fill is used when the mono theme is on or when
                            // HatchImageRenderer.TryDraw returns false.
                            using (var m = new GraphicsPath(FillMode.Alternate))
                            using (var brush = new SolidBrush(c))
                            {
                                foreach (var l in e.Loops) if (l.Count >= 3) m.AddPolygon(l.Select(World).ToArray());
                                g.FillPath(brush, m);
                            }
                        }
                        else if (e.EntityType == "POINT")
                        {
                            // A point is drawn as a single pixel at its screen position.
                            var pt = World(e.Points[0]);
                            using (var brush = new SolidBrush(c)) g.FillRectangle(brush, pt.X, pt.Y, 1, 1);
                        }
                        }
                    }
                    if (clipSave != null) g.Restore(clipSave);
                }
            }
            finally { foreach (var p in pens.Values) p.Dispose(); }


            // The highlight is drawn after all batches, so it stays on top. Loops of three or more
            // points are outlined as polygons, and an entity without loops has its Loop drawn
            // segment by segment with view clipping.
            if (SelectedIndex >= 0 && SelectedIndex < _prepared.Records.Length)
            {
                var selected = _prepared.Records[SelectedIndex];
                var clipSave = g.Save();
                foreach (var clip in selected.Entity.Clips)
                    using (var clipPath = new GraphicsPath())
                    {
                        clipPath.AddPolygon(clip.Points.Select(World).ToArray());
                        g.SetClip(clipPath, CombineMode.Intersect);
                    }
                if (!Hidden(selected.Entity)) using (var h = new Pen(Color.White, 2)) {
                    if (selected.Entity.Loops.Count > 0)
                    {
                        foreach (var loop in selected.Entity.Loops)
                            if (loop.Count >= 3) g.DrawPolygon(h, loop.Select(World).ToArray());
                    }
                    else
                        for (int i = 1; i < selected.Loop.Count; i++) DrawApproximateSegment(g, h, selected.Loop[i - 1], selected.Loop[i], tl, br);
                }
                g.Restore(clipSave);
            }

            if (_start != null)
            {
                var a = World(_start.Value);
                var b = World(_cursor);
                // The circle preview uses the screen distance between the two points as its radius
                // in pixels, which matches the world radius at the current zoom.
                using (var dragPen = new Pen(Color.White, 1)) { dragPen.DashStyle = DashStyle.Dash; if (Tool == "矩形") g.DrawRectangle(dragPen, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)); else if (Tool == "圆") { float rr = (float)CadEntity.Distance(a, b); g.DrawEllipse(dragPen, a.X - rr, a.Y - rr, 2 * rr, 2 * rr); } else g.DrawLine(dragPen, a, b); }
            }
            // RenderTime excludes the overlays, which are drawn after the stopwatch stops.
            sw.Stop(); RenderTime = sw.ElapsedMilliseconds;
            if (overlays) DrawOverlays(g);
        }
        /// <summary>
        /// Sizes are rounded to the nearest quarter pixel, with 0.25 as the minimum, so nearby zoom
        /// levels reuse fonts; for example, 13.37 becomes round(53.48) / 4 = 13.25. At 512 cached
        /// fonts, the whole cache is disposed and cleared. A font name that Font construction
        /// rejects falls back to a fixed family.
        /// </summary>
        Font FontFor(CadEntity e, float size)
        {
            size = (float)(Math.Round(size * 4) / 4);
            size = Math.Max(0.25f, size);
            string key = e.FontName + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Font f;
            if (!_fonts.TryGetValue(key, out f))
            {
                if (_fonts.Count >= 512)
                {
                    foreach (var old in _fonts.Values) old.Dispose();
                    _fonts.Clear();
                }
                try { f = new Font(e.FontName, size, GraphicsUnit.Pixel); }
                catch { f = new Font("Microsoft YaHei UI", size, GraphicsUnit.Pixel); }
                _fonts[key] = f;
            }
            return f;
        }
        Bitmap Image(CadEntity e)
        {
            // 解碼失敗也以 null 快取，避免平移縮放時重複讀檔。
            var cacheKey = (object)e.ImageData ?? e.ImageFile;
            Bitmap cached;
            if (_images.TryGetValue(cacheKey, out cached)) return cached;
            Bitmap b = null;
            try { b = e.ImageData != null ? OleImageDecoder.FromPackedDib(e.ImageData) : OleImageDecoder.FromPackedDib(File.ReadAllBytes(e.ImageFile)); } catch { b = null; }
            _images[cacheKey] = b;
            return b;
        }

        /// <summary>
        /// Vector glyph drawing is tried first, and the string-based drawing below runs only when
        /// DrawVector returns false.
        /// </summary>
        void DrawText(Graphics g, CadEntity e, Color color)
        {
            if (TextGlyphRenderer.DrawVector(g, e, color, World)) return;
            // The screen height is clamped to between 0.1 and 4096 pixels, and text under 0.7
            // pixels is skipped.
            var height = (float)Math.Min(4096, Math.Max(0.1, e.TextHeight * Zoom));
            if (height < 0.7) return;
            float baseHeight = 1;
            // Single-line text is scaled by the height of an H. If an H is 70 pixels tall at a
            // 100-pixel font, the ratio is 0.7, so 14-pixel text is drawn with a 20-pixel font to
            // make capitals 14 pixels high. MText keeps a ratio of 1, and the ratio is cached per
            // font name with 0.3 as the minimum.
            if (!e.IsMText && !_heights.TryGetValue(e.FontName, out baseHeight))
            {
                var f = FontFor(e, 100);
                using (var p = new GraphicsPath())
                {
                    p.AddString("H", f.FontFamily, 0, 100, PointF.Empty, StringFormat.GenericTypographic);
                    baseHeight = Math.Max(0.3F, p.GetBounds().Height / 100);
                }
                _heights[e.FontName] = baseHeight;
            }
            var scale = height / baseHeight;
            var p0 = World(e.Points[0]);
            var f2 = FontFor(e, scale);
            var saved = g.Save();
            g.TranslateTransform(p0.X, p0.Y);
            // Rotation is negated because screen Y points down. The width factor stretches only X,
            // so the wrap width below is divided by it to come back to BoxWidth after scaling.
            g.RotateTransform((float)(-e.Rotation));
            g.ScaleTransform((float)e.WidthFactor, 1);
            // 框寬 >0 時作為換行邊界。
            using (var brush = new SolidBrush(color)) using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                var wrap = e.IsMText && e.BoxWidth > 0 ? (float)(e.BoxWidth * Zoom / e.WidthFactor) : 1e6F;
                var size = g.MeasureString(e.Text, f2, new SizeF(wrap, 1e6F), format);
                // 依水平對齊把文字移到左 / 中 / 右。
                var dx = e.HorizontalAlignment == 1 ? -size.Width / 2 : e.HorizontalAlignment == 2 ? -size.Width : 0;
                // Non-paired text puts its baseline at the insertion point by subtracting the
                // ascent. VerticalAlignment 2 and 3 then shift it down by half or all of the height.
                var dy = e.IsMText
                    ? (e.VerticalAlignment == 0 ? 0F : e.VerticalAlignment == 1 ? -size.Height / 2 : -size.Height)
                    : -(scale * (f2.FontFamily.GetCellAscent(FontStyle.Regular) / (float)f2.FontFamily.GetEmHeight(FontStyle.Regular))) + (e.VerticalAlignment == 3 ? height : e.VerticalAlignment == 2 ? height / 2F : 0F);
                // 框寬多留 1 像素，避免最後一個字被裁掉。
                g.DrawString(e.Text, f2, brush, new RectangleF(dx, dy, Math.Max(wrap, size.Width + 1F), Math.Max(size.Height + scale, 1F)), format);
            }
            g.Restore(saved);
        }
        /// <summary>
        /// A hatch larger than 100000 pixels on screen switches to dynamic mode and stays there. In
        /// dynamic mode its strokes are regenerated for the visible part whenever Zoom or the view
        /// rectangle changes. The clip is the intersection of the view and the hatch bounds, and it
        /// has zero size when they do not meet.
        /// </summary>
        void Hatch(Graphics g, RenderCache.EntityRecord item, CadRect view)
        {
            if (Math.Max(item.Bounds.Width, item.Bounds.Height) * Zoom > 100000) item.DynamicPattern = true; // 畫面上過大的填充改用依視野裁切的動態圖樣
            if (item.DynamicPattern && (item.Path == null || item.ViewScale != Zoom || !item.ViewBounds.Equals(view)))
            {
                double x0 = Math.Max(view.Left, item.Bounds.Left), y0 = Math.Max(view.Top, item.Bounds.Top);
                double x1 = Math.Min(view.Right, item.Bounds.Right), y1 = Math.Min(view.Bottom, item.Bounds.Bottom);
                var clip = new CadRect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
                HatchStrokes pattern = null;
                // 圖樣超出預算時把比例減半重試，最多 24 次。
                var scale = Zoom;
                // Each InvalidOperationException halves the scale, so the last of the 24 attempts
                // uses 0.5^23 of Zoom. If every attempt fails, an empty HatchStrokes is stored,
                // and the cached zoom and view are updated either way.
                for (int attempt = 0; attempt < 24 && pattern == null; attempt++)
                    try { pattern = HatchGenerator.Generate(item.Entity, clip, scale, 30000); }
                    catch (InvalidOperationException) { scale *= 0.5; }
                item.SetHatch(pattern ?? new HatchStrokes());
                item.ViewScale = Zoom; item.ViewBounds = view;
            }
            if (item.Path == null) return;
            var s = g.Save();
            // Strokes use the same matrix scheme as stroked batches, relative to PathOrigin. Each
            // dot becomes a one-pixel square centred on it, since 1/Zoom world units is one pixel.
            using (var m = new Matrix((float)Zoom, 0, 0, (float)-Zoom, (float)(Width * 0.5 + (item.PathOrigin.X - Origin.X) * Zoom), (float)(Height * 0.5 - (item.PathOrigin.Y - Origin.Y) * Zoom)))
                g.Transform = m;
            using (var hp = new Pen(OnScreen(item.Entity.DisplayColor), (float)(1 / Zoom)))
                g.DrawPath(hp, item.Path);
            using (var hatchBrush = new SolidBrush(OnScreen(item.Entity.DisplayColor)))
                foreach (var d in item.HatchDots) g.FillRectangle(hatchBrush, (float)(d.X - item.PathOrigin.X - 0.5 / Zoom), (float)(d.Y - item.PathOrigin.Y - 0.5 / Zoom), (float)(1 / Zoom), (float)(1 / Zoom));
            g.Restore(s);
        }
        void DrawOverlays(Graphics g)
        {
            // 目前工具、圖元數與繪製耗時
            using (var f = new Font("Microsoft YaHei UI", 9))
            using (var brush = new SolidBrush(Color.FromArgb(151, 197, 218)))
            {
                // Drawn in screen coordinates after the frame, so in bitmap-only frames the text
                // is not scaled with the bitmap.
                g.DrawString("模型空间 / " + Tool + "    图元 " + Document.Entities.Count.ToString() + "    " + RenderTime.ToString() + " ms", f, brush, 16, 14);
                g.DrawString(_cursor.X.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + ", " + _cursor.Y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), f, brush, 16, Math.Max(30, Height - 30));
            }
        }
        /// <summary>
        /// An entity is hidden when it is not visible, or when its own layer or any owner layer is
        /// in HiddenLayers. Document.Layers visibility is not consulted here.
        /// </summary>
        bool Hidden(CadEntity en) => !en.Visible || HiddenLayers.Contains(en.Layer) || en.OwnerLayers.Any(HiddenLayers.Contains);
        /// <summary>
        /// Performs one Liang–Barsky boundary test, where p is the segment's change toward the
        /// outside and q is the distance still inside. p = 0 means the segment runs parallel to the
        /// boundary and is kept only when inside. A negative p raises the entry parameter, a
        /// positive p lowers the exit parameter, and the segment is rejected once entry passes
        /// exit.
        /// </summary>
        static bool ClipTest(double p, double q, ref double from, ref double to)
        {
            if (p == 0) return q >= 0;
            var r = q / p;
            if (p < 0)
            {
                if (r > to) return false;
                if (r > from) from = r;
            }
            else
            {
                if (r < from) return false;
                if (r < to) to = r;
            }
            return true;
        }
        /// <summary>
        /// Example: a = (-10, 0), b = (10, 0) and a view with x from 0 to 5. The left test gives r
        /// = -10 / -20 = 0.5, the right test gives 15 / 20 = 0.75, so only x from 0 to 5 is drawn.
        /// tl.Y is the largest visible Y and br.Y the smallest.
        /// </summary>
        void DrawApproximateSegment(Graphics g, Pen pen, CadPoint a, CadPoint b, CadPoint tl, CadPoint br)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
            if (!ClipTest(-dx, a.X - tl.X, ref t0, ref t1) || !ClipTest(dx, br.X - a.X, ref t0, ref t1) ||
                !ClipTest(-dy, a.Y - br.Y, ref t0, ref t1) || !ClipTest(dy, tl.Y - a.Y, ref t0, ref t1)) return;
            g.DrawLine(pen, World(new CadPoint(a.X + t0 * dx, a.Y + t0 * dy)), World(new CadPoint(a.X + t1 * dx, a.Y + t1 * dy)));
        }
        /// <summary>
        /// Projects p onto ab and clamps t to 0..1 so the nearest point stays on the segment; a
        /// zero-length segment measures the distance to a. Example: p (5, 5), a (0, 0) and b (10,
        /// 0) give t = 0.5 and a distance of 5.
        /// </summary>
        static double DistSeg(PointF p, PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, d = dx * dx + dy * dy;
            double t = d == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d));
            return CadEntity.Distance(p, new PointF((float)(a.X + t * dx), (float)(a.Y + t * dy)));
        }
        /// <summary>
        /// Zooms by 1.15 per notch, clamped between 1e-7 and 100000, then moves Origin so the world
        /// point under the cursor stays under it. Example: Zoom 1 becomes 1.15 on a forward notch
        /// and about 0.87 on a backward one.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            BeginMotion();
            CadPoint world = Screen(e.Location);
            Zoom = Math.Max(1e-7f, Math.Min(100000, Zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15)));
            Origin = new CadPoint(world.X - (e.X - Width * 0.5f) / Zoom, world.Y + (e.Y - Height * 0.5f) / Zoom);
            QueueRender();
            base.OnMouseWheel(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // 中鍵、右鍵，或平移工具下的左鍵，拖曳平移視圖。
            _last = e.Location;
            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && Tool == "平移"))
            {
                _drag = true; Capture = true; Cursor = Cursors.Hand;
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        { if (_drag) { _drag = false; Capture = false; Cursor = Cursors.Cross; CommitRender(); } base.OnMouseUp(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Panning moves Origin against the mouse in X and with it in Y, because screen Y is
            // flipped. Example: dragging 10 pixels right at Zoom 2 lowers Origin.X by 5.
            if (_drag) { BeginMotion(); Origin = new CadPoint(Origin.X - (e.X - _last.X) / Zoom, Origin.Y + (e.Y - _last.Y) / Zoom); _last = e.Location; QueueRender(); }
            // The cursor is tracked on every move, and a pending two-click operation queues a
            // render so its preview follows the mouse.
            _cursor = Screen(e.Location);
            if (CoordinateChanged != null) CoordinateChanged(_cursor);
            if (_start != null) QueueRender();
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Handles left clicks only, and ignores them under the pan tool. The select tool picks the
        /// topmost record near the click. Other tools take two clicks: the first stores _start, and
        /// the second measures or builds an entity.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left || Tool == "平移") return;
            var p = Screen(e.Location);
            if (Tool == "选择")
            {
                // best and the hit box are in screen pixels. The query square is 16/Zoom world
                // units wide, which is 8 pixels each way, and distances are measured between
                // screen points.
                double best = 8;
                SelectedIndex = -1;
                EnsurePrepared();
                // 點擊順序由後畫到先畫，與 CAD 頂層圖元一致。
                var hits = _prepared.QueryRecords(new CadRect(p.X - 8 / Zoom, p.Y - 8 / Zoom, 16 / Zoom, 16 / Zoom));
                for (int k = hits.Count - 1; k >= 0; k--)
                {
                    int i = hits[k];
                    var item = _prepared.Records[i];
                    var en = item.Entity;
                    if (Hidden(en) || en.Clips.Any(clip => !clip.Contains(p))) continue;
                    // Fills and hatches are selected on containment and end the search at once.
                    // Regions and linework take the nearest edge under 8 pixels, so a candidate
                    // found later in the loop wins only when strictly closer.
                    if (en.EntityType == "HATCH" || en.EntityType == "FILL") { if (!HatchGenerator.FillContains(en, p)) continue; SelectedIndex = i; break; }
                    // For closed linework the first screen point is appended, so the closing edge
                    // is tested too. Text and images are selected when the click lies inside their
                    // bounds.
                    if (en.EntityType == "REGION") foreach (var loop in en.Loops) for (int j = 1; j < loop.Count; j++) { var z = DistSeg(e.Location, World(loop[j - 1]), World(loop[j])); if (z < best) { best = z; SelectedIndex = i; } }
                    else { var w = item.Loop.Select(World).ToList(); if (en.Closed && w.Count > 0) w.Add(w[0]); if (en.EntityType == "TEXT" || en.EntityType == "IMAGE") { if (item.Bounds.Contains(p)) { SelectedIndex = i; break; } } else for (int j = 1; j < w.Count; j++) { var z = DistSeg(e.Location, w[j - 1], w[j]); if (z < best) { best = z; SelectedIndex = i; } } }
                }
                if (SelectionChanged != null) SelectionChanged();
                QueueRender();
                return;
            }
            // The first click of a drawing or measuring tool is stored and starts the preview.
            if (_start == null) { _start = p; _cursor = p; QueueRender(); return; }
            var start = _start.Value;
            _start = null;
            if (Tool == "测量") { if (Measured != null) Measured(CadEntity.Distance(start, p)); QueueRender(); return; }
            // The new entity is not added to Document here; it is handed to EntityCreated
            // handlers. Zero-radius circles are dropped, and rectangles become closed four-corner
            // polylines. Any other tool makes a two-point entity without setting EntityType.
            var entity = new CadEntity { Layer = "编辑 EDIT", ColorIndex = 3 };
            if (Tool == "圆")
            {
                entity.EntityType = "CIRCLE";
                entity.Points.Add(start);
                entity.Radius = CadEntity.Distance(start, p);
                if (entity.Radius <= 0) return;
            }
            else if (Tool == "矩形")
            {
                entity.EntityType = "LWPOLYLINE";
                entity.Closed = true;
                entity.Points.AddRange(new[] { start, new CadPoint(p.X, start.Y), p, new CadPoint(start.X, p.Y) });
            }
            else entity.Points.AddRange(new[] { start, p });
            if (EntityCreated != null) EntityCreated(entity);
            QueueRender();
        }

        /// <summary>
        /// Rebuilds the cache when none exists, when Document was replaced, or when its entity
        /// count changed. Edits that keep the count need RefreshEntity, RemoveEntities or
        /// InvalidatePrepared instead. Images are dropped only when the document changes, since
        /// their keys do not depend on the cache.
        /// </summary>
        void EnsurePrepared()
        {
            if (_prepared == null || !object.ReferenceEquals(_preparedDocument, Document) || _preparedEntityCount != Document.Entities.Count)
            {
                if (!object.ReferenceEquals(_preparedDocument, Document)) ClearImages();
                InvalidatePrepared();
                _prepared = new RenderCache(Document, false);
                _preparedDocument = Document;
                _preparedEntityCount = Document.Entities.Count;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_prepared != null) _prepared.Dispose();
                if (_surface != null) _surface.Dispose();
                foreach (var b in _images.Values) if (b != null) b.Dispose();
                foreach (var f in _fonts.Values) f.Dispose();
                if (_renderDebounce != null) _renderDebounce.Dispose();
                if (_motionPump != null) _motionPump.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// During motion the last frame is stretched so that its centre, which showed _showOrigin,
        /// lands where that point now appears. Example: zooming to double at the same Origin gives
        /// scale 2 and x = Width/2 - Width, so the frame is drawn twice as large and stays centred.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (_bitmapOnly && _surface != null)
            {
                e.Graphics.Clear(BackColor);
                var scale = Zoom / _showZoom;
                var x = Width * 0.5 + (_showOrigin.X - Origin.X) * Zoom - _surface.Width * 0.5 * scale;
                var y = Height * 0.5 - (_showOrigin.Y - Origin.Y) * Zoom - _surface.Height * 0.5 * scale;
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                e.Graphics.DrawImage(_surface, new RectangleF((float)x, (float)y, (float)(_surface.Width * scale), (float)(_surface.Height * scale)));
                DrawOverlays(e.Graphics);
                return;
            }
            EnsurePrepared();
            // The surface follows the control size, and a control with zero width or height paints
            // nothing.
            if (_surface == null || _surface.Width != Width || _surface.Height != Height)
            {
                if (_surface != null) { _surface.Dispose(); _surface = null; }
                if (Width <= 0 || Height <= 0) return;
                _surface = new Bitmap(Width, Height);
            }
            using (Graphics g = Graphics.FromImage(_surface))
                RenderWorld(g, ClientRectangle, false);
            // These record the view the surface was drawn with, for later bitmap-only frames.
            // Overlays go on the screen Graphics rather than on the surface.
            _showOrigin = Origin; _showZoom = Zoom;
            e.Graphics.DrawImageUnscaled(_surface, 0, 0);
            DrawOverlays(e.Graphics);
        }
    }
}
