using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// The library as a host joins it (examples/HostExample): a Viewport filling a form and a
    /// NativeCanvasHost embedded in a panel of the same form, under Xvfb over the stand-in.
    /// </summary>
    public class HostTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Layer A (red): lines (0,0)-(100,0) and (100,0)-(100,50); layer B: a circle at (200,25)
        /// radius 20; layer T: the text "Hi" at (0,100).
        /// </summary>
        private static CadDocument Drawing()
        {
            var dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "LAYER")
                .Layer("A", 1).Layer("B", 3).Layer("T", 7).Add("ENDTAB").EndSection()
                .Section("ENTITIES")
                .Add("LINE", 8, "A", 10, 0.0, 20, 0.0, 11, 100.0, 21, 0.0)
                .Add("LINE", 8, "A", 10, 100.0, 20, 0.0, 11, 100.0, 21, 50.0)
                .Add("CIRCLE", 8, "B", 10, 200.0, 20, 25.0, 40, 20.0)
                .Add("TEXT", 8, "T", 10, 0.0, 20, 100.0, 40, 10.0, 1, "Hi")
                .EndSection();
            return CadDocument.Load(dxf.Save(Dxf.TempFolder()));
        }

        /// <summary>
        /// The example's form: the viewport fills what the panel (300 wide, on the right) leaves,
        /// 500 by 400, at zoom 1 about the origin.
        /// </summary>
        private static Form Open(out Viewport viewport, out Panel panel)
        {
            var form = new Form { ClientSize = new Size(800, 400) };
            viewport = new Viewport { Document = Drawing() };
            panel = new Panel { Dock = DockStyle.Right, Width = 300 };
            form.Controls.Add(viewport);
            form.Controls.Add(panel);
            viewport.BringToFront();
            form.Show();
            Pump(() => false, 20);
            Assert.Equal(new Size(500, 400), viewport.Size);
            viewport.Zoom = 1;
            viewport.Origin = new CadPoint(0, 0);
            return form;
        }

        private static void Pump(Func<bool> done, int rounds = 500)
        {
            for (int i = 0; i < rounds && !done(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>A left click at the pixel of a world point (zoom 1, origin at the centre).</summary>
        private static void Click(Viewport viewport, double x, double y)
        {
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(viewport,
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, 250 + (int)x, 200 - (int)y, 0) });
        }

        private static Dictionary<string, object> Map(object value)
        {
            return (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(value));
        }

        [Fact]
        public void ToolsRaiseEntityCreatedMeasuredAndSelectionChanged()
        {
            using (var form = Open(out var viewport, out _))
            {
                var created = new List<CadEntity>();
                var measured = new List<double>();
                int selections = 0;
                viewport.EntityCreated += created.Add;
                viewport.Measured += measured.Add;
                viewport.SelectionChanged += () => selections++;

                viewport.Tool = "直线";
                Click(viewport, -100, 50);
                Assert.Empty(created);
                Click(viewport, 30, -20);
                var line = Assert.Single(created);
                Assert.Equal("LINE", line.EntityType);
                Assert.Equal(new[] { -100.0, 50, 30, -20 }, line.Points.SelectMany(p => new[] { p.X, p.Y }));

                viewport.Tool = "测量";
                Click(viewport, 10, 10);
                Click(viewport, 40, 50);
                Assert.Equal(50, Assert.Single(measured), 9);
                Assert.Single(created);

                // A click on the second line (x 100) selects it; a click on nothing clears.
                viewport.Tool = "选择";
                Click(viewport, 101, 25);
                Assert.Equal(1, selections);
                Assert.Equal(2, viewport.Prepared.Records[viewport.SelectedIndex].Entity.Id);
                Click(viewport, -150, -150);
                Assert.Equal(2, selections);
                Assert.Equal(-1, viewport.SelectedIndex);
            }
        }

        [Fact]
        public void ViewportPaintsAgainAfterShrinkingToNothing()
        {
            using (var form = Open(out var viewport, out _))
            using (var shot = new Bitmap(500, 400))
            {
                Action paint = () =>
                {
                    using (var g = Graphics.FromImage(shot))
                        typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(viewport,
                            new object[] { new PaintEventArgs(g, new Rectangle(0, 0, 500, 400)) });
                };
                paint();
                form.ClientSize = new Size(300, 400);
                Assert.Equal(0, viewport.Width);
                paint();
                form.ClientSize = new Size(800, 400);
                using (var g = Graphics.FromImage(shot))
                    g.Clear(Color.Black);
                paint();
                // The first line (world y 0) is drawn again along row 200, in red.
                Assert.Contains(Enumerable.Range(197, 7), y => shot.GetPixel(300, y).ToArgb() == Color.Red.ToArgb());
            }
        }

        [Fact]
        public void BoxPickTakesWhatIsInsideOrWhatTheBoxCrosses()
        {
            using (var form = Open(out var viewport, out _))
            {
                // The box holds the first line whole and crosses the second.
                var box = new CadRect(-10, -10, 120, 30);
                Func<int[], int[]> ids = found => found.Select(i => viewport.Prepared.Records[i].Entity.Id).OrderBy(i => i).ToArray();
                Assert.Equal(new[] { 1 }, ids(viewport.BoxPick(box, false)));
                Assert.Equal(new[] { 1, 2 }, ids(viewport.BoxPick(box, true)));
                // A hidden layer's entities are not picked.
                viewport.HiddenLayers.Add("A");
                Assert.Empty(viewport.BoxPick(box, true));
            }
        }

        [Fact]
        public void RenderPayloadHoldsABatchForEachGroupAndAnAreaQueryDropsHiddenLayers()
        {
            using (var form = Open(out var viewport, out _))
            {
                var payload = Map(viewport.RenderPayload());
                var batches = ((object[])payload["batches"]).Cast<Dictionary<string, object>>().ToArray();
                Assert.Equal(viewport.Prepared.Groups.Length, (int)payload["total"]);
                Assert.Equal(new[] { "A", "B", "T" }, batches.Select(b => (string)b["layer"]));
                var paths = (object[])payload["paths"];
                // Lines: one path of both lines' ids, an index into the payload's paths.
                var lines = (Dictionary<string, object>)Assert.Single((object[])batches[0]["paths"]);
                Assert.Equal(new object[] { 1, 2 }, (object[])lines["ids"]);
                Assert.InRange((int)lines["path"], 0, paths.Length - 1);
                Assert.Equal("paths", batches[1]["kind"]);
                // Text: its shape in the payload's texts, placed at its insertion point.
                Assert.Equal("TEXT", batches[2]["kind"]);
                var text = (Dictionary<string, object>)batches[2]["text"];
                var shape = (Dictionary<string, object>)Assert.Single((object[])payload["texts"]);
                Assert.Equal(0, text["shape"]);
                Assert.NotNull(shape["fill"] ?? shape["outline"]);
                Assert.Equal(new object[] { 0, 100 }, ((object[])text["at"]).Select(v => (object)Convert.ToInt32(v)));

                // An area query over everything (pixelScale 0: no size cut) keeps the three; with
                // layer B hidden, its batch drops out.
                var area = new CadRect(-50, -50, 400, 200);
                Func<string[]> layers = () => ((object[])Map(viewport.RenderPayload(area))["batches"]).Cast<Dictionary<string, object>>().Select(b => (string)b["layer"]).ToArray();
                Assert.Equal(new[] { "A", "B", "T" }, layers());
                viewport.HiddenLayers.Add("B");
                Assert.Equal(new[] { "A", "T" }, layers());
            }
        }

        /// <summary>A canvas in the panel, as the example embeds it, with the messages it sends.</summary>
        private static NativeCanvasHost Embed(Viewport viewport, Panel panel, List<Dictionary<string, object>> sent)
        {
            var canvas = new NativeCanvasHost(viewport, viewport.Prepared, panel.Handle, message => sent.Add(Map(message)));
            canvas.SetBounds(0, 0, 300, 200);
            canvas.SetCamera(100, 25, 1);
            canvas.SetTheme(false, false, false, "select");
            Pump(() => canvas.View.Size == new Size(300, 200) && canvas.View.IsReady);
            return canvas;
        }

        [Fact]
        public void TheCanvasTakesItsBoundsInThePanelAndDrawsAtThatSize()
        {
            var sent = new List<Dictionary<string, object>>();
            using (var form = Open(out var viewport, out var panel))
            using (var canvas = Embed(viewport, panel, sent))
            {
                Assert.Equal(new Size(300, 200), canvas.View.Size);
                // What the screen shows at the panel's top left corner, once the view has painted.
                Pump(() => false, 30);
                using (var shot = new Bitmap(300, 200))
                {
                    using (var g = Graphics.FromImage(shot))
                        g.CopyFromScreen(panel.PointToScreen(Point.Empty), Point.Empty, shot.Size);
                    Func<int, int, int> at = (x, y) => shot.GetPixel(x, y).ToArgb();
                    Assert.Equal(Color.FromArgb(7, 13, 23).ToArgb(), at(299, 0));
                    Assert.Equal(Color.FromArgb(7, 13, 23).ToArgb(), at(0, 199));
                    // The first line runs along row 125 (world y 0), in red.
                    Assert.Contains(Enumerable.Range(122, 7), y => at(100, y) == Color.Red.ToArgb());
                }

                // Diagnostics: the host window is the panel's topmost child.
                var d = Map(canvas.Diagnostics());
                Assert.Equal(panel.Handle.ToInt64().ToString(), d["parent"]);
                Assert.Equal(canvas.View.Parent.Handle.ToInt64().ToString(), d["child"]);
                Assert.Equal(d["child"], d["parentPreviousChild"]);
                Assert.Equal(true, d["childVisible"]);
                Assert.Equal(false, d["failed"]);
            }
        }

        [Fact]
        public void BadCameraAndOverlayAreRejectedAndACameraChangeIsSent()
        {
            var sent = new List<Dictionary<string, object>>();
            using (var form = Open(out var viewport, out var panel))
            using (var canvas = Embed(viewport, panel, sent))
            {
                foreach (var bad in new[] { 0, -1, double.NaN, double.PositiveInfinity })
                    Assert.Throws<ArgumentException>(() => canvas.SetCamera(5, 5, bad));
                Assert.Throws<ArgumentException>(() => canvas.SetCamera(double.NaN, 5, 2));
                Assert.Equal(1, canvas.View.Zoom);
                Assert.Equal(100, canvas.View.Center.X);
                Assert.Equal(25, canvas.View.Center.Y);

                Func<object[], Dictionary<string, object>> overlay = point => new Dictionary<string, object>
                {
                    ["paths"] = new[] { new object[] { new double[] { 0, 0 }, point } }
                };
                canvas.SetOverlays(new[] { overlay(new object[] { 10.5, -3 }) });
                foreach (var bad in new[] { new object[] { 1.0, 2.0, 3.0 }, new object[] { 1.0 }, new object[] { 1.0, double.NaN }, new object[] { double.NegativeInfinity, 0.0 } })
                    Assert.Throws<ArgumentException>(() => canvas.SetOverlays(new[] { overlay(bad) }));

                // A wheel step on the view changes its camera, which is sent on the next flush.
                sent.Clear();
                typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas.View,
                    new object[] { new MouseEventArgs(MouseButtons.None, 0, 150, 100, 120) });
                Pump(() => sent.Any(m => (string)m["type"] == "camera"));
                var camera = sent.First(m => (string)m["type"] == "camera");
                var view = (Dictionary<string, object>)camera["view"];
                Assert.NotEqual(1.0, canvas.View.Zoom);
                Assert.Equal(canvas.View.Zoom, Convert.ToDouble(view["scale"]), 9);
                Assert.Equal(300, view["width"]);
                Assert.Equal(true, camera["ready"]);
            }
        }
    }
}
