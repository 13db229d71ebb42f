using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CyveRel
{
    public static class DisplayListArchive
    {
        const int Magic = 1094797078;
        static string Fingerprint(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return "";
                var file = new FileInfo(path);
                // The fingerprint combines the full path, the length and the UTC write ticks, so
                // any rewrite of the file changes it. A file that is missing or unreadable yields
                // a distinct "missing:" value, and that value still matches later if the file
                // stays missing.
                return file.Exists ? file.FullName + "|" + file.Length.ToString() + "|" + file.LastWriteTimeUtc.Ticks.ToString() : "missing:" + path;
            }
            catch { return "missing:" + path; }
        }
        static string ComputeSha256(string path)
        {
            using (var hasher = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return Convert.ToBase64String(hasher.ComputeHash(stream));
        }
        static string[] Dependencies(CadDocument model)
        {
            // Paths are compared case-insensitively but symbol names ordinally, so two symbol
            // spellings that differ only in case can still resolve to a single path entry.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var symbols = new HashSet<string>(StringComparer.Ordinal);
            foreach (var primitive in model.Entities)
            {
                if (!string.IsNullOrEmpty(primitive.ImageFile)) paths.Add(primitive.ImageFile);
                if (!string.IsNullOrEmpty(primitive.FontFile)) symbols.Add(primitive.FontFile);
                if (!string.IsNullOrEmpty(primitive.BigFontFile)) symbols.Add(primitive.BigFontFile);
            }
            foreach (var symbolPath in symbols)
            {
                var componentPath = AATFontHelper.FindFont(symbolPath, "");
                if (!string.IsNullOrEmpty(componentPath)) paths.Add(componentPath);
            }
            // The paths are sorted so that the dependency list, and so both the saved data and the
            // input hash, do not depend on primitive or set order.
            return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public static string ComputeInputFingerprint(CadDocument model)
        {
            // The leading tag is hashed in with the inputs, so changing it invalidates every input
            // fingerprint computed before the change.
            var parts = new List<string> { "display-v5", Fingerprint(model.FilePath), AATFontHelper.GetRuntimeFingerprint(),
                model.Entities.Count.ToString(), string.Join("|", model.LoadedLayouts.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) };
            parts.AddRange(Dependencies(model).Select(Fingerprint));
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts))));
        }

        public static bool Save(CadDocument model, string path)
        {
            // The save is refused when any opened option is missing from the option set. The
            // loader rebuilds the set from the opened options, so a mismatched pair would not
            // survive a round trip.
            if (string.IsNullOrEmpty(path) || model.Layouts.Any(option => !model.LoadedLayouts.Contains(option))) return false;
            // The file is written under a unique temporary name and then moved into place, so a
            // failed write never leaves a half-written file at the target path.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var writer = new BinaryWriter(File.Create(temporaryPath)))
                {
                    writer.Write(Magic);
                    var strings = new StringTable { Writer = writer };
                    strings.Write(AATFontHelper.GetRuntimeFingerprint());
                    var dependencies = Dependencies(model);
                    // Each dependency fingerprint follows the list in the same order, and Load
                    // compares them pairwise against the files as they are now.
                    strings.Write(dependencies); foreach (var dependency in dependencies) strings.Write(Fingerprint(dependency));
                    strings.Write(model.Layouts); strings.Write(model.Name); strings.Write(model.CurrentSpace); strings.Write(model.FilePath);
                    writer.Write(model.WipeFrame); writer.Write(model.UnsupportedCount); strings.Write(model.Messages);
                    strings.Write(model.BlockSizes); strings.Write(model.BlockUsage);
                    writer.Write(model.BlockGroups.Count); foreach (var run in model.BlockGroups) strings.Write(run);
                    writer.Write(model.Layers.Count); foreach (var pose in model.Layers.Values) { strings.Write(pose.Name); writer.Write(pose.ColorIndex); writer.Write(pose.TrueColorRgb); writer.Write(pose.Visible); }
                    writer.Write(model.Entities.Count);
                    foreach (var p in model.Entities) strings.WritePrimitive(p);
                    // The magic number is repeated at the end so that a truncated file is detected
                    // when it is loaded.
                    writer.Write(Magic);
                }
                // File.Move on this framework cannot overwrite, so any existing file is deleted
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporaryPath, path);
                // The checksum is written after the move, so it always describes the final file.
                File.WriteAllText(path + ".sha256", ComputeSha256(path));
                return true;
            }
            catch { return false; }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
        public static CadDocument Load(string path, string original)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // A checksum file that is missing, or that does not match, makes ReadAllText throw
                // or the comparison fail. Either way the load returns null.
                if (File.ReadAllText(path + ".sha256") != ComputeSha256(path)) return null;
                AATFontHelper.SetDrawingPath(original);
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadInt32() != Magic) return null;
                    var strings = new StringTable { Reader = reader };
                    if (strings.ReadString() != AATFontHelper.GetRuntimeFingerprint()) return null;
                    var dependencies = strings.ReadStrings(); foreach (var dependency in dependencies) if (strings.ReadString() != Fingerprint(dependency)) return null;
                    var model = new CadDocument();
                    model.Layouts = strings.ReadStrings().ToList();
                    model.LoadedLayouts = new HashSet<string>(model.Layouts, StringComparer.OrdinalIgnoreCase);
                    model.Name = strings.ReadString();
                    model.CurrentSpace = strings.ReadString();
                    // The stored format path must equal the one requested. Otherwise a cache file
                    // that was copied or renamed could load another drawing's data.
                    model.FilePath = strings.ReadString(); if (model.FilePath != original) return null;
                    model.WipeFrame = reader.ReadBoolean(); model.UnsupportedCount = reader.ReadInt32();
                    model.Messages = strings.ReadStrings().ToList();
                    model.BlockSizes = strings.ReadIndices(); model.BlockUsage = strings.ReadIndices();
                    int runs = strings.Count(); for (int i = 0; i < runs; i++) model.BlockGroups.Add(strings.ReadStrings());
                    int poses = strings.Count(); for (int i = 0; i < poses; i++) { var pose = new CadLayerInfo { Name = strings.ReadString(), ColorIndex = reader.ReadInt32(), TrueColorRgb = reader.ReadInt32(), Visible = reader.ReadBoolean() }; model.Layers[pose.Name] = pose; }
                    int count = strings.Count(); model.Entities = new List<CadEntity>(count);
                    for (int i = 0; i < count; i++) model.Entities.Add(strings.ReadPrimitive());
                    for (int i = 0; i < count; i++) model.Entities[i].Id = i + 1;
                    // Besides the trailing magic, the stream must be fully consumed, so any extra
                    // bytes cause the cache to be rejected.
                    if (reader.ReadInt32() != Magic || reader.BaseStream.Position != reader.BaseStream.Length) return null;
                    return model;
                }
            }
            catch { return null; }
        }
        private sealed class StringTable
        {
            public BinaryWriter Writer;
            public BinaryReader Reader;
            /// <summary>
            /// The dictionary is used only when writing and the list only when reading. A table
            /// instance therefore serves a single direction.
            /// </summary>
            readonly Dictionary<string, int> text = new Dictionary<string, int>(); readonly List<string> strings = new List<string>();
            public void Write(string s)
            {
                s = s ?? ""; int index;
                if (text.TryGetValue(s, out index)) { Writer.Write(index); return; }
                // A new string is written as the one's complement of its table index, followed by
                // its text, so a negative value means "new" and a non-negative value is a
                // back-reference. For example, the third distinct string is written as -3 (~2)
                // followed by the text, and every later occurrence is written as 2.
                Writer.Write(~text.Count); text[s] = text.Count; Writer.Write(s);
            }
            public string ReadString()
            {
                int index = Reader.ReadInt32();
                if (index >= 0) return strings[index];
                // A new entry must carry exactly the next free index. Any other value means the
                // stream and the table no longer agree, so the load fails rather than misnumbering
                // every later string.
                if (~index != strings.Count) throw new InvalidDataException();
                string s = Reader.ReadString(); strings.Add(s); return s;
            }
            public void Point(CadPoint p) { Writer.Write(p.X); Writer.Write(p.Y); }
            public CadPoint Point() { return new CadPoint(Reader.ReadDouble(), Reader.ReadDouble()); }
            public void Points(List<CadPoint> p) { Writer.Write(p.Count); foreach (CadPoint b in p) Point(b); }
            public List<CadPoint> Points() { int n = Count(); List<CadPoint> v = new List<CadPoint>(n); for (int i = 0; i < n; i++) v.Add(Point()); return v; }
            /// <summary>
            /// The length cap rejects negative or corrupt counts before any allocation is made from
            /// them.
            /// </summary>
            public int Count() { int n = Reader.ReadInt32(); if (n < 0 || n > 100000000) throw new InvalidDataException(); return n; }
            public void Write(IEnumerable<string> s) { string[] a = s.ToArray(); Writer.Write(a.Length); foreach (string x in a) Write(x); }
            public string[] ReadStrings() { string[] a = new string[Count()]; for (int i = 0; i < a.Length; i++) a[i] = ReadString(); return a; }
            /// <summary>
            /// A length of -1 encodes null, so a null array and an empty array stay distinct when
            /// read back.
            /// </summary>
            public void Write(double[] a) { Writer.Write(a == null ? -1 : a.Length); if (a != null) foreach (double v in a) Writer.Write(v); }
            public double[] ReadDoubles() { int n = Reader.ReadInt32(); if (n == -1) return null; if (n < 0 || n > 100000000) throw new InvalidDataException(); var a = new double[n]; for (int i = 0; i < n; i++) a[i] = Reader.ReadDouble(); return a; }
            public void Write(Dictionary<string, int> d) { Writer.Write(d.Count); foreach (var kv in d) { Write(kv.Key); Writer.Write(kv.Value); } }
            public Dictionary<string, int> ReadIndices() { int n = Count(); var d = new Dictionary<string, int>();
                for (int i = 0; i < n; i++) d[ReadString()] = Reader.ReadInt32(); return d; }
            public void WritePrimitive(CadEntity p)
            {
                Writer.Write(p.HatchStyle); Write(p.Text); Write(p.EntityType); Write(p.LayoutName); Write(p.TextStyle); Write(p.FontName);
                Write(p.ImageFile); Write(p.Layer); Write(p.FontFile); Write(p.BigFontFile); Writer.Write(p.Fit); Write(p.TextBasis);
                // A null sample and an empty sample are both written as 0, and both read back as
                // null.
                Writer.Write(p.ImageData == null ? 0 : p.ImageData.Length); if (p.ImageData != null) Writer.Write(p.ImageData);
                Writer.Write(p.Loops.Count); foreach (var contour in p.Loops) Points(contour);
                Write(p.HatchPattern); Writer.Write(p.ParentIndex); Writer.Write(p.IsMText); Write(p.GradientName);
                // Here -1 again marks null, unlike the sample field above.
                Writer.Write(p.GradientColors == null ? -1 : p.GradientColors.Length); if (p.GradientColors != null) foreach (var offset in p.GradientColors) Writer.Write(offset);
                Writer.Write(p.GradientAngle); Writer.Write(p.GradientShift);
                Writer.Write(p.PatternLines.Count); foreach (var arc in p.PatternLines) { Point(arc.Origin); Point(arc.Direction); Point(arc.Offset); Write(arc.Dashes); }
                Writer.Write(p.RawCodes == null ? -1 : p.RawCodes.Count); if (p.RawCodes != null) foreach (var label in p.RawCodes) { Writer.Write(label.Key); Write(label.Value); }
                Writer.Write(p.ColorIndex); Writer.Write(p.TrueColor); Writer.Write(p.Closed); Writer.Write(p.BoxWidth); Writer.Write(p.TextHeight); Writer.Write(p.FontSubstituted);
                Points(p.Points); Write(p.OwnerLayers);
                Writer.Write(p.Radius); Writer.Write(p.StartAngle); Writer.Write(p.EndAngle); Writer.Write(p.Rotation); Writer.Write(p.WidthFactor); Writer.Write(p.LineSpacing);
                Writer.Write(p.HorizontalAlignment); Writer.Write(p.VerticalAlignment); Writer.Write(p.Visible); Writer.Write(p.IsGradient);
                int pointIndex;
                if (pointListIndices.TryGetValue(p.Clips, out pointIndex)) { Writer.Write(pointIndex); return; }
                // Point-source lists are shared by reference identity, not by content, because the
                // dictionary uses the default comparer for List. Entities holding the same list
                // instance write it once, and later primitives refer back to it by index. The
                // negative-index scheme is the same as the one used for strings.
                Writer.Write(~pointListIndices.Count); pointListIndices[p.Clips] = pointListIndices.Count;
                Writer.Write(p.Clips.Count); foreach (var source in p.Clips) Points(source.Points);
            }
            public CadEntity ReadPrimitive()
            {
                var p = new CadEntity(); p.HatchStyle = Reader.ReadInt32(); p.Text = ReadString(); p.EntityType = ReadString(); p.LayoutName = ReadString(); p.TextStyle = ReadString(); p.FontName = ReadString();
                p.ImageFile = ReadString(); p.Layer = ReadString(); p.FontFile = ReadString(); p.BigFontFile = ReadString(); p.Fit = Reader.ReadBoolean(); p.TextBasis = ReadDoubles();
                // ReadBytes can return fewer bytes at the end of the stream, so a short read is
                // turned into an error.
                int sample = Count(); if (sample > 0) { p.ImageData = Reader.ReadBytes(sample); if (p.ImageData.Length != sample) throw new EndOfStreamException(); }
                int contours = Count(); for (int i = 0; i < contours; i++) p.Loops.Add(Points());
                p.HatchPattern = ReadString(); p.ParentIndex = Reader.ReadInt32(); p.IsMText = Reader.ReadBoolean(); p.GradientName = ReadString();
                int offsets = Reader.ReadInt32();
                if (offsets >= 0) { if (offsets > 1000000) throw new InvalidDataException(); p.GradientColors = new int[offsets]; for (int i = 0; i < offsets; i++) p.GradientColors[i] = Reader.ReadInt32(); }
                p.GradientAngle = Reader.ReadDouble(); p.GradientShift = Reader.ReadDouble();
                int arcs = Count(); for (int i = 0; i < arcs; i++) p.PatternLines.Add(new Hatch { Origin = Point(), Direction = Point(), Offset = Point(), Dashes = ReadDoubles() });
                int labels = Reader.ReadInt32();
                if (labels >= 0) { if (labels > 100000000) throw new InvalidDataException(); p.RawCodes = new List<KeyValuePair<int, string>>(labels); for (int i = 0; i < labels; i++) p.RawCodes.Add(new KeyValuePair<int, string>(Reader.ReadInt32(), ReadString())); }
                p.ColorIndex = Reader.ReadInt32(); p.TrueColor = Reader.ReadInt32(); p.Closed = Reader.ReadBoolean(); p.BoxWidth = Reader.ReadDouble(); p.TextHeight = Reader.ReadDouble(); p.FontSubstituted = Reader.ReadBoolean();
                p.Points = Points(); p.OwnerLayers = ReadStrings().ToList();
                p.Radius = Reader.ReadDouble(); p.StartAngle = Reader.ReadDouble(); p.EndAngle = Reader.ReadDouble(); p.Rotation = Reader.ReadDouble(); p.WidthFactor = Reader.ReadDouble(); p.LineSpacing = Reader.ReadDouble();
                p.HorizontalAlignment = Reader.ReadInt32(); p.VerticalAlignment = Reader.ReadInt32(); p.Visible = Reader.ReadBoolean(); p.IsGradient = Reader.ReadBoolean();
                int pointIndex = Reader.ReadInt32();
                // A back-reference makes this primitive share the very list instance that was read
                // earlier, which restores the sharing that existed when the model was saved.
                if (pointIndex >= 0) p.Clips = pointLists[pointIndex];
                else {
                    if (~pointIndex != pointLists.Count) throw new InvalidDataException();
                    int lists = Count(); for (int i = 0; i < lists; i++) p.Clips.Add(new ClipBoundary(Points())); pointLists.Add(p.Clips);
                }
                return p;
            }
            readonly Dictionary<List<ClipBoundary>, int> pointListIndices = new Dictionary<List<ClipBoundary>, int>();
            readonly List<List<ClipBoundary>> pointLists = new List<List<ClipBoundary>>();
        }
    }
}
