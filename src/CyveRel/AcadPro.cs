/*
 * Builds a render cache for a CAD document, plus a wrapper around a native polygon tessellator.
 * RenderCache walks the entities once in document order and wraps each in an EntityRecord.
 * Consecutive line-only entities that share layer, visibility, colour, parent layers and clips are
 * packed into one RenderGroup, whose outlines are merged into a GraphicsPath per colour; every
 * other entity gets a group of its own. A bounding-box tree over the group bounds answers
 * rectangle queries, and each group query sorts its result so callers get document order back.
 * NativePolygonTesselator feeds point loops to the GLU tessellator with the odd winding rule and
 * passes its output straight to OpenGL immediate-mode calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace CyveRel
{
    public sealed class RenderCache : IDisposable
    {
        /// <summary>
        /// Records[i] wraps entity i of the document, so DrawIndex always equals the array index.
        /// </summary>
        public EntityRecord[] Records;
        /// <summary>
        /// Groups are consecutive, non-overlapping runs of Records in document order, so a lower
        /// group index always draws earlier.
        /// </summary>
        public RenderGroup[] Groups;
        /// <summary>
        /// Null when the document has no entities, in which case every query returns an empty list.
        /// </summary>
        private SpatialNode _root;

        /// <summary>性能统计（ms）：记录与分组构建、空间索引构建、路径构建的耗时。</summary>
        public double BuildMs, IndexMs, PathBuildMs;

        /// <summary>
        /// With spatialOnly set, circle and arc outlines are not computed here and no merged paths
        /// are built; the lazy EntityRecord.Loop getter and RenderGroup.EnsurePaths produce them on
        /// demand. Hatch patterns are generated in both modes.
        /// </summary>
        public RenderCache(CadDocument doc, bool spatialOnly = false)
        {
            // One stopwatch spans both phases: BuildMs is read after the groups are built and
            // IndexMs is the remainder after the tree is built.
            Stopwatch watch = Stopwatch.StartNew();
            Records = new EntityRecord[doc.Entities.Count];
            List<RenderGroup> groups = new List<RenderGroup>();
            RenderGroup current = null;

            for (int i = 0; i < Records.Length; i++)
            {
                CadEntity entity = doc.Entities[i];
                bool isCircular = entity.EntityType == "CIRCLE" || entity.EntityType == "ARC";
                // A null loop here is not final, because the Loop property recomputes the outline
                // the first time it is read.
                List<CadPoint> loop = spatialOnly && isCircular ? null : entity.GetOutlinePoints();
                // Circular, clipped, text and image entities take their bounds from the
                // entity, since their loop may be null or may not cover what is drawn.
                CadRect bounds = isCircular || entity.Clips.Count > 0 || entity.EntityType == "TEXT" || entity.EntityType == "IMAGE"
                    ? entity.Bounds
                    : CadRect.FromPoints(loop);

                EntityRecord record = new EntityRecord
                {
                    DrawIndex = i,
                    Entity = entity,
                    Loop = loop,
                    Bounds = bounds
                };
                Records[i] = record;

                if (entity.EntityType == "HATCH")
                {
                    try
                    {
                        // A successful pattern is turned into the record's own relative Path by
                        // SetHatch.
                        record.SetHatch(HatchGenerator.Generate(entity, bounds, 0d, 30000));
                    }
                    catch (InvalidOperationException)
                    {
                        // When generation throws, the record keeps no hatch path and is only
                        // flagged.
                        record.DynamicPattern = true;
                    }
                }

                // 只有纯线条实体可以按图层、可见性和颜色合并到同一分组
                bool stroked = entity.EntityType != "TEXT" && entity.EntityType != "IMAGE" && entity.EntityType != "FILL"
                    && entity.EntityType != "HATCH" && entity.EntityType != "POINT" && entity.EntityType != "WIPEOUT"
                    && entity.EntityType != "REGION";
                // Non-stroked groups store 0, which does not matter because they never take a
                // second entity.
                int argb = stroked ? entity.DisplayColor.ToArgb() : 0;

                // A new group starts for every non-stroked entity, after 256 records, or when
                // layer, visibility, colour, parent layers or clips differ. Reference
                // equality is tried first so that shared lists skip the element-by-element
                // comparison.
                if (!stroked || current == null || current.Records.Count >= 256
                    || current.Layer != entity.Layer
                    || current.Visible != entity.Visible
                    || current.StrokeArgb != argb
                    || (current.ParentLayersSource != entity.OwnerLayers
                        && !current.ParentLayerNames.SequenceEqual(entity.OwnerLayers))
                    || (current.Clips != entity.Clips
                        && !current.Clips.SequenceEqual(entity.Clips)))
                {
                    // Origin is the top-left of the first record's bounds. ParentLayerNames is a
                    // copied array, while ParentLayersSource keeps the list reference for the
                    // quick reference check above.
                    current = new RenderGroup
                    {
                        Stroked = stroked,
                        StrokeArgb = argb,
                        Layer = entity.Layer,
                        ParentLayerNames = entity.OwnerLayers.ToArray(),
                        ParentLayersSource = entity.OwnerLayers,
                        Visible = entity.Visible,
                        Bounds = record.Bounds,
                        Origin = new CadPoint(record.Bounds.X, record.Bounds.Y),
                        Clips = entity.Clips
                    };
                    groups.Add(current);
                }

                current.Records.Add(record);
                // For the group's first record this union leaves the bounds unchanged.
                current.Bounds = Union(current.Bounds, record.Bounds);

                // At least two points are needed to draw a line. In spatialOnly mode PathsByColor
                // stays empty here so that EnsurePaths can fill it later.
                if (!spatialOnly && stroked && loop.Count > 1)
                {
                    // Every member of a stroked group shares StrokeArgb, so this dictionary ends
                    // up with a single key.
                    int color = entity.DisplayColor.ToArgb();
                    GraphicsPath path;
                    if (!current.PathsByColor.TryGetValue(color, out path))
                    {
                        path = new GraphicsPath();
                        current.PathsByColor[color] = path;
                    }

                    // Points are stored as offsets from the group Origin, which keeps the float
                    // values small; the path lines up with the drawing only when drawn translated
                    // by Origin.
                    PointF[] points = new PointF[loop.Count];
                    for (int p = 0; p < points.Length; p++)
                        points[p] = new PointF((float)(loop[p].X - current.Origin.X),
                            (float)(loop[p].Y - current.Origin.Y));

                    // StartFigure keeps each entity a separate figure, so neighbouring outlines
                    // are not joined into one polyline.
                    path.StartFigure();
                    path.AddLines(points);
                    if (entity.Closed) path.CloseFigure();
                }

                // Clearing current stops the next entity from joining a non-stroked group.
                if (!stroked) current = null;
            }

            Groups = groups.ToArray();
            BuildMs = watch.Elapsed.TotalMilliseconds;
            // The tree indexes group numbers 0..n-1, not records; records are reached through
            // their group.
            _root = BuildIndex(Enumerable.Range(0, Groups.Length).ToArray(), i => Groups[i].Bounds);
            IndexMs = watch.Elapsed.TotalMilliseconds - BuildMs;
            // Nothing is measured for paths here, so the value is zero.
            PathBuildMs = 0d;
        }

        /// <summary>
        /// Top is treated as the smaller coordinate. For example, (0,0,10,10) united with
        /// (5,5,10,10) gives (0,0,15,15).
        /// </summary>
        private static CadRect Union(CadRect a, CadRect b)
        {
            double left = Math.Min(a.Left, b.Left);
            double top = Math.Min(a.Top, b.Top);
            return new CadRect(left, top,
                Math.Max(a.Right, b.Right) - left,
                Math.Max(a.Bottom, b.Bottom) - top);
        }

        private static bool Intersects(CadRect a, CadRect b)
        {
            // The comparisons are inclusive, so boxes that only touch at an edge, or have zero
            // width, still count as intersecting.
            return a.Left <= b.Right && a.Right >= b.Left && a.Top <= b.Bottom && a.Bottom >= b.Top;
        }

        /// <summary>
        /// boxes is indexed by id and sized by ids.Length, so ids must be a permutation of 0..n-1,
        /// as Enumerable.Range supplies. BuildNode reorders ids in place.
        /// </summary>
        private static SpatialNode BuildIndex(int[] ids, Func<int, CadRect> bounds)
        {
            CadRect[] boxes = new CadRect[ids.Length];
            foreach (int id in ids)
                boxes[id] = bounds(id);
            return BuildNode(ids, 0, ids.Length, boxes);
        }

        private static double Center(CadRect box, bool alongX)
        {
            if (!alongX) return box.Y + box.Height * 0.5;
            return box.X + box.Width * 0.5;
        }

        private static void Swap(int[] ids, int i, int j)
        {
            int tmp = ids[i];
            ids[i] = ids[j];
            ids[j] = tmp;
        }

        /// <summary>
        /// The node box is the union of its slice. Slices of 16 or fewer become leaves; larger ones
        /// are partitioned around mid and split in two. For example, 40 groups give halves of 20
        /// and 20, and each half splits into leaves of 10.
        /// </summary>
        private static SpatialNode BuildNode(int[] ids, int start, int count, CadRect[] boxes)
        {
            if (count == 0) return null;

            int end = start + count;
            CadRect box = boxes[ids[start]];
            for (int i = start + 1; i < end; i++)
                box = Union(box, boxes[ids[i]]);

            SpatialNode node = new SpatialNode { Bounds = box };
            if (count <= 16)
            {
                node.Indices = new int[count];
                Array.Copy(ids, start, node.Indices, 0, count);
                return node;
            }

            // 沿较长轴按中心点快速选择中位数，使两侧分组数量各占一半
            bool alongX = box.Width >= box.Height;
            int mid = start + count / 2;
            int lo = start;
            int hi = end - 1;
            while (lo < hi)
            {
                // The median-of-three swaps order lo, pivot and hi by centre, so the pivot value
                // lies between the two ends. This also gives the first inner scans an element to
                // stop at on each side.
                int pivotIndex = lo + (hi - lo) / 2;
                if (Center(boxes[ids[lo]], alongX) > Center(boxes[ids[pivotIndex]], alongX))
                    Swap(ids, lo, pivotIndex);
                if (Center(boxes[ids[pivotIndex]], alongX) > Center(boxes[ids[hi]], alongX))
                    Swap(ids, pivotIndex, hi);
                if (Center(boxes[ids[lo]], alongX) > Center(boxes[ids[pivotIndex]], alongX))
                    Swap(ids, lo, pivotIndex);

                double pivot = Center(boxes[ids[pivotIndex]], alongX);
                int i = lo;
                int j = hi;
                // When this loop ends, centres in lo..j are at most pivot, centres in i..hi are at
                // least pivot, and any slot between j and i equals pivot.
                while (i <= j)
                {
                    while (Center(boxes[ids[i]], alongX) < pivot) i++;
                    while (Center(boxes[ids[j]], alongX) > pivot) j--;
                    if (i <= j)
                    {
                        Swap(ids, i, j);
                        i++;
                        j--;
                    }
                }

                // The search narrows to the side that holds mid. For example, with lo=0, hi=39,
                // mid=20 and a partition ending at j=14, i=15, it continues with lo=15; if mid
                // lies strictly between j and i, its value is already final.
                if (mid <= j)
                    hi = j;
                else if (mid < i)
                    break;
                else
                    lo = i;
            }

            // Every centre left of mid is no greater than any centre from mid onward. Because
            // count is over 16, both halves are non-empty.
            node.Left = BuildNode(ids, start, mid - start, boxes);
            node.Right = BuildNode(ids, mid, end - mid, boxes);
            return node;
        }

        private static void Collect(SpatialNode node, CadRect bounds, List<int> result, Func<int, CadRect> get)
        {
            // A subtree whose box misses the query is skipped whole. Results come out in tree
            // order, not index order.
            if (node == null || !Intersects(node.Bounds, bounds)) return;

            if (node.Indices != null)
            {
                foreach (int index in node.Indices)
                    if (Intersects(get(index), bounds))
                        result.Add(index);
                return;
            }

            Collect(node.Left, bounds, result, get);
            Collect(node.Right, bounds, result, get);
        }

        public List<int> QueryGroups(CadRect bounds)
        {
            List<int> result = new List<int>();
            Collect(_root, bounds, result, i => Groups[i].Bounds);
            // Sorting restores ascending group numbers, which is drawing order.
            result.Sort();
            return result;
        }

        private void CollectVisible(SpatialNode node, CadRect bounds, double scale,
            HashSet<string> hidden, List<int> result)
        {
            // Besides the bounds test, a node whose larger side times scale is under 0.15 is
            // pruned. For example, a 0.1-unit box is dropped at scale 1 (0.1) but kept at scale 2
            // (0.2).
            if (node == null || !Intersects(node.Bounds, bounds)
                || Math.Max(node.Bounds.Width, node.Bounds.Height) * scale < 0.15)
                return;

            if (node.Indices == null)
            {
                CollectVisible(node.Left, bounds, scale, hidden, result);
                CollectVisible(node.Right, bounds, scale, hidden, result);
                return;
            }

            foreach (int index in node.Indices)
            {
                RenderGroup group = Groups[index];
                // The group-level Visible flag is exact for every member, because grouping splits
                // on visibility.
                if (!group.Visible || !Intersects(group.Bounds, bounds) || hidden.Contains(group.Layer)
                    || Math.Max(group.Bounds.Width, group.Bounds.Height) * scale < 0.15)
                    continue;

                bool parentHidden = false;
                foreach (string layer in group.ParentLayerNames)
                {
                    if (hidden.Contains(layer))
                    {
                        parentHidden = true;
                        break;
                    }
                }
                if (parentHidden) continue;

                // 屏幕上过小的文字不再绘制
                CadEntity first = group.Records[0].Entity;
                // A non-stroked group always holds exactly one record, so first is its only
                // entity. For example, text height 2.5 at scale 0.2 gives 0.5 and is skipped.
                if (!group.Stroked && first.EntityType == "TEXT" && first.TextHeight * scale < 0.7)
                    continue;

                result.Add(index);
            }
        }

        public List<int> QueryVisibleGroups(CadRect bounds, double scale, HashSet<string> hidden)
        {
            List<int> result = new List<int>();
            CollectVisible(_root, bounds, scale, hidden, result);
            result.Sort();
            return result;
        }

        public List<int> QueryRecords(CadRect bounds)
        {
            List<int> result = new List<int>();
            // Groups arrive sorted and are contiguous runs, and records are added in their stored
            // order, so the draw indices come out ascending.
            foreach (int index in QueryGroups(bounds))
                foreach (EntityRecord record in Groups[index].Records)
                    if (Intersects(record.Bounds, bounds))
                        result.Add(record.DrawIndex);
            return result;
        }

        public void Dispose()
        {
            // Group paths are released first, then each record's hatch path; records without a
            // hatch have a null Path.
            foreach (RenderGroup group in Groups)
                group.Dispose();

            foreach (EntityRecord record in Records)
                if (record.Path != null) record.Path.Dispose();
        }

        public sealed class EntityRecord
        {
            /// <summary>
            /// Position of the entity in the document's entity list, which is also its slot in
            /// Records.
            /// </summary>
            public int DrawIndex;
            public CadEntity Entity;
            private List<CadPoint> _loopCache;
            public CadRect Bounds;
            public GraphicsPath Path;
            public CadPoint PathOrigin;
            public List<CadPoint> HatchDots;
            public bool DynamicPattern;
            public CadRect ViewBounds;
            public double ViewScale;

            /// <summary>实体轮廓点；未预先提供时按需计算并缓存。</summary>
            public List<CadPoint> Loop
            {
                // Assigning null, as the constructor does for circular entities in spatialOnly
                // mode, makes the next read call GetOutlinePoints again.
                get { return _loopCache ?? (_loopCache = Entity.GetOutlinePoints()); }
                set { _loopCache = value; }
            }

            /// <summary>由填充线段生成相对于首个点的绘图路径。</summary>
            public void SetHatch(HatchStrokes strokes)
            {
                // SetHatch may run more than once, so the previous path is released before it is
                // replaced.
                if (Path != null) Path.Dispose();
                Path = new GraphicsPath();

                // The origin is the first segment point, else the first dot, else the top-left of
                // Bounds.
                PathOrigin = strokes.Segments.Count > 0 ? strokes.Segments[0]
                    : strokes.Dots.Count > 0 ? strokes.Dots[0]
                    : new CadPoint(Bounds.X, Bounds.Y);
                // Dots are kept as the same list and are not added to the path.
                HatchDots = strokes.Dots;

                // Segments are read in pairs as start and end points. With 5 points, pairs (0,1)
                // and (2,3) are drawn and point 4 is ignored.
                for (int i = 0; i + 1 < strokes.Segments.Count; i += 2)
                {
                    CadPoint from = strokes.Segments[i];
                    CadPoint to = strokes.Segments[i + 1];
                    Path.StartFigure();
                    Path.AddLine(
                        (float)(from.X - PathOrigin.X), (float)(from.Y - PathOrigin.Y),
                        (float)(to.X - PathOrigin.X), (float)(to.Y - PathOrigin.Y));
                }
            }
        }

        public sealed class RenderGroup : IDisposable
        {
            public CadPoint Origin;
            public CadRect Bounds;
            public string Layer;
            public string[] ParentLayerNames;
            public bool Visible;
            public List<ClipBoundary> Clips;
            public bool Stroked;
            /// <summary>
            /// Kept only so the grouping test can compare list references before comparing element
            /// by element.
            /// </summary>
            internal List<string> ParentLayersSource;
            internal int StrokeArgb;
            public List<EntityRecord> Records = new List<EntityRecord>();
            /// <summary>
            /// Keyed by ARGB colour; every path holds offsets from Origin.
            /// </summary>
            public Dictionary<int, GraphicsPath> PathsByColor = new Dictionary<int, GraphicsPath>();

            /// <summary>按颜色为可见线条实体生成合并路径（仅首次调用时生成）。</summary>
            public void EnsurePaths()
            {
                // In a cache built without spatialOnly the constructor has usually filled the
                // dictionary already, so this mainly serves spatialOnly caches.
                if (!Stroked || PathsByColor.Count > 0) return;

                foreach (EntityRecord record in Records)
                {
                    CadEntity entity = record.Entity;
                    // Reading Loop here may call GetOutlinePoints for circles and arcs whose loop
                    // was left null.
                    if (!entity.Visible || record.Loop.Count < 2) continue;

                    int color = entity.DisplayColor.ToArgb();
                    GraphicsPath path;
                    if (!PathsByColor.TryGetValue(color, out path))
                    {
                        path = new GraphicsPath();
                        PathsByColor[color] = path;
                    }

                    PointF[] points = new PointF[record.Loop.Count];
                    for (int i = 0; i < points.Length; i++)
                        points[i] = new PointF((float)(record.Loop[i].X - Origin.X),
                            (float)(record.Loop[i].Y - Origin.Y));

                    path.StartFigure();
                    path.AddLines(points);
                    if (entity.Closed) path.CloseFigure();
                }
            }

            public void Dispose()
            {
                // Releases only the merged paths; hatch paths belong to the records and are
                // released by RenderCache.Dispose.
                foreach (GraphicsPath path in PathsByColor.Values)
                    path.Dispose();
            }
        }

        /// <summary>
        /// 由分组包围盒构建的二叉包围盒层级节点；叶子节点最多保存 16 个分组索引。
        /// </summary>
        private sealed class SpatialNode
        {
            public CadRect Bounds;
            public SpatialNode Left, Right;
            public int[] Indices;
        }
    }

    internal sealed class NativePolygonTesselator : IDisposable
    {
        private const uint GluTessBegin = 100100u;
        private const uint GluTessVertex = 100101u;
        private const uint GluTessEnd = 100102u;
        private const uint GluTessError = 100103u;
        private const uint GluTessCombine = 100105u;
        private const uint GluTessWindingRule = 100140u;
        /// <summary>
        /// With the odd rule, a point inside an odd number of contours is filled, so a loop nested
        /// inside another becomes a hole.
        /// </summary>
        private const double GluTessWindingOdd = 100130d;

        private readonly IntPtr _tess;
        /// <summary>
        /// The delegates live in fields so they stay reachable while GLU holds their function
        /// pointers; a collected delegate would leave GLU calling into freed code.
        /// </summary>
        private readonly GluBeginCallback _begin;
        private readonly GluVertexCallback _vertex;
        private readonly GluEndCallback _end;
        private readonly GluErrorCallback _error;
        private readonly GluCombineCallback _combine;
        /// <summary>
        /// Set by the error callback and reset at the start of each Tessellate call.
        /// </summary>
        private uint _errorCode;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GluBeginCallback(uint mode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GluVertexCallback(IntPtr vertex);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GluEndCallback();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GluErrorCallback(uint code);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GluCombineCallback(
            IntPtr coords, IntPtr vertices, IntPtr weights, out IntPtr result);

        [DllImport("glu32.dll")] private static extern IntPtr gluNewTess();
        [DllImport("glu32.dll")] private static extern void gluDeleteTess(IntPtr tess);
        [DllImport("glu32.dll")] private static extern void gluTessCallback(
            IntPtr tess, uint which, Delegate callback);
        [DllImport("glu32.dll")] private static extern void gluTessBeginPolygon(IntPtr tess, IntPtr data);
        [DllImport("glu32.dll")] private static extern void gluTessEndPolygon(IntPtr tess);
        [DllImport("glu32.dll")] private static extern void gluTessBeginContour(IntPtr tess);
        [DllImport("glu32.dll")] private static extern void gluTessEndContour(IntPtr tess);
        [DllImport("glu32.dll")] private static extern void gluTessVertex(
            IntPtr tess, IntPtr coords, IntPtr data);
        [DllImport("glu32.dll")] private static extern void gluTessProperty(
            IntPtr tess, uint which, double value);

        /// <summary>
        /// Vertices allocated by Combine during one Tessellate call, all freed in its finally
        /// block.
        /// </summary>
        private readonly List<IntPtr> _extra = new List<IntPtr>();

        internal NativePolygonTesselator()
        {
            _tess = gluNewTess();
            if (_tess == IntPtr.Zero)
                throw new InvalidOperationException(UiText.TessellatorInitFailed);

            // The callbacks forward GLU output directly to glBegin, glVertex3dv and glEnd, so
            // tessellating draws into whatever OpenGL state is current.
            _begin = mode => NativeMethods.glBegin(mode);
            _vertex = vertex => NativeMethods.glVertex3dv(vertex);
            _end = NativeMethods.glEnd;
            _error = code => _errorCode = code;
            _combine = Combine;

            gluTessCallback(_tess, GluTessBegin, _begin);
            gluTessCallback(_tess, GluTessVertex, _vertex);
            gluTessCallback(_tess, GluTessEnd, _end);
            gluTessCallback(_tess, GluTessError, _error);
            gluTessCallback(_tess, GluTessCombine, _combine);
            gluTessProperty(_tess, GluTessWindingRule, GluTessWindingOdd);
        }

        private IntPtr Alloc(double[] values)
        {
            // 24 bytes hold the three doubles x, y and z. Tracking the block in _extra keeps it
            // alive until Tessellate finishes.
            IntPtr ptr = Marshal.AllocHGlobal(24);
            Marshal.Copy(values, 0, ptr, 3);
            _extra.Add(ptr);
            return ptr;
        }

        internal void Tessellate(IEnumerable<List<CadPoint>> loops)
        {
            _errorCode = 0;

            List<List<CadPoint>> contours = new List<List<CadPoint>>();
            int totalVertices = 0;

            // Loops with fewer than three points enclose no area and are dropped.
            foreach (List<CadPoint> loop in loops)
                if (loop.Count >= 3)
                {
                    contours.Add(loop);
                    // checked makes an oversized input throw OverflowException instead of wrapping
                    // to a wrong array size.
                    totalVertices = checked(totalVertices + loop.Count);
                }

            // When no contour is left, GLU is never called and nothing is drawn.
            if (totalVertices == 0) return;

            double[] coords = new double[checked(totalVertices * 3)];
            int q = 0;

            // 坐标写入固定的双精度数组，细分期间不会被垃圾回收移动
            foreach (List<CadPoint> contour in contours)
                foreach (CadPoint p in contour)
                {
                    coords[q++] = p.X;
                    coords[q++] = p.Y;
                    // The z slot is skipped and stays 0 from array creation.
                    q++;
                }

            // The array stays pinned until finally, because GLU keeps the vertex pointers and
            // reads them when gluTessEndPolygon emits its output.
            GCHandle pin = GCHandle.Alloc(coords, GCHandleType.Pinned);
            try
            {
                long basePointer = pin.AddrOfPinnedObject().ToInt64();
                q = 0;
                gluTessBeginPolygon(_tess, IntPtr.Zero);

                foreach (List<CadPoint> contour in contours)
                {
                    gluTessBeginContour(_tess);

                    for (int i = 0; i < contour.Count; i++)
                    {
                        // Each vertex is 24 bytes after the previous one. After a 4-vertex
                        // contour, the next contour starts at base+96. The same pointer is passed
                        // as vertex data, so the vertex callback gets an xyz address for
                        // glVertex3dv.
                        IntPtr p = new IntPtr(basePointer + q++ * 24L);
                        gluTessVertex(_tess, p, p);
                    }

                    gluTessEndContour(_tess);
                }

                gluTessEndPolygon(_tess);
                // Errors are checked only after the whole polygon is done. Throwing inside the try
                // still unpins the array and frees the combine blocks.
                if (_errorCode != 0)
                    throw new InvalidOperationException("原生填充轮廓分解失败："
                        + _errorCode.ToString());
            }
            finally
            {
                pin.Free();
                foreach (IntPtr ptr in _extra) Marshal.FreeHGlobal(ptr);
                _extra.Clear();
            }
        }

        /// <summary>
        /// GLU calls this when it needs a new vertex where edges cross. Only the position is copied
        /// into a fresh block; the vertex and weight arguments are not used.
        /// </summary>
        private void Combine(IntPtr coords, IntPtr vertices,
            IntPtr weights, out IntPtr result)
        {
            double[] values = new double[3];
            Marshal.Copy(coords, values, 0, 3);
            result = Alloc(values);
        }

        public void Dispose()
        {
            // Releases the native tessellator created in the constructor.
            gluDeleteTess(_tess);
        }
    }
}
