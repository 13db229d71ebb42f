/*
 * Caches a parsed CadDocument as a compact binary file and reloads it only when nothing it was
 * built from has changed. Save writes a header of runtime and dependency fingerprints, then the
 * document's layouts, metadata, blocks, layers and entities, to a temporary file, moves it into
 * place and writes a SHA-256 sidecar next to it. Load checks the sidecar hash, the leading marker,
 * the runtime fingerprint, each dependency fingerprint and the stored file path, then rebuilds the
 * document in exactly the order Save wrote it, returning null on any mismatch or exception. The
 * nested StringTable holds the interning state for one save or load, so one instance must handle
 * the whole stream from start to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CyveRel
{
    public static class DisplayListArchive
    {
        /// <summary>
        /// Written as the first and the last Int32 of every archive; Load rejects the file unless
        /// both match and the second one ends the stream.
        /// </summary>
        const int Magic = 1094797078;
        /// <summary>
        /// Builds a cheap change marker for a file without reading its contents: for an existing
        /// file it is the full path, the length and the last write time in UTC ticks joined by "|",
        /// for example a 1024-byte file gives "fullpath|1024|ticks". A null or empty path gives "",
        /// and a missing or unreadable file gives "missing:" plus the path, so a file that
        /// disappears later still compares unequal.
        /// </summary>
        static string Fingerprint(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return "";
                var file = new FileInfo(path);
                return file.Exists ? file.FullName + "|" + file.Length.ToString() + "|" + file.LastWriteTimeUtc.Ticks.ToString() : "missing:" + path;
            }
            catch { return "missing:" + path; }
        }
        /// <summary>
        /// Hashes the whole archive file; Save stores the result in the ".sha256" sidecar and Load
        /// compares it as plain text before parsing anything.
        /// </summary>
        static string ComputeSha256(string path)
        {
            using (var hasher = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return Convert.ToBase64String(hasher.ComputeHash(stream));
        }
        /// <summary>
        /// Collects the external files the document's display depends on: image paths exactly as
        /// the entities hold them, plus font and big-font names resolved to paths through
        /// AATFontHelper.FindFont. Fonts that do not resolve are left out of the list.
        /// </summary>
        static string[] Dependencies(CadDocument document)
        {
            // Paths are compared case-insensitively but font file names ordinally, so two font file
            // spellings that differ only in case can still resolve to a single path entry.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fontFiles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entity in document.Entities)
            {
                if (!string.IsNullOrEmpty(entity.ImageFile)) paths.Add(entity.ImageFile);
                if (!string.IsNullOrEmpty(entity.FontFile)) fontFiles.Add(entity.FontFile);
                if (!string.IsNullOrEmpty(entity.BigFontFile)) fontFiles.Add(entity.BigFontFile);
            }
            foreach (var fontFile in fontFiles)
            {
                var fontPath = AATFontHelper.FindFont(fontFile, "");
                if (!string.IsNullOrEmpty(fontPath)) paths.Add(fontPath);
            }
            // The paths are sorted so that the dependency list, and so both the saved data and the
            // input hash, do not depend on entity or set order.
            return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Hashes a version tag, the drawing's own fingerprint, the font runtime fingerprint, the
        /// entity count, the sorted loaded layouts and each dependency's fingerprint, joined by
        /// newlines, into one Base64 SHA-256 string. Any change to one of these inputs changes the
        /// result.
        /// </summary>
        public static string ComputeInputFingerprint(CadDocument document)
        {
            var parts = new List<string> { "display-v5", Fingerprint(document.FilePath), AATFontHelper.GetRuntimeFingerprint(),
                document.Entities.Count.ToString(), string.Join("|", document.LoadedLayouts.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) };
            parts.AddRange(Dependencies(document).Select(Fingerprint));
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts))));
        }

        public static bool Save(CadDocument document, string path)
        {
            // The save is refused when any layout is not loaded. The loader rebuilds LoadedLayouts
            // from Layouts, so a mismatched pair would not survive a round trip.
            if (string.IsNullOrEmpty(path) || document.Layouts.Any(layout => !document.LoadedLayouts.Contains(layout))) return false;
            // A unique temporary name keeps a failed or concurrent write from leaving a
            // half-written file at the final path.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // GetFullPath is applied first so that a bare file name still yields a directory
                // to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var writer = new BinaryWriter(File.Create(temporaryPath)))
                {
                    // Every write below must stay in the same order and with the same types as the
                    // matching reads in Load; adding or moving a field on one side only makes
                    // every later read misaligned.
                    writer.Write(Magic);
                    var strings = new StringTable { Writer = writer };
                    strings.Write(AATFontHelper.GetRuntimeFingerprint());
                    var dependencies = Dependencies(document);
                    // Each dependency path is followed by its current fingerprint, so Load can
                    // tell whether any of those files changed after saving.
                    strings.Write(dependencies); foreach (var dependency in dependencies) strings.Write(Fingerprint(dependency));
                    strings.Write(document.Layouts); strings.Write(document.Name); strings.Write(document.CurrentSpace); strings.Write(document.FilePath);
                    writer.Write(document.WipeFrame); writer.Write(document.UnsupportedCount); strings.Write(document.Messages);
                    strings.Write(document.BlockSizes); strings.Write(document.BlockUsage);
                    // The count is written as a raw Int32 and read back through StringTable.Count,
                    // which checks its range.
                    writer.Write(document.BlockGroups.Count); foreach (var group in document.BlockGroups) strings.Write(group);
                    // Layers are written in dictionary enumeration order; Load keys them by name
                    // again, so two layers sharing a name end up as one.
                    writer.Write(document.Layers.Count); foreach (var layer in document.Layers.Values) { strings.Write(layer.Name); writer.Write(layer.ColorIndex); writer.Write(layer.TrueColorRgb); writer.Write(layer.Visible); }
                    writer.Write(document.Entities.Count);
                    foreach (var entity in document.Entities) strings.WriteEntity(entity);
                    writer.Write(Magic);
                }
                // The old archive is deleted first because File.Move fails when the target already
                // exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporaryPath, path);
                // The sidecar is written only after the move, so a crash before this point leaves
                // an archive whose hash check fails on the next load.
                File.WriteAllText(path + ".sha256", ComputeSha256(path));
                return true;
            }
            catch { return false; }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
        /// <summary>
        /// Returns null rather than throwing whenever the archive is missing, stale, corrupt or
        /// built for another drawing, so callers can treat null as a cache miss.
        /// </summary>
        public static CadDocument Load(string path, string original)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // A missing sidecar makes ReadAllText throw, which the catch below turns into
                // null.
                if (File.ReadAllText(path + ".sha256") != ComputeSha256(path)) return null;
                // Called before any fingerprint is read or compared.
                AATFontHelper.SetDrawingPath(original);
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadInt32() != Magic) return null;
                    var strings = new StringTable { Reader = reader };
                    // An archive written under a different font runtime fingerprint is rejected.
                    if (strings.ReadString() != AATFontHelper.GetRuntimeFingerprint()) return null;
                    // Each stored dependency fingerprint is compared with the file's current
                    // state, so a changed length or write time invalidates the cache.
                    var dependencies = strings.ReadStrings(); foreach (var dependency in dependencies) if (strings.ReadString() != Fingerprint(dependency)) return null;
                    var document = new CadDocument();
                    document.Layouts = strings.ReadStrings().ToList();
                    // LoadedLayouts is rebuilt from Layouts with a case-insensitive comparer,
                    // which is why Save refuses documents whose layouts are not all loaded.
                    document.LoadedLayouts = new HashSet<string>(document.Layouts, StringComparer.OrdinalIgnoreCase);
                    document.Name = strings.ReadString();
                    document.CurrentSpace = strings.ReadString();
                    // The stored file path must equal the one requested. Otherwise a cache file
                    // that was copied or renamed could load another drawing's data.
                    document.FilePath = strings.ReadString(); if (document.FilePath != original) return null;
                    document.WipeFrame = reader.ReadBoolean(); document.UnsupportedCount = reader.ReadInt32();
                    document.Messages = strings.ReadStrings().ToList();
                    document.BlockSizes = strings.ReadIndices(); document.BlockUsage = strings.ReadIndices();
                    // Each block group is a string array read with its own count.
                    int groups = strings.Count(); for (int i = 0; i < groups; i++) document.BlockGroups.Add(strings.ReadStrings());
                    int layers = strings.Count(); for (int i = 0; i < layers; i++) { var layer = new CadLayerInfo { Name = strings.ReadString(), ColorIndex = reader.ReadInt32(), TrueColorRgb = reader.ReadInt32(), Visible = reader.ReadBoolean() }; document.Layers[layer.Name] = layer; }
                    int count = strings.Count(); document.Entities = new List<CadEntity>(count);
                    for (int i = 0; i < count; i++) document.Entities.Add(strings.ReadEntity());
                    // Ids are not stored; they are renumbered from 1 in list order, so three
                    // entities get 1, 2 and 3.
                    for (int i = 0; i < count; i++) document.Entities[i].Id = i + 1;
                    // Requiring the stream to end exactly at the closing marker rejects archives
                    // with trailing bytes as well as truncated ones.
                    if (reader.ReadInt32() != Magic || reader.BaseStream.Position != reader.BaseStream.Length) return null;
                    return document;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Interns strings and clip lists within one stream: the first time a value appears it is
        /// written with the bitwise complement of its new index followed by the data, and later
        /// appearances write only the index. Because indices are handed out in write order, the
        /// reader must read values in exactly the same order to rebuild the same table.
        /// </summary>
        private sealed class StringTable
        {
            public BinaryWriter Writer;
            public BinaryReader Reader;
            /// <summary>
            /// The dictionary serves the writer and the list serves the reader; an instance uses
            /// only one side.
            /// </summary>
            readonly Dictionary<string, int> text = new Dictionary<string, int>(); readonly List<string> strings = new List<string>();
            public void Write(string s)
            {
                // Null is stored as "", so a null string reads back as an empty one.
                s = s ?? ""; int index;
                if (text.TryGetValue(s, out index)) { Writer.Write(index); return; }
                // The right side is evaluated before the entry is added, so the first new string
                // gets index 0 and is written as ~0 = -1, the second as ~1 = -2.
                Writer.Write(~text.Count); text[s] = text.Count; Writer.Write(s);
            }
            public string ReadString()
            {
                int index = Reader.ReadInt32();
                if (index >= 0) return strings[index];
                // A new string must carry exactly the next free index; for example, with two
                // strings already read the marker must be ~2 = -3, and anything else means the
                // stream is out of step.
                if (~index != strings.Count) throw new InvalidDataException();
                string s = Reader.ReadString(); strings.Add(s); return s;
            }
            public void Point(CadPoint p) { Writer.Write(p.X); Writer.Write(p.Y); }
            public CadPoint Point() { return new CadPoint(Reader.ReadDouble(), Reader.ReadDouble()); }
            public void Points(List<CadPoint> p) { Writer.Write(p.Count); foreach (CadPoint b in p) Point(b); }
            public List<CadPoint> Points() { int n = Count(); List<CadPoint> v = new List<CadPoint>(n); for (int i = 0; i < n; i++) v.Add(Point()); return v; }
            /// <summary>
            /// Rejects negative counts and counts above 100,000,000 with InvalidDataException,
            /// which Load turns into null, so a corrupt length cannot trigger a huge allocation.
            /// </summary>
            public int Count() { int n = Reader.ReadInt32(); if (n < 0 || n > 100000000) throw new InvalidDataException(); return n; }
            public void Write(IEnumerable<string> s) { string[] a = s.ToArray(); Writer.Write(a.Length); foreach (string x in a) Write(x); }
            public string[] ReadStrings() { string[] a = new string[Count()]; for (int i = 0; i < a.Length; i++) a[i] = ReadString(); return a; }
            /// <summary>
            /// A length of -1 marks a null array, which keeps null distinct from an empty one.
            /// </summary>
            public void Write(double[] a) { Writer.Write(a == null ? -1 : a.Length); if (a != null) foreach (double v in a) Writer.Write(v); }
            /// <summary>
            /// -1 is checked before the range test because it is the null marker, not a corrupt
            /// count.
            /// </summary>
            public double[] ReadDoubles() { int n = Reader.ReadInt32(); if (n == -1) return null; if (n < 0 || n > 100000000) throw new InvalidDataException(); var a = new double[n]; for (int i = 0; i < n; i++) a[i] = Reader.ReadDouble(); return a; }
            /// <summary>
            /// Pairs are written in the dictionary's enumeration order; the keys go through the
            /// string table.
            /// </summary>
            public void Write(Dictionary<string, int> d) { Writer.Write(d.Count); foreach (var kv in d) { Write(kv.Key); Writer.Write(kv.Value); } }
            public Dictionary<string, int> ReadIndices() { int n = Count(); var d = new Dictionary<string, int>();
                for (int i = 0; i < n; i++) d[ReadString()] = Reader.ReadInt32(); return d; }
            /// <summary>
            /// The field order here must match ReadEntity exactly.
            /// </summary>
            public void WriteEntity(CadEntity e)
            {
                Writer.Write(e.HatchStyle); Write(e.Text); Write(e.EntityType); Write(e.LayoutName); Write(e.TextStyle); Write(e.FontName);
                Write(e.ImageFile); Write(e.Layer); Write(e.FontFile); Write(e.BigFontFile); Writer.Write(e.Fit); Write(e.TextBasis);
                // Null and empty image data are both written as 0, and both read back as null.
                Writer.Write(e.ImageData == null ? 0 : e.ImageData.Length); if (e.ImageData != null) Writer.Write(e.ImageData);
                Writer.Write(e.Loops.Count); foreach (var loop in e.Loops) Points(loop);
                Write(e.HatchPattern); Writer.Write(e.ParentIndex); Writer.Write(e.IsMText); Write(e.GradientName);
                // Here -1 again marks null, unlike the image data above.
                Writer.Write(e.GradientColors == null ? -1 : e.GradientColors.Length); if (e.GradientColors != null) foreach (var color in e.GradientColors) Writer.Write(color);
                Writer.Write(e.GradientAngle); Writer.Write(e.GradientShift);
                Writer.Write(e.PatternLines.Count); foreach (var line in e.PatternLines) { Point(line.Origin); Point(line.Direction); Point(line.Offset); Write(line.Dashes); }
                // -1 marks a null code list, so an empty list and a null list round-trip as
                // different values.
                Writer.Write(e.RawCodes == null ? -1 : e.RawCodes.Count); if (e.RawCodes != null) foreach (var code in e.RawCodes) { Writer.Write(code.Key); Write(code.Value); }
                Writer.Write(e.ColorIndex); Writer.Write(e.TrueColor); Writer.Write(e.Closed); Writer.Write(e.BoxWidth); Writer.Write(e.TextHeight); Writer.Write(e.FontSubstituted);
                Points(e.Points); Write(e.OwnerLayers);
                Writer.Write(e.Radius); Writer.Write(e.StartAngle); Writer.Write(e.EndAngle); Writer.Write(e.Rotation); Writer.Write(e.WidthFactor); Writer.Write(e.LineSpacing);
                Writer.Write(e.HorizontalAlignment); Writer.Write(e.VerticalAlignment); Writer.Write(e.Visible); Writer.Write(e.IsGradient);
                int clipIndex;
                // A list already written for an earlier entity is written only as its index, and
                // the method ends here.
                if (clipListIndices.TryGetValue(e.Clips, out clipIndex)) { Writer.Write(clipIndex); return; }
                // Clip lists are shared by reference identity, not by content, because the
                // dictionary uses the default comparer for List. Entities holding the same list
                // instance write it once, and later entities refer back to it by index. The
                // negative-index scheme is the same as the one used for strings.
                Writer.Write(~clipListIndices.Count); clipListIndices[e.Clips] = clipListIndices.Count;
                Writer.Write(e.Clips.Count); foreach (var clip in e.Clips) Points(clip.Points);
            }
            public CadEntity ReadEntity()
            {
                var e = new CadEntity(); e.HatchStyle = Reader.ReadInt32(); e.Text = ReadString(); e.EntityType = ReadString(); e.LayoutName = ReadString(); e.TextStyle = ReadString(); e.FontName = ReadString();
                e.ImageFile = ReadString(); e.Layer = ReadString(); e.FontFile = ReadString(); e.BigFontFile = ReadString(); e.Fit = Reader.ReadBoolean(); e.TextBasis = ReadDoubles();
                // A length of 0 leaves ImageData null, and a short read at the end of the stream
                // is turned into an exception rather than accepted as truncated data.
                int imageLength = Count(); if (imageLength > 0) { e.ImageData = Reader.ReadBytes(imageLength); if (e.ImageData.Length != imageLength) throw new EndOfStreamException(); }
                int loops = Count(); for (int i = 0; i < loops; i++) e.Loops.Add(Points());
                e.HatchPattern = ReadString(); e.ParentIndex = Reader.ReadInt32(); e.IsMText = Reader.ReadBoolean(); e.GradientName = ReadString();
                int colors = Reader.ReadInt32();
                // Any negative count leaves GradientColors null, and counts above 1,000,000 are
                // rejected as corrupt.
                if (colors >= 0) { if (colors > 1000000) throw new InvalidDataException(); e.GradientColors = new int[colors]; for (int i = 0; i < colors; i++) e.GradientColors[i] = Reader.ReadInt32(); }
                e.GradientAngle = Reader.ReadDouble(); e.GradientShift = Reader.ReadDouble();
                int lines = Count(); for (int i = 0; i < lines; i++) e.PatternLines.Add(new Hatch { Origin = Point(), Direction = Point(), Offset = Point(), Dashes = ReadDoubles() });
                int codes = Reader.ReadInt32();
                // Any negative count leaves RawCodes null, matching the -1 written for a null
                // list.
                if (codes >= 0) { if (codes > 100000000) throw new InvalidDataException(); e.RawCodes = new List<KeyValuePair<int, string>>(codes); for (int i = 0; i < codes; i++) e.RawCodes.Add(new KeyValuePair<int, string>(Reader.ReadInt32(), ReadString())); }
                e.ColorIndex = Reader.ReadInt32(); e.TrueColor = Reader.ReadInt32(); e.Closed = Reader.ReadBoolean(); e.BoxWidth = Reader.ReadDouble(); e.TextHeight = Reader.ReadDouble(); e.FontSubstituted = Reader.ReadBoolean();
                e.Points = Points(); e.OwnerLayers = ReadStrings().ToList();
                e.Radius = Reader.ReadDouble(); e.StartAngle = Reader.ReadDouble(); e.EndAngle = Reader.ReadDouble(); e.Rotation = Reader.ReadDouble(); e.WidthFactor = Reader.ReadDouble(); e.LineSpacing = Reader.ReadDouble();
                e.HorizontalAlignment = Reader.ReadInt32(); e.VerticalAlignment = Reader.ReadInt32(); e.Visible = Reader.ReadBoolean(); e.IsGradient = Reader.ReadBoolean();
                int clipIndex = Reader.ReadInt32();
                // A back-reference makes this entity share the very list instance that was read
                // earlier, which restores the sharing that existed when the document was saved.
                if (clipIndex >= 0) e.Clips = clipLists[clipIndex];
                else {
                    // As with strings, a newly written clip list must carry the next free index.
                    if (~clipIndex != clipLists.Count) throw new InvalidDataException();
                    // The list is recorded after it is filled, so later entities that refer back
                    // get the complete list.
                    int clips = Count(); for (int i = 0; i < clips; i++) e.Clips.Add(new ClipBoundary(Points())); clipLists.Add(e.Clips);
                }
                return e;
            }
            /// <summary>
            /// Keyed by the list instance, which lets the writer recognise reuse without comparing
            /// contents.
            /// </summary>
            readonly Dictionary<List<ClipBoundary>, int> clipListIndices = new Dictionary<List<ClipBoundary>, int>();
            /// <summary>
            /// Indexed by the order in which lists first appear in the stream, mirroring the
            /// writer's dictionary values.
            /// </summary>
            readonly List<List<ClipBoundary>> clipLists = new List<List<ClipBoundary>>();
        }
    }
}
