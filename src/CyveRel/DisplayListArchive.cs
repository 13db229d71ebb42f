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
        static string[] Dependencies(DisplayListModel model)
        {
            // Paths are compared case-insensitively but symbol names ordinally, so two symbol
            // spellings that differ only in case can still resolve to a single path entry.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var symbols = new HashSet<string>(StringComparer.Ordinal);
            foreach (var primitive in model.Primitives)
            {
                if (!string.IsNullOrEmpty(primitive.SourcePath)) paths.Add(primitive.SourcePath);
                if (!string.IsNullOrEmpty(primitive.SymbolFile)) symbols.Add(primitive.SymbolFile);
                if (!string.IsNullOrEmpty(primitive.ObjectSymbolFile)) symbols.Add(primitive.ObjectSymbolFile);
            }
            foreach (var symbolPath in symbols)
            {
                var componentPath = ComponentLibrary.GetComponentPath(symbolPath);
                if (!string.IsNullOrEmpty(componentPath)) paths.Add(componentPath);
            }
            // The paths are sorted so that the dependency list, and so both the saved data and the
            // input hash, do not depend on primitive or set order.
            return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public static string ComputeInputFingerprint(DisplayListModel model)
        {
            // The leading tag is hashed in with the inputs, so changing it invalidates every input
            // fingerprint computed before the change.
            var parts = new List<string> { "display-v5", Fingerprint(model.FormatPath), ComponentLibrary.GetRuntimeFingerprint(),
                model.Primitives.Count.ToString(), string.Join("|", model.OpenedOptionSet.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) };
            parts.AddRange(Dependencies(model).Select(Fingerprint));
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts))));
        }

        public static bool Save(DisplayListModel model, string path)
        {
            // The save is refused when any opened option is missing from the option set. The
            // loader rebuilds the set from the opened options, so a mismatched pair would not
            // survive a round trip.
            if (string.IsNullOrEmpty(path) || model.OpenedOptions.Any(option => !model.OpenedOptionSet.Contains(option))) return false;
            // The file is written under a unique temporary name and then moved into place, so a
            // failed write never leaves a half-written file at the target path.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var writer = new BinaryWriter(File.Create(temporaryPath)))
                {
                    writer.Write(Magic);
                    var strings = new StringTable { Writer = writer };
                    strings.Write(ComponentLibrary.GetRuntimeFingerprint());
                    var dependencies = Dependencies(model);
                    // Each dependency fingerprint follows the list in the same order, and Load
                    // compares them pairwise against the files as they are now.
                    strings.Write(dependencies); foreach (var dependency in dependencies) strings.Write(Fingerprint(dependency));
                    strings.Write(model.OpenedOptions); strings.Write(model.FullFormatPath); strings.Write(model.VariantOption); strings.Write(model.FormatPath);
                    writer.Write(model.HasCenter); writer.Write(model.CenterKind); strings.Write(model.IncludedOptions);
                    strings.Write(model.BaseDataOffsets); strings.Write(model.SelectedDataOffsets);
                    writer.Write(model.RawGeometryRuns.Count); foreach (var run in model.RawGeometryRuns) strings.Write(run);
                    writer.Write(model.AuthorityPoses.Count); foreach (var pose in model.AuthorityPoses.Values) { strings.Write(pose.VariantOption); writer.Write(pose.AuthorityRow); writer.Write(pose.AuthorityColumn); writer.Write(pose.AuthorityAccepted); }
                    writer.Write(model.Primitives.Count);
                    foreach (var p in model.Primitives) strings.WritePrimitive(p);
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
        public static DisplayListModel Load(string path, string original)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // A checksum file that is missing, or that does not match, makes ReadAllText throw
                // or the comparison fail. Either way the load returns null.
                if (File.ReadAllText(path + ".sha256") != ComputeSha256(path)) return null;
                ComponentLibrary.PreflightLogicalSource(original);
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadInt32() != Magic) return null;
                    var strings = new StringTable { Reader = reader };
                    if (strings.ReadString() != ComponentLibrary.GetRuntimeFingerprint()) return null;
                    var dependencies = strings.ReadStrings(); foreach (var dependency in dependencies) if (strings.ReadString() != Fingerprint(dependency)) return null;
                    var model = new DisplayListModel();
                    model.OpenedOptions = strings.ReadStrings().ToList();
                    model.OpenedOptionSet = new HashSet<string>(model.OpenedOptions, StringComparer.OrdinalIgnoreCase);
                    model.FullFormatPath = strings.ReadString();
                    model.VariantOption = strings.ReadString();
                    // The stored format path must equal the one requested. Otherwise a cache file
                    // that was copied or renamed could load another drawing's data.
                    model.FormatPath = strings.ReadString(); if (model.FormatPath != original) return null;
                    model.HasCenter = reader.ReadBoolean(); model.CenterKind = reader.ReadInt32();
                    model.IncludedOptions = strings.ReadStrings().ToList();
                    model.BaseDataOffsets = strings.ReadIndices(); model.SelectedDataOffsets = strings.ReadIndices();
                    int runs = strings.Count(); for (int i = 0; i < runs; i++) model.RawGeometryRuns.Add(strings.ReadStrings());
                    int poses = strings.Count(); for (int i = 0; i < poses; i++) { var pose = new AuthorityPose { VariantOption = strings.ReadString(), AuthorityRow = reader.ReadInt32(), AuthorityColumn = reader.ReadInt32(), AuthorityAccepted = reader.ReadBoolean() }; model.AuthorityPoses[pose.VariantOption] = pose; }
                    int count = strings.Count(); model.Primitives = new List<DisplayPrimitive>(count);
                    for (int i = 0; i < count; i++) model.Primitives.Add(strings.ReadPrimitive());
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
            public void Point(DisplayPoint p) { Writer.Write(p.X); Writer.Write(p.Y); }
            public DisplayPoint Point() { return new DisplayPoint(Reader.ReadDouble(), Reader.ReadDouble()); }
            public void Points(List<DisplayPoint> p) { Writer.Write(p.Count); foreach (DisplayPoint b in p) Point(b); }
            public List<DisplayPoint> Points() { int n = Count(); List<DisplayPoint> v = new List<DisplayPoint>(n); for (int i = 0; i < n; i++) v.Add(Point()); return v; }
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
            public void WritePrimitive(DisplayPrimitive p)
            {
                Writer.Write(p.Kind); Write(p.Label); Write(p.FaceKey); Write(p.SegmentInstance); Write(p.TransformKey); Write(p.ComponentName);
                Write(p.SourcePath); Write(p.LayerName); Write(p.SymbolFile); Write(p.ObjectSymbolFile); Writer.Write(p.MirrorY); Write(p.Transform);
                // A null sample and an empty sample are both written as 0, and both read back as
                // null.
                Writer.Write(p.Sample == null ? 0 : p.Sample.Length); if (p.Sample != null) Writer.Write(p.Sample);
                Writer.Write(p.Contours.Count); foreach (var contour in p.Contours) Points(contour);
                Write(p.ObjectKind); Writer.Write(p.BaseDataIndex); Writer.Write(p.IsReference); Write(p.ReferenceName);
                // Here -1 again marks null, unlike the sample field above.
                Writer.Write(p.ReferenceStubOffsets == null ? -1 : p.ReferenceStubOffsets.Length); if (p.ReferenceStubOffsets != null) foreach (var offset in p.ReferenceStubOffsets) Writer.Write(offset);
                Writer.Write(p.OriginX); Writer.Write(p.OriginY);
                Writer.Write(p.Arcs.Count); foreach (var arc in p.Arcs) { Point(arc.Start); Point(arc.Middle); Point(arc.End); Write(arc.Parameters); }
                Writer.Write(p.IndexedLabels == null ? -1 : p.IndexedLabels.Count); if (p.IndexedLabels != null) foreach (var label in p.IndexedLabels) { Writer.Write(label.Key); Write(label.Value); }
                Writer.Write(p.ValueIndex); Writer.Write(p.LineIndex); Writer.Write(p.IsHole); Writer.Write(p.BaseWidth); Writer.Write(p.BaseHeight); Writer.Write(p.SelectionOnly);
                Points(p.Points); Write(p.Tags);
                Writer.Write(p.M11); Writer.Write(p.M12); Writer.Write(p.M21); Writer.Write(p.M22); Writer.Write(p.Dx); Writer.Write(p.Dy);
                Writer.Write(p.AuthorityRow); Writer.Write(p.AuthorityColumn); Writer.Write(p.AuthorityAcceptanceSeen); Writer.Write(p.AuthorityAccepted);
                int pointIndex;
                if (pointListIndices.TryGetValue(p.PointSources, out pointIndex)) { Writer.Write(pointIndex); return; }
                // Point-source lists are shared by reference identity, not by content, because the
                // dictionary uses the default comparer for List. Primitives holding the same list
                // instance write it once, and later primitives refer back to it by index. The
                // negative-index scheme is the same as the one used for strings.
                Writer.Write(~pointListIndices.Count); pointListIndices[p.PointSources] = pointListIndices.Count;
                Writer.Write(p.PointSources.Count); foreach (var source in p.PointSources) Points(source.Points);
            }
            public DisplayPrimitive ReadPrimitive()
            {
                var p = new DisplayPrimitive(); p.Kind = Reader.ReadInt32(); p.Label = ReadString(); p.FaceKey = ReadString(); p.SegmentInstance = ReadString(); p.TransformKey = ReadString(); p.ComponentName = ReadString();
                p.SourcePath = ReadString(); p.LayerName = ReadString(); p.SymbolFile = ReadString(); p.ObjectSymbolFile = ReadString(); p.MirrorY = Reader.ReadBoolean(); p.Transform = ReadDoubles();
                // ReadBytes can return fewer bytes at the end of the stream, so a short read is
                // turned into an error.
                int sample = Count(); if (sample > 0) { p.Sample = Reader.ReadBytes(sample); if (p.Sample.Length != sample) throw new EndOfStreamException(); }
                int contours = Count(); for (int i = 0; i < contours; i++) p.Contours.Add(Points());
                p.ObjectKind = ReadString(); p.BaseDataIndex = Reader.ReadInt32(); p.IsReference = Reader.ReadBoolean(); p.ReferenceName = ReadString();
                int offsets = Reader.ReadInt32();
                if (offsets >= 0) { if (offsets > 1000000) throw new InvalidDataException(); p.ReferenceStubOffsets = new int[offsets]; for (int i = 0; i < offsets; i++) p.ReferenceStubOffsets[i] = Reader.ReadInt32(); }
                p.OriginX = Reader.ReadDouble(); p.OriginY = Reader.ReadDouble();
                int arcs = Count(); for (int i = 0; i < arcs; i++) p.Arcs.Add(new DisplayArc { Start = Point(), Middle = Point(), End = Point(), Parameters = ReadDoubles() });
                int labels = Reader.ReadInt32();
                if (labels >= 0) { if (labels > 100000000) throw new InvalidDataException(); p.IndexedLabels = new List<KeyValuePair<int, string>>(labels); for (int i = 0; i < labels; i++) p.IndexedLabels.Add(new KeyValuePair<int, string>(Reader.ReadInt32(), ReadString())); }
                p.ValueIndex = Reader.ReadInt32(); p.LineIndex = Reader.ReadInt32(); p.IsHole = Reader.ReadBoolean(); p.BaseWidth = Reader.ReadDouble(); p.BaseHeight = Reader.ReadDouble(); p.SelectionOnly = Reader.ReadBoolean();
                p.Points = Points(); p.Tags = ReadStrings().ToList();
                p.M11 = Reader.ReadDouble(); p.M12 = Reader.ReadDouble(); p.M21 = Reader.ReadDouble(); p.M22 = Reader.ReadDouble(); p.Dx = Reader.ReadDouble(); p.Dy = Reader.ReadDouble();
                p.AuthorityRow = Reader.ReadInt32(); p.AuthorityColumn = Reader.ReadInt32(); p.AuthorityAcceptanceSeen = Reader.ReadBoolean(); p.AuthorityAccepted = Reader.ReadBoolean();
                int pointIndex = Reader.ReadInt32();
                // A back-reference makes this primitive share the very list instance that was read
                // earlier, which restores the sharing that existed when the model was saved.
                if (pointIndex >= 0) p.PointSources = pointLists[pointIndex];
                else {
                    if (~pointIndex != pointLists.Count) throw new InvalidDataException();
                    int lists = Count(); for (int i = 0; i < lists; i++) p.PointSources.Add(new DisplayPointSource(Points())); pointLists.Add(p.PointSources);
                }
                return p;
            }
            readonly Dictionary<List<DisplayPointSource>, int> pointListIndices = new Dictionary<List<DisplayPointSource>, int>();
            readonly List<List<DisplayPointSource>> pointLists = new List<List<DisplayPointSource>>();
        }
    }
}
