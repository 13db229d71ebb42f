using System;
using System.Globalization;
using System.IO;
using System.Text;

// The converter and the font lookup keep process-wide state, as the program does, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyveRel.Tests
{
    /// <summary>
    /// Writes small text DXF files for the tests, group code by group code.
    /// </summary>
    public sealed class Dxf
    {
        private readonly StringBuilder _text = new StringBuilder();

        public Dxf G(int code, object value)
        {
            string v = value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            _text.Append(code).Append('\n').Append(v).Append('\n');
            return this;
        }

        /// <summary>Pairs of code and value, e.g. Add("LINE", 8, "0", 10, 0.0, 20, 0.0).</summary>
        public Dxf Add(string type, params object[] pairs)
        {
            G(0, type);
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                G((int)pairs[i], pairs[i + 1]);
            return this;
        }

        public Dxf Section(string name) { return G(0, "SECTION").G(2, name); }
        public Dxf EndSection() { return G(0, "ENDSEC"); }

        public Dxf Layer(string name, int color)
        {
            return Add("LAYER", 2, name, 70, 0, 62, color, 6, "CONTINUOUS");
        }

        public string Save(string folder, string name = "drawing.dxf")
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, _text + "0\nEOF\n", new UTF8Encoding(false));
            return path;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cyverel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A layer "WALLS" in red with LINE, CIRCLE, ARC, a closed LWPOLYLINE with a bulge and TEXT.
        /// </summary>
        public static Dxf Basic()
        {
            return new Dxf()
                .Section("TABLES").Add("TABLE", 2, "LAYER").Layer("WALLS", 1).Add("ENDTAB").EndSection()
                .Section("ENTITIES")
                .Add("LINE", 8, "WALLS", 10, 0.0, 20, 0.0, 11, 100.0, 21, 50.0)
                .Add("CIRCLE", 8, "WALLS", 10, 50.0, 20, 50.0, 40, 25.0)
                .Add("ARC", 8, "0", 10, 200.0, 20, 0.0, 40, 10.0, 50, 0.0, 51, 90.0)
                .Add("LWPOLYLINE", 8, "0", 90, 3, 70, 1, 10, 300.0, 20, 0.0, 42, 1.0, 10, 310.0, 20, 0.0, 10, 310.0, 20, 10.0)
                .Add("TEXT", 8, "0", 10, 5.0, 20, 80.0, 40, 2.5, 1, "Hello 你好")
                .EndSection();
        }
    }
}
