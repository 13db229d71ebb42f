using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Examples
{
    /// <summary>
    /// A host form for the library: a Viewport with a tool list on the left, a NativeCanvasHost in
    /// a panel on the right, and what both report printed to stdout.
    /// </summary>
    public static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// HostExample.exe [drawing.dxf]: without an argument the sample drawing is shown.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            CadDocument document;
            try
            {
                document = args.Length > 0 ? CadDocument.Load(args[0]) : CadDocument.CreateSample();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Application.Run(CreateForm(document));
            return 0;
        }

        /// <summary>
        /// The host's part: the viewport and its tools, the embedded GL canvas, and the printing.
        /// </summary>
        private static Form CreateForm(CadDocument document)
        {
            var form = new Form { Text = "CyveRel host example: " + document.Name, ClientSize = new Size(1200, 700) };
            var viewport = new Viewport { Document = document };
            var canvasPanel = new Panel { Dock = DockStyle.Right, Width = 560, BackColor = Color.Black };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            var tools = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
            tools.Items.AddRange(new object[] { "选择", "平移", "直线", "圆", "矩形", "测量" });
            tools.SelectedItem = viewport.Tool;
            tools.SelectedIndexChanged += (s, e) => viewport.Tool = (string)tools.SelectedItem;
            var diagnostics = new Button { Text = "诊断", AutoSize = true };
            toolbar.Controls.Add(new Label { Text = "工具", AutoSize = true, Padding = new Padding(4, 8, 0, 0) });
            toolbar.Controls.Add(tools);
            toolbar.Controls.Add(diagnostics);
            form.Controls.Add(viewport);
            form.Controls.Add(canvasPanel);
            form.Controls.Add(toolbar);
            viewport.BringToFront();

            NativeCanvasHost canvas = null;
            // An orange frame round the drawing, labelled at its lower left corner.
            Action showOverlay = () =>
            {
                var b = viewport.ContentBounds();
                canvas.SetOverlays(new[]
                {
                    new Dictionary<string, object>
                    {
                        ["color"] = "#FFA500",
                        ["paths"] = new[] { new[] { new[] { b.Left, b.Top }, new[] { b.Right, b.Top }, new[] { b.Right, b.Bottom }, new[] { b.Left, b.Bottom }, new[] { b.Left, b.Top } } },
                        ["label"] = "ContentBounds",
                        ["at"] = new[] { b.Left, b.Top }
                    }
                });
            };
            viewport.SelectionChanged += () =>
            {
                var index = viewport.SelectedIndex;
                var entity = index >= 0 ? viewport.Prepared.Records[index].Entity : null;
                Console.WriteLine(entity == null ? "selection: none" : "selection: #" + entity.Id + " " + entity.EntityType + " on " + entity.Layer);
            };
            viewport.EntityCreated += entity =>
            {
                // The host owns the document: the new entity takes the next free Id, the viewport
                // redraws (it rebuilds as the entity count changed), and the canvas is given the
                // new scene, and then its overlay again (SetScene clears the overlays).
                entity.Id = document.Entities.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1;
                document.Entities.Add(entity);
                viewport.Invalidate();
                if (canvas != null)
                {
                    canvas.SetScene(viewport.Prepared);
                    showOverlay();
                }
                Console.WriteLine("created: #" + entity.Id + " " + entity.EntityType + " " + Json.Serialize(entity.Points.Select(p => new[] { p.X, p.Y })) + (entity.EntityType == "CIRCLE" ? " r=" + entity.Radius : ""));
            };
            viewport.Measured += distance => Console.WriteLine("measured: " + distance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            form.Shown += (s, e) =>
            {
                viewport.FitView();
                canvas = new NativeCanvasHost(viewport, viewport.Prepared, canvasPanel.Handle, message => Console.WriteLine("canvas: " + Json.Serialize(message)));
                canvas.SetBounds(0, 0, canvasPanel.ClientSize.Width, canvasPanel.ClientSize.Height);
                var b = viewport.ContentBounds();
                canvas.SetCamera(b.Left + b.Width / 2, b.Top + b.Height / 2, 0.9 * Math.Min(canvasPanel.ClientSize.Width / b.Width, canvasPanel.ClientSize.Height / b.Height));
                canvas.SetTheme(false, false, false, "select");
                showOverlay();
                canvasPanel.Resize += (s2, e2) => canvas.SetBounds(0, 0, Math.Max(1, canvasPanel.ClientSize.Width), Math.Max(1, canvasPanel.ClientSize.Height));
            };
            diagnostics.Click += (s, e) => { if (canvas != null) Console.WriteLine("canvas diagnostics: " + Json.Serialize(canvas.Diagnostics())); };
            form.FormClosed += (s, e) => { if (canvas != null) canvas.Dispose(); };
            return form;
        }
    }
}
