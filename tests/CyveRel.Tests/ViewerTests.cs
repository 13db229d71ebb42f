/*
 * UI tests that open a real MainForm over a loaded drawing and pump messages until its GL view is
 * ready and fitted. They then read rendered pixels back and check colours at world points.
 * `ToScreen` and `ColorAt` share the view's Center and Zoom mapping, so they hold only while the
 * camera is unchanged between capture and lookup. `Square` builds the solid HATCH squares the
 * tests look at. `Raise` calls the protected input handlers so clicks and keys reach the view
 * without real devices.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// The viewer as Program.Main starts it (Load, Viewport, MainForm), drawn by DrawingView
    /// through OpenGL (under Xvfb, over the stand-in in stubs/), read back with CapturePixels.
    /// </summary>
    public class ViewerTests
    {
        /// <summary>
        /// Layer colours 1, 3 and 7 draw as these RGB values; DarkenedWhite is what colour 7
        /// becomes on the white background.
        /// </summary>
        private static readonly byte[] Red = { 255, 0, 0 }, Green = { 0, 255, 0 }, White = { 255, 255, 255 };
        private static readonly byte[] Background = { 7, 13, 23 }, DarkenedWhite = { 32, 40, 48 };

        /// <summary>A solid HATCH square of the given size with its lower left corner at (x, 0), then more codes.</summary>
        private static Dxf Square(Dxf dxf, string layer, double x, double size, params object[] more)
        {
            // HATCH codes: SOLID with solid flag 70 = 1, one external boundary path (91, 92) of
            // four line edges (93, 72 = 1) running counterclockwise from (x,0), then no source
            // objects or seed points. `more` is appended after these, for example gradient codes.
            return dxf.Add("HATCH", new object[] { 8, layer, 10, 0.0, 20, 0.0, 30, 0.0, 2, "SOLID", 70, 1, 71, 0, 91, 1, 92, 1, 93, 4,
                72, 1, 10, x, 20, 0.0, 11, x + size, 21, 0.0,
                72, 1, 10, x + size, 20, 0.0, 11, x + size, 21, size,
                72, 1, 10, x + size, 20, size, 11, x, 21, size,
                72, 1, 10, x, 20, size, 11, x, 21, 0.0, 97, 0, 75, 0, 76, 1, 98, 0 }.Concat(more).ToArray());
        }

        /// <summary>
        /// The given drawing, or red square on SQ at 0..100, green on KEEP at 200..300, white on PALE at 400..500.
        /// </summary>
        private static MainForm OpenViewer(out Viewport viewport, Dxf dxf = null)
        {
            if (dxf == null)
            {
                dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "LAYER")
                    .Layer("SQ", 1).Layer("KEEP", 3).Layer("PALE", 7).Add("ENDTAB").EndSection().Section("ENTITIES");
                Square(Square(Square(dxf, "SQ", 0, 100), "KEEP", 200, 100), "PALE", 400, 100).EndSection();
            }
            // Each viewer saves its DXF into a fresh temp folder.
            viewport = new Viewport { Document = CadDocument.Load(dxf.Save(Dxf.TempFolder())) };
            var form = new MainForm(viewport, viewport.Prepared);
            // CameraChanged firing shows the drawing has been fitted; the loop below waits for
            // that and for IsReady.
            bool fitted = false;
            form.View.CameraChanged += () => fitted = true;
            form.Show();
            // Up to 500 passes of 10 ms, about 5 seconds, pumping messages so Show, GL setup and
            // the first fit can run.
            for (int i = 0; i < 500 && !(fitted && form.View.IsReady); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(form.View.IsReady && fitted, "the GL view is ready and fitted once shown");
            return form;
        }

        private static System.Drawing.Point ToScreen(DrawingView view, double x, double y)
        {
            // The view's Center maps to the middle pixel, and screen y grows downward, so the
            // world y offset is subtracted. With Zoom 2, a point 10 right of Center lands 20
            // pixels right of the middle.
            return new System.Drawing.Point((int)Math.Round(view.Width * 0.5 + (x - view.Center.X) * view.Zoom),
                (int)Math.Round(view.Height * 0.5 - (y - view.Center.Y) * view.Zoom));
        }

        /// <summary>The RGB drawn at a world point (CapturePixels rows run bottom-up, RGBA).</summary>
        private static byte[] ColorAt(DrawingView view, byte[] pixels, double x, double y)
        {
            var p = ToScreen(view, x, y);
            // Screen row p.Y is row Height - 1 - p.Y counted from the bottom, at 4 bytes per
            // pixel, so the top-left pixel starts at (Height - 1) * Width * 4.
            int i = ((view.Height - 1 - p.Y) * view.Width + p.X) * 4;
            return new[] { pixels[i], pixels[i + 1], pixels[i + 2] };
        }

        private static T Find<T>(Control root) where T : Control
        {
            // Checks direct children first, then each child's subtree in order; returns null when
            // no control of type T exists.
            return root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
        }

        private static void Raise(DrawingView view, string name, EventArgs e)
        {
            // The On* handlers are protected on Control, so reflection calls them to feed input to
            // the view's overrides.
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { e });
        }

        [Fact]
        public void ViewerDrawsTheDrawingFittedInTheGlView()
        {
            using (var form = OpenViewer(out _))
            {
                var view = form.View;
                byte[] pixels = view.CapturePixels();
                Assert.Equal(Red, ColorAt(view, pixels, 50, 50));
                Assert.Equal(Green, ColorAt(view, pixels, 250, 50));
                Assert.Equal(White, ColorAt(view, pixels, 450, 50));
                // The gap at x 150 between red and green shows the background.
                Assert.Equal(Background, ColorAt(view, pixels, 150, 50));
                // Fitted: the whole drawing (0..500) is inside the view, the background around it.
                Assert.InRange(ToScreen(view, 0, 0).X, 1, view.Width / 4);
                Assert.InRange(ToScreen(view, 500, 0).X, view.Width * 3 / 4, view.Width - 2);
                // Bytes 0..2 are the bottom-left pixel, outside the drawing.
                Assert.Equal(Background, new[] { pixels[0], pixels[1], pixels[2] });
            }
        }

        [Fact]
        public void UntickingALayerInTheListHidesItAndTickingShowsIt()
        {
            // Red SQ at 0..100, white OFF at 200..300, switched off in the LAYER table (colour -7), green KEEP at 400..500.
            var dxf = new Dxf().Section("TABLES").Add("TABLE", 2, "LAYER")
                .Layer("SQ", 1).Layer("OFF", -7).Layer("KEEP", 3).Add("ENDTAB").EndSection().Section("ENTITIES");
            Square(Square(Square(dxf, "SQ", 0, 100), "OFF", 200, 100), "KEEP", 400, 100).EndSection();
            using (var form = OpenViewer(out var viewport, dxf))
            {
                var view = form.View;
                var list = Find<CheckedListBox>(form);
                int off = list.Items.IndexOf("OFF");
                Assert.False(list.GetItemChecked(off));
                Assert.Equal(Background, ColorAt(view, view.CapturePixels(), 250, 50));
                // Ticking OFF shows its white square at the next capture.
                list.SetItemChecked(off, true);
                Assert.Equal(White, ColorAt(view, view.CapturePixels(), 250, 50));

                int index = list.Items.IndexOf("SQ");
                list.SetItemChecked(index, false);
                byte[] pixels = view.CapturePixels();
                Assert.Equal(Background, ColorAt(view, pixels, 50, 50));
                Assert.Equal(Green, ColorAt(view, pixels, 450, 50));

                list.SetItemChecked(index, true);
                Assert.Equal(Red, ColorAt(view, view.CapturePixels(), 50, 50));

                // A layer the LAYER table switches off shows unticked and is not drawn once the list is synced.
                viewport.Document.Layers["KEEP"].Visible = false;
                form.SyncLayers();
                Assert.False(list.GetItemChecked(list.Items.IndexOf("KEEP")));
                Assert.True(list.GetItemChecked(index));
                Assert.Equal(Background, ColorAt(view, view.CapturePixels(), 450, 50));
            }
        }

        [Fact]
        public void AGradientEditedInPlaceIsRedrawnOnceInvalidated()
        {
            var dxf = new Dxf().Section("ENTITIES");
            // Code 450 1 with 470 LINEAR and two 421 colours makes a linear gradient from red to
            // red, so the square reads as plain red.
            Square(dxf, "0", 0, 100, 450, 1, 470, "LINEAR", 421, 0xff0000, 421, 0xff0000).EndSection();
            using (var form = OpenViewer(out var viewport, dxf))
            {
                var view = form.View;
                Assert.Equal(Red, ColorAt(view, view.CapturePixels(), 50, 50));
                CadEntity gradient = viewport.Document.Entities.Single();
                // The colours are changed on the entity in place, and InvalidateEntities is called
                // for it before the capture checks for green.
                gradient.GradientColors = new[] { 0x00ff00, 0x00ff00 };
                view.InvalidateEntities(new[] { gradient });
                Assert.Equal(Green, ColorAt(view, view.CapturePixels(), 50, 50));
            }
        }

        [Fact]
        public void WhiteBackgroundClearsToWhiteAndDarkensNearWhite()
        {
            using (var form = OpenViewer(out _))
            {
                var view = form.View;
                // The first CheckBox in the form switches the white background.
                Find<CheckBox>(form).Checked = true;
                byte[] pixels = view.CapturePixels();
                Assert.Equal(White, ColorAt(view, pixels, 150, 50));
                Assert.Equal(Red, ColorAt(view, pixels, 50, 50));
                // The white square on white comes out as DarkenedWhite, while red stays red.
                Assert.Equal(DarkenedWhite, ColorAt(view, pixels, 450, 50));

                Find<CheckBox>(form).Checked = false;
                Assert.Equal(Background, ColorAt(view, view.CapturePixels(), 150, 50));
            }
        }

        [Fact]
        public void ClickSelectsTheEntityUnderItAndEscapeOrEmptyClickClears()
        {
            using (var form = OpenViewer(out _))
            {
                var view = form.View;
                // A click is a left-button down and up at the same pixel, passed through the
                // view's handlers.
                Action<double, double> click = (x, y) =>
                {
                    var p = ToScreen(view, x, y);
                    Raise(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
                    Raise(view, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
                };
                click(250, 50);
                // As the assertions expect, ids follow the squares' order in the file: SQ is 1 and
                // KEEP is 2. 0 means nothing is selected, as after clicking the gap at 150.
                Assert.Equal(2, view.SelectedId);
                click(150, 50);
                Assert.Equal(0, view.SelectedId);
                click(50, 50);
                Assert.Equal(1, view.SelectedId);
                Raise(view, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal(0, view.SelectedId);
            }
        }
    }
}
