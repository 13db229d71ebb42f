/*
 * Embeds a DrawingView in two ways: inside a standalone window, or as a borderless child form
 * placed into a native parent window. MainForm builds a toolbar, a status bar and a checked layer
 * list around the view, and the list edits the Viewport's HiddenLayers set. NativeCanvasHost sends
 * camera, pointer, key and error messages out through a send callback as anonymous objects. It
 * holds back move and camera updates until a flush, which runs on a 16 ms timer or just before any
 * other pointer or key message. The host drives bounds, visibility, camera, scene, theme and
 * overlays through public methods, and every overlay label list is deleted from the view before it
 * is replaced or disposed.
 */
namespace CyveRel
{
    /// <summary>图层列表（CheckedListBox）随 LAYER 表同步勾选时，用标志压制回调，避免把开关写回绘图。</summary>
    public sealed class MainForm : global::System.Windows.Forms.Form
    {
        private readonly DrawingView _view;
        private readonly global::System.Windows.Forms.Label _status;
        private readonly global::System.Windows.Forms.CheckedListBox _layerList;
        private readonly Viewport _drawing;
        /// <summary>
        /// Set and cleared only inside SyncLayers' try/finally, so an exception there still leaves
        /// the ItemCheck handler working.
        /// </summary>
        private bool _syncing;

        public MainForm(Viewport drawing, RenderCache scene)
        {
            _drawing = drawing;
            Text = UiText.MainFormTitle; ClientSize = new global::System.Drawing.Size(1300, 850);
            StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
            BackColor = global::System.Drawing.Color.FromArgb(7, 13, 23); ForeColor = global::System.Drawing.Color.White;
            var toolbar = new global::System.Windows.Forms.FlowLayoutPanel { Dock = global::System.Windows.Forms.DockStyle.Top, Height = 40, BackColor = global::System.Drawing.Color.FromArgb(14, 26, 40) };
            Controls.Add(toolbar);
            var fit = new global::System.Windows.Forms.Button { Text = "全图 F", Width = 85 };
            var white = new global::System.Windows.Forms.CheckBox { Text = "白底", Width = 70 };
            var info = new global::System.Windows.Forms.Label { Text = UiText.PointerMainHint, AutoSize = true, Padding = new global::System.Windows.Forms.Padding(8) };
            toolbar.Controls.Add(fit); toolbar.Controls.Add(white); toolbar.Controls.Add(info);
            _status = new global::System.Windows.Forms.Label { Dock = global::System.Windows.Forms.DockStyle.Bottom, Height = 28 };
            Controls.Add(_status);
            // 图层开关列表：单击切换开启/关闭。
            _layerList = new global::System.Windows.Forms.CheckedListBox
            {
                Dock = global::System.Windows.Forms.DockStyle.Left, Width = 210, CheckOnClick = true,
                BackColor = global::System.Drawing.Color.FromArgb(12, 22, 34), ForeColor = global::System.Drawing.Color.White, BorderStyle = global::System.Windows.Forms.BorderStyle.None,
            };
            Controls.Add(_layerList);
            foreach (var layer in _drawing.Document.Layers.Values)
            {
                // A layer the LAYER table switches off joins HiddenLayers, so the view hides what shows unticked.
                if (!layer.Visible) _drawing.HiddenLayers.Add(layer.Name);
                // An item is ticked exactly when its name is absent from HiddenLayers, so a name
                // already in that set before the form was built also starts unticked.
                _layerList.Items.Add(layer.Name, !_drawing.HiddenLayers.Contains(layer.Name));
            }
            _view = new DrawingView(_drawing, scene);
            Controls.Add(_view);
            // WinForms lays out docked controls from the back of the z-order forward, so bringing
            // the view to the front lays it out after the toolbar, status bar and layer list.
            _view.BringToFront();
            fit.Click += (s, e) => _view.ZoomExtents();
            // ClearCache runs before Invalidate so the next paint rebuilds the view's resources
            // with the new background.
            white.CheckedChanged += (s, e) => { _view.LightBackground = white.Checked; _view.ClearCache(); _view.Invalidate(); };
            // ItemCheck fires before the checked state changes, so e.NewValue gives the state
            // being applied. Checked removes the name from HiddenLayers and unchecked adds it.
            _layerList.ItemCheck += (s, e) =>
            {
                if (_syncing) return;
                string name = global::System.Convert.ToString(_layerList.Items[e.Index]);
                if (e.NewValue == global::System.Windows.Forms.CheckState.Checked) _drawing.HiddenLayers.Remove(name);
                else _drawing.HiddenLayers.Add(name);
                _view.Invalidate();
            };
            _view.CameraChanged += () => UpdateStatus();
            // Fitting waits until the form first appears, and the status line is filled then
            // rather than waiting for a camera change.
            Shown += (s, e) => { _view.ZoomExtents(); UpdateStatus(); };
        }

        private void UpdateStatus()
        {
            // FrameMs is shown with one decimal, so 3.46 ms reads "3.5ms".
            _status.Text = "OpenGL: " + _view.GlInfo + "    帧 " + _view.FrameCount + "    上次提交 " + _view.FrameMs.ToString("0.0") + "ms    资源构建 " + _view.BuildMs;
        }

        /// <summary>LAYER 表变化时同步图层列表（勾选态与开关一致，有回调压制）。</summary>
        public void SyncLayers()
        {
            _view.ClearCache();
            _syncing = true;
            // As in the constructor, a layer switched off joins HiddenLayers, and an item is checked when its layer is not in HiddenLayers.
            try
            {
                // Only items created in the constructor are visited. A table layer that is
                // switched off is added to HiddenLayers, but nothing here removes a name, so a
                // layer switched back on in the table stays unticked.
                for (int i = 0; i < _layerList.Items.Count; i++)
                {
                    string name = global::System.Convert.ToString(_layerList.Items[i]);
                    CadLayerInfo layer;
                    if (_drawing.Document.Layers.TryGetValue(name, out layer) && !layer.Visible) _drawing.HiddenLayers.Add(name);
                    _layerList.SetItemChecked(i, !_drawing.HiddenLayers.Contains(name));
                }
            }
            finally { _syncing = false; }
            _view.Invalidate();
        }

        public DrawingView View { get { return _view; } }
    }

    /// <summary>
    /// Owns a non-top-level form reparented under a foreign window handle. All outgoing traffic
    /// goes through _send, and incoming calls come through the public setters.
    /// </summary>
    public sealed class NativeCanvasHost : global::System.IDisposable
    {
        /// <summary>
        /// Win32 constants: GW_CHILD for GetWindow, which returns the parent's topmost child, and
        /// SetWindowPos flags that keep position, size and activation while showing the window.
        /// </summary>
        private const uint GwChild = 5;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        private readonly global::System.Windows.Forms.Form _host;
        private readonly global::System.IntPtr _parent;
        private readonly global::System.Windows.Forms.Timer _timer;
        private readonly global::System.Action<object> _send;
        private readonly global::System.Collections.Generic.List<Overlay> _overlays = new global::System.Collections.Generic.List<Overlay>();
        /// <summary>
        /// Events set _cameraDirty and _movePending, and Flush clears them. _failed latches on the
        /// first render or show error and is never reset. _wantVisible records the last SetVisible
        /// request.
        /// </summary>
        private bool _cameraDirty, _movePending, _failed, _wantVisible = true;
        private int _tickCount;
        /// <summary>
        /// Only the most recent move is kept, so the moves between two flushes collapse into one
        /// message.
        /// </summary>
        private global::System.Windows.Forms.MouseEventArgs _lastMove;

        public DrawingView View { get; private set; }

        public NativeCanvasHost(Viewport source, RenderCache scene, global::System.IntPtr parent, global::System.Action<object> send)
        {
            if (!NativeMethods.IsWindow(parent)) throw new global::System.ArgumentException("主窗口已关闭。");
            _send = send;
            _host = new global::System.Windows.Forms.Form
            {
                // TopLevel must be false before the form can become a child window. The 1×1 size
                // holds until the host calls SetBounds.
                TopLevel = false,
                FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.None,
                ShowInTaskbar = false,
                AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.None,
                ClientSize = new global::System.Drawing.Size(1, 1)
            };
            // CommandMode is set before the view is added to the host.
            View = new DrawingView(source, scene) { CommandMode = true };
            _host.Controls.Add(View);
            _host.Show();
            // The form is shown and its handle created before reparenting. EnsureParent then
            // confirms through GetParent that SetParent took effect and throws otherwise.
            NativeMethods.SetParent(_host.Handle, parent);
            _parent = parent;
            EnsureParent();
            ShowOnTop();
            // A camera change only marks state dirty, and the message goes out at the next flush.
            View.CameraChanged += () => _cameraDirty = true;
            View.Pointer += (kind, e, hit) =>
            {
                // Moves are coalesced. Any other pointer kind flushes first, so the host receives
                // the pending camera and move before the click that follows them.
                if (kind == "move") { _lastMove = e; _movePending = true; return; }
                Flush();
                SendPointer(kind, e, hit);
            };
            View.Key += (e, up) => { Flush(); _send(new { type = "key", up, code = (int)e.KeyCode, ctrl = e.Control, shift = e.Shift, alt = e.Alt }); };
            View.RenderFailed += error =>
            {
                // Only the first render error hides the form and is reported, and later ones are
                // ignored.
                if (_failed) return;
                _failed = true;
                _host.Hide();
                _send(new { type = "error", message = error.Message });
            };
            View.Overlay = DrawOverlays;
            _timer = new global::System.Windows.Forms.Timer { Interval = 16 };
            // Every tick flushes. Every 16th tick, about 256 ms, it checks whether this form is
            // still the parent's topmost child and raises it again if it should be showing. A
            // failure there latches _failed exactly like a render error.
            _timer.Tick += (s, e) => { Flush(); if (++_tickCount >= 16) { _tickCount = 0; if (_wantVisible && !_failed && NativeMethods.IsWindowVisible(_parent) && NativeMethods.GetWindow(_parent, GwChild) != _host.Handle) { try { ShowOnTop(); } catch (global::System.Exception error) { _failed = true; _host.Hide(); _send(new { type = "error", message = error.Message }); } } } };
            _timer.Start();
        }

        private void EnsureParent()
        {
            if (!NativeMethods.IsWindow(_parent) || NativeMethods.GetParent(_host.Handle) != _parent)
                throw new global::System.InvalidOperationException(UiText.NativeCanvasInvalid);
        }

        private void ShowOnTop()
        {
            EnsureParent();
            // An insert-after handle of zero means HWND_TOP, so the window moves to the top of its
            // siblings without moving, resizing or taking focus.
            if (!NativeMethods.SetWindowPos(_host.Handle, global::System.IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow | SwpNoActivate)) throw new global::System.InvalidOperationException("原生画布显示失败。");
        }

        private object ViewState()
        {
            return new { x = View.Center.X, y = View.Center.Y, scale = View.Zoom, width = View.Width, height = View.Height };
        }

        /// <summary>把指针事件连同世界坐标、按键、修饰键和当前视口一起发给宿主。</summary>
        private void SendPointer(string kind, global::System.Windows.Forms.MouseEventArgs e, int hit)
        {
            var world = View.ScreenToWorld(e.Location);
            // Left maps to 0 and Middle to 1, and every other button, including None, maps to 2.
            // Modifiers are read from Control.ModifierKeys when the message is sent, so a
            // coalesced move reports the keys held at flush time.
            _send(new { type = "pointer", kind, x = e.X, y = e.Y, world = new[] { world.X, world.Y }, hit, button = e.Button == global::System.Windows.Forms.MouseButtons.Left ? 0 : e.Button == global::System.Windows.Forms.MouseButtons.Middle ? 1 : 2, ctrl = (global::System.Windows.Forms.Control.ModifierKeys & global::System.Windows.Forms.Keys.Control) != 0, shift = (global::System.Windows.Forms.Control.ModifierKeys & global::System.Windows.Forms.Keys.Shift) != 0, alt = (global::System.Windows.Forms.Control.ModifierKeys & global::System.Windows.Forms.Keys.Alt) != 0, view = ViewState() });
        }

        private void Flush()
        {
            if (_cameraDirty)
            {
                _cameraDirty = false;
                // A camera message also discards the pending move, so no move follows it in the
                // same flush.
                _movePending = false;
                _send(new { type = "camera", view = ViewState(), ready = View.IsReady });
            }
            if (_movePending)
            {
                _movePending = false;
                SendPointer("move", _lastMove, 0);
            }
        }

        public void SetBounds(int x, int y, int w, int h)
        {
            // Each dimension must lie in 1..16000, so a 0-pixel or 20000-pixel width is rejected
            // before any window call.
            if (w < 1 || h < 1 || w > 16000 || h > 16000) throw new global::System.ArgumentException("原生视口尺寸无效。");
            EnsureParent();
            if (!NativeMethods.MoveWindow(_host.Handle, x, y, w, h, true)) throw new global::System.InvalidOperationException("原生画布尺寸设置失败。");
            if (_wantVisible && !_failed) ShowOnTop();
            View.Invalidate();
        }

        public void SetVisible(bool show)
        {
            _wantVisible = show;
            // Update paints at once instead of waiting for the message loop. Once _failed is set,
            // even SetVisible(true) keeps the form hidden.
            if (show && !_failed) { _host.Show(); ShowOnTop(); View.Invalidate(); View.Update(); }
            else _host.Hide();
        }

        public void SetCamera(double x, double y, double scale)
        {
            // Scale must be finite and strictly positive, so zero or a negative zoom throws before
            // the view is touched.
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) throw new global::System.ArgumentException("原生视口坐标无效。");
            View.Center = new CadPoint(x, y);
            View.Zoom = scale;
            View.Invalidate();
        }

        /// <summary>换场景前先释放覆盖层文字资源，再交给视图。</summary>
        public void SetScene(RenderCache scene)
        {
            // The view holds no overlays afterwards, and the host must send them again to see
            // them.
            ClearOverlays();
            View.ReplaceScene(scene);
        }

        /// <summary>主题有变化时才重建视图资源；同时按工具切换光标。</summary>
        public void SetTheme(bool white, bool classic, bool monochrome, string tool)
        {
            // ClearCache rebuilds view resources, so it runs only when one of the three theme
            // flags actually differs.
            if (View.LightBackground != white || View.BlackBackground != classic || View.Monochrome != monochrome)
            {
                View.LightBackground = white;
                View.BlackBackground = classic;
                View.Monochrome = monochrome;
                View.ClearCache();
            }
            View.Tool = tool;
            // "pan" gives a hand and "select" the default arrow, and any other tool name, null
            // included, gives a crosshair.
            View.Cursor = tool == "pan" ? global::System.Windows.Forms.Cursors.Hand : tool == "select" ? global::System.Windows.Forms.Cursors.Default : global::System.Windows.Forms.Cursors.Cross;
            View.Invalidate();
        }

        private void ClearOverlays()
        {
            // A TextId of 0 marks an overlay with no label list to delete.
            foreach (var overlay in _overlays) if (overlay.TextId != 0) View.DeleteList(overlay.TextId);
            _overlays.Clear();
        }

        /// <summary>用宿主传来的路径、填充和文字条目替换全部覆盖层。</summary>
        public void SetOverlays(global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.Dictionary<string, object>> entries)
        {
            // The old overlays go first. If an entry throws, the entries parsed before it stay in
            // _overlays and no repaint is requested.
            ClearOverlays();
            foreach (var e in entries)
            {
                object v;
                var overlay = new Overlay
                {
                    Color = e.TryGetValue("color", out v) ? global::System.Drawing.ColorTranslator.FromHtml(global::System.Convert.ToString(v)) : global::System.Drawing.Color.Cyan,
                    Fill = e.TryGetValue("fill", out v) && global::System.Convert.ToBoolean(v),
                    Paths = new global::System.Collections.Generic.List<global::System.Collections.Generic.List<CadPoint>>()
                };
                if (e.TryGetValue("paths", out v)) foreach (global::System.Collections.IEnumerable path in (global::System.Collections.IEnumerable)v)
                    {
                        var pts = new global::System.Collections.Generic.List<CadPoint>();
                        foreach (object p in path)
                        {
                            // Each point must be exactly two finite numbers, so [10, 2.5] becomes
                            // CadPoint(10, 2.5), while a three-element point or a NaN throws.
                            var n = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Cast<object>((global::System.Collections.IEnumerable)p), global::System.Convert.ToDouble));
                            if (n.Length != 2 || global::System.Linq.Enumerable.Any(n, d => double.IsNaN(d) || double.IsInfinity(d))) throw new global::System.ArgumentException("无效覆盖层坐标。");
                            pts.Add(new CadPoint(n[0], n[1]));
                        }
                        overlay.Paths.Add(pts);
                    }
                if (e.TryGetValue("label", out v))
                {
                    overlay.Label = global::System.Convert.ToString(v);
                    if (overlay.Label.Length > 1024) throw new global::System.ArgumentException("覆盖层文字过长。");
                    // A label requires an "at" entry, and its first two numbers become the label
                    // position.
                    var at = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Cast<object>((global::System.Collections.IEnumerable)e["at"]), global::System.Convert.ToDouble));
                    overlay.LabelAt = new CadPoint(at[0], at[1]);
                    // The returned list id is owned by this overlay until ClearOverlays deletes
                    // it.
                    overlay.TextId = View.CreateLabelList(overlay.Label);
                }
                _overlays.Add(overlay);
            }
            View.Invalidate();
        }

        private void DrawOverlays()
        {
            foreach (var overlay in _overlays)
            {
                // Entries draw in list order, paths before their label, so later entries paint
                // over earlier ones.
                if (overlay.Paths.Count > 0) View.DrawPaths(overlay.Paths, overlay.Color, overlay.Fill);
                if (overlay.TextId != 0) View.DrawLabel(overlay.TextId, overlay.LabelAt, overlay.Color);
            }
        }

        public object Diagnostics()
        {
            // The parent is queried live rather than taken from _parent, so the report shows the
            // window's actual current parent.
            var parentHandle = NativeMethods.GetParent(_host.Handle);
            return new
            {
                renderer = View.GlInfo,
                frames = View.FrameCount,
                buildMs = View.BuildMs,
                commitMs = View.FrameMs,
                view = ViewState(),
                triangles = View.ListCount,
                child = _host.Handle.ToInt64().ToString(),
                parent = parentHandle.ToInt64().ToString(),
                childShown = _host.Visible,
                parentVisible = NativeMethods.IsWindowVisible(parentHandle),
                childVisible = NativeMethods.IsWindowVisible(_host.Handle),
                glVisible = NativeMethods.IsWindowVisible(View.Handle),
                parentPreviousChild = NativeMethods.GetWindow(parentHandle, GwChild).ToInt64().ToString(),
                failed = _failed
            };
        }

        public void Dispose()
        {
            // The timer stops first so no flush runs during teardown, and label lists are deleted
            // while the view still exists, before the host form is disposed.
            _timer.Stop(); _timer.Dispose(); ClearOverlays(); _host.Dispose();
        }

        /// <summary>
        /// One parsed overlay entry: polylines or filled shapes, plus an optional label drawn
        /// through a view list id.
        /// </summary>
        private sealed class Overlay
        {
            public global::System.Collections.Generic.List<global::System.Collections.Generic.List<CadPoint>> Paths;
            public bool Fill;
            public global::System.Drawing.Color Color;
            public string Label;
            public CadPoint LabelAt;
            public uint TextId;
        }
    }
}
