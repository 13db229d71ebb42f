/*
 * Converts a text DXF file into a CadDocument of flat, already-placed CadEntity shapes. load reads
 * the file into named sections of Records, trying strict UTF-8 first and code page 936 second. It
 * then fills a Collector with lookup tables from TABLES, BLOCKS and OBJECTS (styles, dimension
 * styles, handles, block definitions, image paths, layers) and groups POLYLINE vertices.
 * Collector.collectAll walks ENTITIES: model space first, then each paper layout, either at once
 * or later through LayoutLoader. collect recurses through INSERT and DIMENSION blocks while
 * composing Tr affine transforms, builds one untransformed prototype per Record, and clones and
 * transforms it for each placement. Most per-entity problems become deduplicated messages and an
 * UnsupportedCount, while file-level problems throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRel {
    /// <summary>
    /// Stateless entry point; every piece of state for one import lives in the Collector created
    /// inside load, so separate loads share only the static font caches in Collector.
    /// </summary>
    public static class DxfImporter {
        /// <summary>
        /// Every numeric group value goes through here. NaN, infinities and magnitudes above 1e100
        /// are rejected like unparsable text, so later geometry works with finite, bounded numbers.
        /// fill and sat catch InvalidDataException and turn it into a warning for that one entity;
        /// other callers let it propagate out of load.
        /// </summary>
        private static double parseNumber(string value) {
            double number;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e100) {
                throw new InvalidDataException("DXF 数值无效：" + value);
            }
            return number;
        }

        /// <summary>
        /// First replaces the %%d, %%p and %%c control codes (either case) with the degree,
        /// plus-minus and diameter signs, then turns \U+XXXX escapes into the single UTF-16
        /// character with that hex code. Example: "R%%c5" becomes "RØ5".
        /// </summary>
        private static string sanitize(string str) {
            str = str.Replace("%%d", "°").Replace("%%D", "°").Replace("%%p", "±").Replace("%%P", "±")
                   .Replace("%%c", "Ø").Replace("%%C", "Ø");
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < str.Length; i++) {
                int code;
                // A match needs the backslash, 'U', '+' and four hex digits at positions i+3 to
                // i+6. Adding 6 to i, plus the loop's own increment, resumes right after the last
                // digit. Anything that fails the test is copied unchanged.
                if (i + 6 < str.Length && str[i] == '\\' && str[i + 1] == 'U' && str[i + 2] == '+' && int.TryParse(str.Substring(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) {
                    b.Append((char)code); i += 6;
                } else {
                    b.Append(str[i]);
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Appends the points strictly between from and to on the arc that a polyline bulge
        /// describes (bulge = tan of a quarter of the included angle). The endpoints are left to
        /// the caller, so a zero bulge or a zero-length chord adds nothing and the segment stays
        /// straight. Example: from (0,0) to (2,0) with bulge 1 gives theta = pi, centre (1,0),
        /// radius 1 and start angle pi. The angle then rises to 2*pi, so the points pass (1,-1): a
        /// positive bulge runs counterclockwise.
        /// </summary>
        private static void addBulge(List<CadPoint> output, CadPoint from, CadPoint to, double bulge) {
            if (Math.Abs(bulge) < 1e-12) {
                return;
            }
            if (CadEntity.Distance(from, to) < 1e-12) {
                return;
            }
            // midx and midy are the arc centre: the chord midpoint moved along the chord's left
            // normal by (1 - b*b) / (4b) times the chord vector's length. A negative bulge flips
            // the side.
            double theta = 4 * Math.Atan(bulge), midx = (from.X + to.X) / 2 - (to.Y - from.Y) * (1 - bulge * bulge) / (4 * bulge),
                midy = (from.Y + to.Y) / 2 + (to.X - from.X) * (1 - bulge * bulge) / (4 * bulge);
            double radius = CadEntity.Distance(new CadPoint(midx, midy), from), start = Math.Atan2(from.Y - midy, from.X - midx);
            // One step for every 2 degrees of sweep, with at least 2 steps. The loop stops at
            // steps-1, so a half circle (90 steps) adds 89 inner points.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) * 90 / Math.PI));
            for (int i = 1; i < steps; i++) {
                double t = start + theta * i / steps;
                output.Add(new CadPoint(midx + radius * Math.Cos(t), midy + radius * Math.Sin(t)));
            }
        }

        /// <summary>
        /// Uses the same path for reading the file and for naming the document.
        /// </summary>
        public static CadDocument load(string path) {
            return load(path, path);
        }

        /// <summary>
        /// path is the file that gets read; originalPath supplies the document name, FilePath
        /// (against which relative IMAGE files are resolved) and the path handed to AATFontHelper.
        /// </summary>
        public static CadDocument load(string path, string originalPath) {
            return load(path, originalPath, false);
        }

        /// <summary>
        /// The steps run in a fixed order. Sections are read first, then tables fill the Collector
        /// (styles before any text is built, handles before owners are resolved), then blocks are
        /// split and grouped, and only then are entities collected. lazySpaces is passed through to
        /// collectAll to defer paper layouts.
        /// </summary>
        public static CadDocument load(string path, string originalPath, bool lazySpaces) {
            // Called before anything is parsed, so it comes ahead of every AATFontHelper font
            // lookup made while text entities are normalized.
            AATFontHelper.SetDrawingPath(originalPath);
            Dictionary<string, List<Record>> sections;
            // The UTF8Encoding is built with throwOnInvalidBytes set, so one invalid byte anywhere
            // raises DecoderFallbackException and the whole file is read again as code page 936
            // (GBK). Nothing from the first attempt is kept.
            try {
                sections = readSections(path, new UTF8Encoding(false, true));
            } catch (DecoderFallbackException) {
                sections = readSections(path, Encoding.GetEncoding(936));
            }
            // Section names are compared case-insensitively. A file without ENTITIES fails here,
            // before any table is processed.
            if (!sections.ContainsKey("ENTITIES")) {
                throw new InvalidDataException(UiText.MissingEntities);
            }
            CadDocument data = new CadDocument { Name = Path.GetFileNameWithoutExtension(originalPath), FilePath = originalPath };
            Collector collector = new Collector { data = data };
            List<Record> records;
            if (sections.TryGetValue("TABLES", out records)) {
                // Styles are registered before any entity is normalized; applyStyle looks fonts up
                // in styleFonts and otherwise reports the style as missing.
                foreach (Record style in records.Where(r => r.type == "STYLE")) {
                    collector.addStyle(style);
                }
            }
            if (sections.TryGetValue("TABLES", out records)) {
                foreach (Record dimStyle in records.Where(r => r.type == "DIMSTYLE")) {
                    // Keyed by the style name in group 2, case-insensitively. A later DIMSTYLE
                    // with the same name replaces an earlier one. leaderSub reads these for arrow
                    // size and arrow block.
                    collector.dimStyles[dimStyle.s(2, "Standard")] = dimStyle;
                }
            }
            // Every table record with a handle (group 5) becomes findable by handle for owner
            // chains, viewport frozen layers and layout lookups. BLOCK_RECORD handles are also
            // mapped to block names so a DIMSTYLE arrow handle can be turned into a block name.
            if (sections.TryGetValue("TABLES", out records)) {
                foreach (Record table in records) {
                    string handle = table.s(5, "");
                    if (handle != "") {
                        collector.entitiesByHandle[handle] = table;
                    }
                    if (table.type == "BLOCK_RECORD" && handle != "") {
                        collector.blockNames[handle] = table.s(2, "");
                    }
                }
            }
            // ENTITIES and OBJECTS go into the same handle map after TABLES. When two records
            // share a handle, OBJECTS wins over ENTITIES, which wins over TABLES.
            if (sections.TryGetValue("ENTITIES", out records)) {
                foreach (Record entity in records) {
                    string handle = entity.s(5, "");
                    if (handle != "") {
                        collector.entitiesByHandle[handle] = entity;
                    }
                }
            }
            if (sections.TryGetValue("OBJECTS", out records)) {
                // Maps an IMAGEDEF's handle to its file name in group 1; IMAGE entities find their
                // file through their group 340 handle.
                foreach (Record imageDef in records.Where(r => r.type == "IMAGEDEF")) {
                    collector.images[imageDef.s(5, "")] = imageDef.s(1, "");
                }
            }
            if (sections.TryGetValue("OBJECTS", out records)) {
                foreach (Record item in records) {
                    string handle = item.s(5, "");
                    if (handle != "") {
                        collector.entitiesByHandle[handle] = item;
                    }
                }
            }
            if (sections.TryGetValue("OBJECTS", out records)) {
                // When several WIPEOUTVARIABLES objects exist, the last one decides WipeFrame; a
                // nonzero group 70 turns it on.
                foreach (Record variables in records.Where(r => r.type == "WIPEOUTVARIABLES")) {
                    data.WipeFrame = variables.num(70, 0) != 0;
                }
            }
            if (sections.TryGetValue("TABLES", out records)) {
                // A negative color in group 62 marks the layer as off, so the sign is removed for
                // ColorIndex and used for visibility. Bit 1 of group 70 also hides the layer.
                // Example: 62 = -3 and 70 = 0 give ColorIndex 3 with Visible false. A repeated
                // layer name replaces the earlier entry.
                foreach (Record layerRecord in records.Where(r => r.type == "LAYER")) {
                    string name = layerRecord.s(2, "0");
                    data.Layers[name] = new CadLayerInfo {
                        Name = name,
                        ColorIndex = Math.Abs(layerRecord.num(62, 7)),
                        TrueColorRgb = layerRecord.num(420, -1),
                        Visible = layerRecord.num(62, 7) >= 0 && (layerRecord.num(70, 0) & 1) == 0
                    };
                }
            }
            // Records between a BLOCK and its ENDBLK are added to that block, and records outside
            // any block are dropped. The base point comes from the BLOCK header's 10/20. A
            // repeated block name, compared case-insensitively, replaces the earlier definition.
            if (sections.TryGetValue("BLOCKS", out records)) {
                Block block = null;
                foreach (Record item in records) {
                    if (item.type == "BLOCK") {
                        block = new Block { basePoint = item.point(10) };
                        collector.blocks[item.s(2, "")] = block;
                    } else if (item.type == "ENDBLK") {
                        block = null;
                    } else if (block != null) {
                        block.records.Add(item);
                    }
                }
                // POLYLINE vertices have to be grouped before BlockSizes is taken, so the counts
                // leave out VERTEX and SEQEND records.
                foreach (Block defined in collector.blocks.Values) {
                    groupPolylines(defined.records);
                }
                foreach (KeyValuePair<string, Block> entry in collector.blocks) {
                    data.BlockSizes[entry.Key] = entry.Value.records.Count;
                }
            }
            // ENTITIES is grouped the same way as block contents, so collect sees each POLYLINE
            // with its vertices in subs and never sees the VERTEX or SEQEND records.
            records = sections["ENTITIES"];
            groupPolylines(records);
            collector.collectAll(records, lazySpaces);
            // An import that yields nothing fails with the collected messages joined by a
            // full-width semicolon, so the error explains what was skipped.
            if (data.Entities.Count == 0) {
                throw new InvalidDataException(UiText.NoEntities + string.Join("；", data.Messages.ToArray()));
            }
            return data;
        }

        /// <summary>
        /// Parses the alternating group-code and value lines. A record starts at each code 0 inside
        /// a section and collects the pairs that follow. Pairs outside a section or before the
        /// first record are dropped, and a repeated section name appends to the same list.
        /// </summary>
        private static Dictionary<string, List<Record>> readSections(string path, Encoding encoding) {
            Dictionary<string, List<Record>> sections = new Dictionary<string, List<Record>>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            Record current = null;
            bool expectName = false;
            long line = 0;
            // The reader also detects byte-order marks, so a BOM decides the encoding ahead of the
            // one passed in.
            using (StreamReader reader = new StreamReader(path, encoding, true, 65536)) {
                string codeLine;
                while ((codeLine = reader.ReadLine()) != null) {
                    line++;
                    if (line == 1 && codeLine.StartsWith("AutoCAD Binary DXF")) {
                        throw new NotSupportedException(UiText.BinaryDxf);
                    }
                    // A blank final line ends the read cleanly instead of being taken as a group
                    // code without a value.
                    if (string.IsNullOrWhiteSpace(codeLine) && reader.EndOfStream) {
                        break;
                    }
                    int code;
                    string value = reader.ReadLine();
                    line++;
                    // A U+FEFF left at the start of the code line is stripped before the integer
                    // parse. Since line already counts the value line, the error reports line - 1,
                    // the line of the group code.
                    if (value == null || !int.TryParse(codeLine.TrimStart('\uFEFF').Trim(), out code)) {
                        throw new InvalidDataException("DXF 组码无效（第 " + (line - 1).ToString() + " 行）。");
                    }
                    // Codes 1 and 3 hold text content, so their leading and trailing spaces are
                    // kept; every other value is trimmed.
                    if (code != 1 && code != 3) {
                        value = value.Trim();
                    }
                    // After 0/SECTION the very next pair must be code 2 with the section name;
                    // anything else is a malformed file.
                    if (expectName) {
                        if (code != 2) {
                            throw new InvalidDataException(UiText.BadSection);
                        }
                        section = value;
                        expectName = false;
                        if (!sections.ContainsKey(section)) {
                            sections[section] = new List<Record>();
                        }
                    } else if (code == 0) {
                        // Every code 0, including SECTION and ENDSEC, closes the current record,
                        // so later pairs cannot leak into it.
                        current = null;
                        if (value == "SECTION") {
                            expectName = true;
                        } else if (value == "ENDSEC") {
                            section = "";
                        } else if (section != "") {
                            current = new Record { type = value };
                            sections[section].Add(current);
                        }
                    } else if (current != null) {
                        current.values.Add(new Pair { c = code, v = value });
                    }
                }
            }
            // A file ending right after 0/SECTION, with no name pair, is rejected the same way.
            if (expectName) {
                throw new InvalidDataException(UiText.BadSection);
            }
            return sections;
        }

        /// <summary>
        /// Compacts the list in place. write never passes i, so each kept record is copied to a
        /// slot that has already been read. VERTEX records right after a POLYLINE move into its
        /// subs, and one following SEQEND is dropped. Example: [POLYLINE, VERTEX, VERTEX, SEQEND,
        /// LINE] becomes [POLYLINE with two subs, LINE]; write ends at 2 and the last three slots
        /// are removed.
        /// </summary>
        private static void groupPolylines(List<Record> records) {
            int write = 0;
            for (int i = 0; i < records.Count; i++) {
                Record record = records[i];
                records[write++] = record;
                if (record.type != "POLYLINE") {
                    continue;
                }
                while (i + 1 < records.Count && records[i + 1].type == "VERTEX") {
                    record.subs.Add(records[++i]);
                }
                if (i + 1 < records.Count && records[i + 1].type == "SEQEND") {
                    i++;
                }
            }
            if (write < records.Count) {
                records.RemoveRange(write, records.Count - write);
            }
        }

        /// <summary>
        /// Reduces MTEXT markup to plain text, then runs sanitize. Braces are dropped, \P and \X
        /// become newlines, \~ a space, and escaped \\ \{ \} are kept literally. \S stacks become
        /// "a/b", codes with a ';' argument are skipped, l/o/k toggles vanish and any other escaped
        /// character is kept. An argument code with no ';' ends the output there. Example:
        /// "{\fArial|b0;Ø\S1^2;}\Pnext" becomes "Ø1/2" and "next" on two lines.
        /// </summary>
        private static string mtextToPlain(string value) {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (c == '{' || c == '}') {
                    continue;
                }
                if (c != '\\') {
                    b.Append(c);
                    continue;
                }
                if (++i >= value.Length) {
                    break;
                }
                c = value[i];
                if (c == 'P' || c == 'X') {
                    b.Append('\n');
                } else if (c == '~') {
                    b.Append(' ');
                } else if (c == '\\' || c == '{' || c == '}') {
                    b.Append(c);
                } else if (c == 'U' && i + 5 < value.Length && value[i + 1] == '+') {
                    b.Append("\\U+" + value.Substring(i + 2, 4));
                    i += 5;
                } else if (c == 'S') {
                    int end = value.IndexOf(';', i);
                    if (end < 0) {
                        break;
                    }
                    // The stack text between 'S' and ';' has its '^' and '#' separators turned
                    // into '/', so "1#4" and "1^4" both read "1/4".
                    b.Append(value.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/'));
                    i = end;
                } else if ("fFhHwWcCtTqQaAp".IndexOf(c) >= 0) {
                    int end = value.IndexOf(';', i);
                    if (end < 0) {
                        break;
                    }
                    i = end;
                } else if ("lLoOkK".IndexOf(c) < 0) {
                    b.Append(c);
                }
            }
            return sanitize(b.ToString());
        }

        /// <summary>
        /// One DXF object: type from its code 0 line, values as raw pairs in file order with
        /// duplicates kept, and subs for grouped POLYLINE vertices. The public layer, color and
        /// flag fields are valid only after normalize.
        /// </summary>
        private sealed class Record {
            public string type;
            public List<Pair> values = new List<Pair>();
            public List<Record> subs = new List<Record>();
            private Dictionary<int, string> index;
            private bool normalized;
            public string layer;
            public int colorIndex, trueColor;
            public bool visible, mirrored, tilted;

            /// <summary>
            /// Runs once per instance and caches the common properties. A nonzero group 60 hides
            /// the entity. A negative Z extrusion (230) marks it mirrored, and collect then negates
            /// X. Any X or Y extrusion component (210, 220) above 1e-9 marks it tilted, and collect
            /// skips it.
            /// </summary>
            public void normalize() {
                if (normalized) {
                    return;
                }
                layer = s(8, "0");
                colorIndex = num(62, 256);
                // trueColor is read from group 420, and colorIndex from 62 with 256 as the default.
                // Both are passed to CadColorUtil in that order.
                trueColor = num(420, -1);
                visible = num(60, 0) == 0;
                mirrored = af(230, 1) < 0;
                tilted = Math.Abs(af(210, 0)) > 1e-9 || Math.Abs(af(220, 0)) > 1e-9;
                normalized = true;
            }

            /// <summary>
            /// The first call builds an index from the first occurrence of each code; later
            /// duplicates are reached only by walking values. Pairs appended after that first
            /// lookup are invisible to s, af, num and point, so synthetic records must be filled
            /// completely before they are read.
            /// </summary>
            public string s(int c, string fallback) {
                if (index == null) {
                    index = new Dictionary<int, string>();
                    foreach (Pair p in values) {
                        if (!index.ContainsKey(p.c)) {
                            index[p.c] = p.v;
                        }
                    }
                }
                string value;
                return index.TryGetValue(c, out value) ? value : fallback;
            }

            /// <summary>
            /// Group 100 subclass markers switch the search on or off, and the first pair with the
            /// given code inside the named subclass wins. Example: [100 AcDbPlotSettings, 1 A, 100
            /// AcDbLayout, 1 B] with name AcDbLayout and code 1 gives "B".
            /// </summary>
            public string named(string name, int code, string fallback) {
                bool wanted = false;
                foreach (Pair p in values) {
                    if (p.c == 100) {
                        wanted = p.v == name;
                    } else if (wanted && p.c == code) {
                        return p.v;
                    }
                }
                return fallback;
            }

            /// <summary>
            /// Returns the first group 330 that is not inside a 102 "{...}" block. Example: 102
            /// {ACAD_REACTORS, 330 X, 102 }, 330 Y gives "Y". An unmatched closing brace cannot
            /// drive the depth below zero. Without such a pair the result is "".
            /// </summary>
            public string owner() {
                int depth = 0;
                foreach (Pair p in values) {
                    if (p.c == 102) {
                        if (p.v.StartsWith("{")) {
                            depth++;
                        } else if (p.v == "}") {
                            depth = Math.Max(0, depth - 1);
                        }
                    } else if (depth == 0 && p.c == 330) {
                        return p.v;
                    }
                }
                return "";
            }

            /// <summary>
            /// A missing code gives the fallback, but a present value that does not parse throws
            /// through parseNumber.
            /// </summary>
            public double af(int c, double fallback) {
                string value = s(c, null);
                return value == null ? fallback : parseNumber(value);
            }
            /// <summary>
            /// Truncates toward zero ("2.9" gives 2, "-1.5" gives -1); the checked cast throws
            /// OverflowException beyond the int range.
            /// </summary>
            public int num(int c, int fallback) { return checked((int)af(c, fallback)); }
            /// <summary>
            /// X comes from code c and Y from code c + 10, each 0 when absent.
            /// </summary>
            public CadPoint point(int c) { return new CadPoint(af(c, 0), af(c + 10, 0)); }
        }

        /// <summary>
        /// A block definition: the BLOCK header's base point and the records up to its ENDBLK.
        /// </summary>
        private sealed class Block { public CadPoint basePoint; public List<Record> records = new List<Record>(); }

        /// <summary>
        /// A 2x3 affine matrix: x' = m00*x + m01*y + m02 and y' = m10*x + m11*y + m12. A Tr built
        /// with an initializer starts with all fields at zero, so unset entries are zero rather
        /// than identity entries.
        /// </summary>
        private struct Tr {
            public double m00, m01, m02, m10, m11, m12;
            public static Tr identity {
                get { return new Tr { m00 = 1, m11 = 1 }; }
            }
            public CadPoint apply(CadPoint p) {
                return new CadPoint(m00 * p.X + m01 * p.Y + m02, m10 * p.X + m11 * p.Y + m12);
            }
            /// <summary>
            /// Applies only the linear part, with no translation, for directions, offsets and axis
            /// vectors.
            /// </summary>
            public CadPoint vector(CadPoint p) {
                return new CadPoint(m00 * p.X + m01 * p.Y, m10 * p.X + m11 * p.Y);
            }
            /// <summary>
            /// Returns this * child, so child acts first and this second. Example: this translates
            /// by (5,0) and child scales by 2; the point (1,0) becomes (2,0) and then (7,0).
            /// </summary>
            public Tr then(Tr child) {
                return new Tr {
                    m00 = m00 * child.m00 + m01 * child.m10,
                    m10 = m10 * child.m00 + m11 * child.m10,
                    m01 = m00 * child.m01 + m01 * child.m11,
                    m11 = m10 * child.m01 + m11 * child.m11,
                    m02 = m00 * child.m02 + m01 * child.m12 + m02,
                    m12 = m10 * child.m02 + m11 * child.m12 + m12
                };
            }
            /// <summary>
            /// Maps block coordinates into the parent for one array cell. The block base point is
            /// moved to the origin, the point is scaled by 41/42 and rotated by group 50 degrees,
            /// and then the result is moved to the insertion point plus column*44 and row*45, with
            /// that spacing rotated but not scaled. Example: base (1,1), insert at (10,0), scale 2,
            /// no rotation, column 1 with spacing 5: block point (1,1) lands at (15,0).
            /// </summary>
            public static Tr insert(Record r, CadPoint origin, int column, int row) {
                double rad = r.af(50, 0) * Math.PI / 180, scaleX = r.af(41, 1), scaleY = r.af(42, 1);
                double cos = Math.Cos(rad), sin = Math.Sin(rad);
                Tr local = new Tr { m00 = cos * scaleX, m10 = sin * scaleX,
                    m01 = -sin * scaleY, m11 = cos * scaleY };
                CadPoint baseOffset = local.vector(new CadPoint(-origin.X, -origin.Y));
                CadPoint insertPoint = r.point(10);
                double dx = column * r.af(44, 0), dy = row * r.af(45, 0);
                local.m02 = insertPoint.X + baseOffset.X + cos * dx - sin * dy;
                local.m12 = insertPoint.Y + baseOffset.Y + sin * dx + cos * dy;
                return local;
            }
        }

        /// <summary>
        /// Holds every lookup table and all the mutable state of one import. load fills the public
        /// tables, then collectAll drives collect, normalize and the layout passes, which add to
        /// data.Entities.
        /// </summary>
        private sealed class Collector {
            public CadDocument data;
            /// <summary>
            /// Snapshot of the model-space entities taken after the model pass; collectSpace copies
            /// them through each layout viewport. modelBounds caches their Bounds by the same index
            /// and is built the first time it is needed.
            /// </summary>
            private CadEntity[] modelPrims;
            private CadRect[] modelBounds;
            /// <summary>
            /// Non-model records grouped by resolved layout name, kept so that lazy layout loading
            /// can run after load has returned.
            /// </summary>
            private Dictionary<string, List<Record>> spaces;
            private int memoryCounter;
            /// <summary>
            /// Last Id handed out. Ids are assigned only to entities that are actually kept, and
            /// collectSpace resets the counter to the current maximum before adding more.
            /// </summary>
            private int lastId;

            /// <summary>
            /// The Win32 call fills MemoryStatus; its length field must be set to the struct size
            /// first.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
            private static extern bool GlobalMemoryStatusEx(ref MemoryStatus state);

            /// <summary>
            /// Messages are deduplicated by exact text and keep their first-seen order; the
            /// unsupported count is not touched.
            /// </summary>
            public void issue(string message) {
                if (!data.Messages.Contains(message)) {
                    data.Messages.Add(message);
                }
            }

            /// <summary>
            /// Counts every occurrence, even when the text is already listed, so UnsupportedCount
            /// can exceed the number of messages.
            /// </summary>
            public void warn(string message) {
                data.UnsupportedCount++;
                issue(message);
            }

            /// <summary>
            /// An unknown layer gives white, and white is also passed as both fallback colors for
            /// the layer's own ACI or true color.
            /// </summary>
            private Color getColor(string name) {
                CadLayerInfo layer;
                return !data.Layers.TryGetValue(name, out layer) ? Color.White :
                    CadColorUtil.FromAci(layer.ColorIndex, layer.TrueColorRgb, Color.White, Color.White);
            }

            /// <summary>
            /// Recursive walk over one list of records. transform maps these records into root
            /// coordinates. parentLayer is null at the root, which lets layer-0 entities inherit
            /// the layer of the insert that places them. visibility lists the space tag plus each
            /// enclosing insert's layer. stack holds only the block names currently being expanded,
            /// and clips holds the clip boundaries gathered on the way down.
            /// </summary>
            public void collect(List<Record> records, Tr transform, string parentLayer, Color parentColor,
                bool visible, List<string> visibility, HashSet<string> stack, List<ClipBoundary> clips) {
                // Each distinct nesting path of block names gets one index into BlockGroups, shared
                // by every shape inside it. Top-level shapes get -1.
                int stackRoot = -1;
                if (stack.Count > 0) {
                    string key = string.Join("\u001f", System.Linq.Enumerable.ToArray(stack));
                    if (!stackRoots.TryGetValue(key, out stackRoot)) {
                        stackRoot = data.BlockGroups.Count;
                        stackRoots[key] = stackRoot;
                        data.BlockGroups.Add(System.Linq.Enumerable.ToArray(stack));
                    }
                }
                foreach (Record r in records) {
                    // Called for every record at every depth, so deep or large block trees still
                    // pass the periodic memory check.
                    checkMemory();
                    r.normalize();
                    // Tilted entities are dropped outright; the warning counts each occurrence but
                    // is listed once.
                    if (r.tilted) {
                        warn("三维挤出实体按平面 CAD 图元导入。");
                        continue;
                    }
                    string layer = r.layer;
                    // Only layer "0" inherits from the enclosing insert. A layer missing from the
                    // LAYER table gets a default entry so that later lookups succeed.
                    if (layer == "0" && parentLayer != null) {
                        layer = parentLayer;
                    }
                    if (!data.Layers.ContainsKey(layer)) {
                        data.Layers[layer] = new CadLayerInfo { Name = layer };
                    }
                    // The entity's own color is resolved against its layer color and the enclosing
                    // color. The result becomes parentColor for nested records and is also stored
                    // on the entity as a true color.
                    Color current = CadColorUtil.FromAci(r.colorIndex, r.trueColor, getColor(layer), parentColor);
                    bool childVisible = visible && r.visible;
                    // A dimension's block is expanded with the dimension's current transform and
                    // no insert transform or base-point shift. A missing block, one already on the
                    // stack, or a depth of 64 is skipped with a warning.
                    if (r.type == "DIMENSION") {
                        string blockName = r.s(2, "");
                        Block block;
                        if (!blocks.TryGetValue(blockName, out block) || stack.Contains(blockName) || stack.Count >= 64) {
                            warn("跳过标注块定义 " + blockName);
                        } else {
                            stack.Add(blockName);
                            List<string> layers = new List<string>(visibility);
                            layers.Add(layer);
                            collect(block.records, transform, layer, current, childVisible, layers, stack, clips);
                            stack.Remove(blockName);
                        }
                        continue;
                    }
                    if (r.type == "INSERT") {
                        string inserted = r.s(2, "");
                        Block block;
                        if (!blocks.TryGetValue(inserted, out block)) {
                            warn("缺少块定义：" + inserted);
                            continue;
                        }
                        if (stack.Count >= 64 || stack.Contains(inserted)) {
                            warn("跳过循环块引用 " + inserted);
                            continue;
                        }
                        // Columns come from 70 and rows from 71, each at least 1. BlockUsage
                        // counts every cell before the size and zero-scale checks, so skipped
                        // arrays still count. Example: 3 columns by 2 rows add 6.
                        int cols = Math.Max(1, r.num(70, 1)), rows = Math.Max(1, r.num(71, 1));
                        int arrayCount;
                        data.BlockUsage.TryGetValue(inserted, out arrayCount);
                        data.BlockUsage[inserted] = arrayCount + cols * rows;
                        // The product is taken in long so that huge counts cannot overflow; arrays
                        // over 10000 cells are skipped.
                        if ((long)cols * rows > 10000) {
                            warn("跳过过大的阵列块引用。");
                            continue;
                        }
                        // A zero X or Y scale would flatten the block, so such inserts are skipped
                        // with a warning.
                        if (r.af(41, 1) == 0 || r.af(42, 1) == 0) {
                            warn("块的缩放比例为零。");
                            continue;
                        }
                        // The name is on the stack only while this insert's children are walked,
                        // so sibling inserts of the same block are allowed and only ancestors
                        // count as a cycle.
                        stack.Add(inserted);
                        List<string> layers = new List<string>(visibility);
                        layers.Add(layer);
                        Tr containerTransform = transform;
                        // The flip is composed after the container transform and before the
                        // insert, so it negates X of the already-placed block in the parent's
                        // frame.
                        if (r.mirrored) {
                            containerTransform = containerTransform.then(new Tr { m00 = -1, m11 = 1 });
                        }
                        for (int row = 0; row < rows; row++) {
                            for (int col = 0; col < cols; col++) {
                                Tr local = containerTransform.then(Tr.insert(r, block.basePoint, col, row));
                                // Each cell gets its own copy of the clip list, so a clip added
                                // here never reaches siblings or the parent.
                                List<ClipBoundary> childClips = new List<ClipBoundary>(clips);
                                ClipBoundary clip = insertClip(r, local);
                                if (clip != null) {
                                    childClips.Add(clip);
                                }
                                collect(block.records, local, layer, current, childVisible, layers, stack, childClips);
                            }
                        }
                        stack.Remove(inserted);
                        continue;
                    }
                    // Stray terminators left in a list are ignored silently.
                    if (r.type == "SEQEND" || r.type == "ENDBLK") {
                        continue;
                    }
                    if (r.type == "LEADER") {
                        // The leader becomes freshly built records that are collected with the
                        // same transform and color context, as if they had been written in place
                        // of it.
                        collect(leaderSub(r), transform, layer, current, childVisible, visibility, stack, clips);
                        continue;
                    }
                    // Inside a block, attribute definitions are skipped unless bit 2 of group 70
                    // is set; at the root they are drawn.
                    if (r.type == "ATTDEF" && parentLayer != null && (r.num(70, 0) & 2) == 0) {
                        continue;
                    }
                    // The geometry is built once per Record and then copied per placement. The
                    // UnsupportedCount is restored afterwards and one count per null use is added
                    // back below.
                    CadEntity prototype;
                    // The cache is keyed by Record instance, so a block record drawn through many
                    // inserts or arrays is built once. A null result is cached too.
                    if (!normalizedPrototypes.TryGetValue(r, out prototype)) {
                        int beforePrototype = data.UnsupportedCount;
                        prototype = normalize(r);
                        data.UnsupportedCount = beforePrototype;
                        normalizedPrototypes[r] = prototype;
                    }
                    if (prototype == null) {
                        data.UnsupportedCount++;
                        continue;
                    }
                    // The copy has its own points, loops and pattern lines; transformed then
                    // reassigns or mutates them.
                    CadEntity e = prototype.CloneGeometry();
                    // Bit 1 of group 70 hides an attribute on top of every inherited visibility
                    // rule.
                    if (r.type == "ATTRIB" || r.type == "ATTDEF") {
                        childVisible = childVisible && (r.num(70, 0) & 1) == 0;
                    }
                    e.Layer = layer;
                    e.TrueColor = CadColorUtil.ToRgb(current);
                    e.ColorIndex = 256;
                    e.Visible = childVisible;
                    // OwnerLayers and Clips are the list objects passed in and are shared by every
                    // entity of this call; collectSpace relies on that shared identity when it
                    // caches the transformed clips.
                    e.OwnerLayers = visibility;
                    e.Clips = clips;
                    e.LayoutName = importSpace;
                    e.ParentIndex = stackRoot;
                    Tr placement = transform;
                    // The same X flip as for inserts, so a mirrored primitive is reflected after
                    // its containing transform.
                    if (r.mirrored) {
                        placement = placement.then(new Tr { m00 = -1, m11 = 1 });
                    }
                    transformed(e, placement);
                    // The test uses only rectangles: an entity is dropped when its bounds miss the
                    // bounds of any one clip, and it is otherwise kept unclipped.
                    if (clips.Count > 0) {
                        CadRect bounds = e.GeometryBounds;
                        if (clips.Any(c => bounds.Right < c.Bounds.Left || bounds.Left > c.Bounds.Right ||
                                bounds.Top > c.Bounds.Bottom || bounds.Bottom < c.Bounds.Top)) {
                            continue;
                        }
                    }
                    e.Id = ++lastId;
                    data.Entities.Add(e);
                }
            }

            /// <summary>
            /// Builds the untransformed prototype in the record's own coordinates, returning null
            /// after a warning when the data is unusable. Lines, circles, arcs, polylines, ellipses
            /// and single-line text are handled here; every other type goes to normalizeOther.
            /// </summary>
            private CadEntity normalize(Record r) {
                CadEntity e = new CadEntity { EntityType = r.type };
                if (r.type == "LINE") {
                    e.Points.AddRange(new[] { r.point(10), r.point(11) });
                } else if (r.type == "CIRCLE" || r.type == "ARC") {
                    e.Points.Add(r.point(10));
                    e.Radius = r.af(40, 0);
                    e.StartAngle = r.af(50, 0);
                    // A CIRCLE has no group 51, so the 360 default gives it a full sweep.
                    e.EndAngle = r.af(51, 360);
                    if (e.Radius <= 0) { warn(r.type + " 半径无效。"); return null; }
                } else if (r.type == "LWPOLYLINE" || r.type == "POLYLINE") {
                    // POLYLINE flag bits 8, 16 and 64 in group 70 (together 88) cause a skip.
                    if (r.type == "POLYLINE" && (r.num(70, 0) & 88) != 0) {
                        warn("跳过三维或三维网格多段线。");
                        return null;
                    }
                    // A polyline with any positive width comes back as a filled outline and skips
                    // the centreline path below.
                    CadEntity ribbon = widePolyline(r);
                    if (ribbon != null) {
                        return ribbon;
                    }

                    List<CadPoint> verts = new List<CadPoint>();
                    List<double> bulges = new List<double>();
                    if (r.type == "POLYLINE") {
                        foreach (Record v in r.subs) {
                            verts.Add(v.point(10));
                            bulges.Add(v.af(42, 0));
                        }
                    } else {
                        // LWPOLYLINE vertices are read in pair order: each group 10 starts a
                        // vertex, and the following 20 and 42 belong to it until the next 10.
                        // Example: 10 0, 20 0, 42 1, 10 2, 20 0 gives (0,0) with bulge 1 and (2,0)
                        // with bulge 0.
                        double px = 0, py = 0, bulge = 0; bool started = false;
                        foreach (Pair p in r.values) {
                            if (p.c == 10) {
                                if (started) { verts.Add(new CadPoint(px, py)); bulges.Add(bulge); }
                                px = parseNumber(p.v); py = 0; bulge = 0; started = true;
                            } else if (p.c == 20 && started) { py = parseNumber(p.v); }
                            else if (p.c == 42 && started) { bulge = parseNumber(p.v); }
                        }
                        if (started) { verts.Add(new CadPoint(px, py)); bulges.Add(bulge); }
                    }
                    if (verts.Count < 2) { warn("跳过顶点不足的多段线。"); return null; }
                    e.EntityType = "LWPOLYLINE";
                    e.Closed = (r.num(70, 0) & 1) != 0;
                    for (int i = 0; i < verts.Count; i++) {
                        e.Points.Add(verts[i]);
                        // Open polylines ignore the last vertex's bulge, and closed ones wrap to
                        // the first vertex. Example: three closed vertices give the segments 0-1,
                        // 1-2 and 2-0.
                        if (i < verts.Count - 1 || e.Closed) {
                            addBulge(e.Points, verts[i], verts[(i + 1) % verts.Count], bulges[i]);
                        }
                    }
                    // These width groups arrive here only after widePolyline built no ribbon; the
                    // message is listed once and the centreline is kept.
                    if (r.af(43, 0) != 0 ||
                            r.values.Any(p => (p.c == 40 || p.c == 41) && parseNumber(p.v) != 0)) {
                        issue("POLYLINE 起终点全宽未按 AutoCAD 外推半宽处理。");
                    }
                } else if (r.type == "ELLIPSE") {
                    CadPoint c = r.point(10), m = r.point(11);
                    // Parameters 41 and 42 are radians, and the sweep is brought into (0, 2*pi].
                    // Example: start 5 and end 1 give -4, then 2.283 after adding 2*pi. A point is
                    // centre + m*cos t + ratio*(-m.Y, m.X)*sin t, using at least 8 steps with one
                    // per 2 degrees, and the result is closed only for a full sweep.
                    double ratio = r.af(40, 1), a0 = r.af(41, 0), a1 = r.af(42, Math.PI * 2) - a0;
                    while (a1 <= 0) a1 += Math.PI * 2;
                    a1 = Math.Min(a1, Math.PI * 2);
                    int steps = Math.Max(8, (int)Math.Ceiling(a1 * 90 / Math.PI));
                    e.EntityType = "LWPOLYLINE"; e.Closed = Math.Abs(a1 - Math.PI * 2) < 1e-9;
                    for (int n = 0; n <= steps; n++) {
                        double t = a0 + a1 * n / steps;
                        e.Points.Add(new CadPoint(c.X + m.X * Math.Cos(t) - m.Y * ratio * Math.Sin(t),
                            c.Y + m.Y * Math.Cos(t) + m.X * ratio * Math.Sin(t)));
                    }
                } else if (r.type == "TEXT" || r.type == "ATTRIB" || r.type == "ATTDEF") {
                    // Text height defaults to 20 and the width factor to 1; a nonpositive value
                    // drops the entity.
                    e.EntityType = "TEXT"; e.Points.Add(r.point(10));
                    e.Text = sanitize(r.s(1, "")); e.TextHeight = r.af(40, 20);
                    e.Rotation = r.af(50, 0); e.WidthFactor = r.af(41, 1);
                    if (e.TextHeight <= 0 || e.WidthFactor <= 0) { warn("TEXT 字高或宽度比例无效。"); return null; }
                    // TEXT keeps vertical alignment in 73, while ATTRIB and ATTDEF use 74. Any
                    // alignment moves the anchor to the second point, 11.
                    e.HorizontalAlignment = r.num(72, 0); e.VerticalAlignment = r.num(r.type == "TEXT" ? 73 : 74, 0);
                    if (e.HorizontalAlignment != 0 || e.VerticalAlignment != 0) {
                        e.Points[0] = r.point(11);
                    }
                    // Fit alignment (4) is drawn as centered on the middle, with the fit flag set.
                    // Other modes above 2 are drawn left-aligned, from the first point (10) when
                    // there is no vertical alignment.
                    if (e.HorizontalAlignment == 4) {
                        e.Fit = true; e.HorizontalAlignment = 1; e.VerticalAlignment = 2;
                    } else if (e.HorizontalAlignment > 2) {
                        issue("文字水平对齐模式异常，已按左对齐处理。"); e.HorizontalAlignment = 0;
                        e.Points[0] = r.point(e.VerticalAlignment == 0 ? 10 : 11);
                    }
                    applyStyle(e, r.s(7, "Standard"));
                    applyGlyphs(e);
                    // Builds an explicit glyph basis whose first two entries are the x axis and
                    // last two the y axis. The oblique angle (51) shears the y axis along the
                    // baseline by height*tan(angle). Bit 2 of group 71 negates the x axis and bit
                    // 4 the y axis. Example: a 15 degree oblique adds about 0.268*height along the
                    // baseline.
                    if (r.af(51, 0) != 0 || r.num(71, 0) != 0) {
                        double[] basis = TextGlyphRenderer.GlyphMatrix(e);
                        double obl = Math.Tan(r.af(51, 0) * Math.PI / 180);
                        double angle = e.Rotation * Math.PI / 180;
                        basis[2] += Math.Cos(angle) * e.TextHeight * obl;
                        basis[3] += Math.Sin(angle) * e.TextHeight * obl;
                        if ((r.num(71, 0) & 2) != 0) { basis[0] = -basis[0]; basis[1] = -basis[1]; }
                        if ((r.num(71, 0) & 4) != 0) { basis[2] = -basis[2]; basis[3] = -basis[3]; }
                        e.TextBasis = basis;
                    }
                } else {
                    return normalizeOther(r);
                }
                return e;
            }

            /// <summary>
            /// Changes e in place and returns at once for an exact identity. For text, circles and
            /// arcs it first decides whether the linear part is uniform (equal column lengths and
            /// perpendicular columns); cross &lt; 0 means the transform mirrors.
            /// </summary>
            private void transformed(CadEntity e, Tr t) {
                if (t.m00 == 1 && t.m01 == 0 && t.m10 == 0 && t.m11 == 1 && t.m02 == 0 && t.m12 == 0) {
                    return;
                }
                double colA = 0, colB = 0, cross = 0;
                bool uniform = false;
                if (e.EntityType == "TEXT" || e.EntityType == "CIRCLE" || e.EntityType == "ARC") {
                    colA = Math.Sqrt(t.m00 * t.m00 + t.m10 * t.m10);
                    colB = Math.Sqrt(t.m01 * t.m01 + t.m11 * t.m11);
                    double dot = t.m00 * t.m01 + t.m10 * t.m11;
                    cross = t.m00 * t.m11 - t.m10 * t.m01;
                    uniform = Math.Abs(colA - colB) < 1e-9 * Math.Max(1, colA) && Math.Abs(dot) < 1e-9 * Math.Max(1, colA * colB);
                }
                if (e.EntityType == "TEXT") {
                    double[] basis = TextGlyphRenderer.GlyphMatrix(e);
                    // Text that already has a basis, or that is mirrored or non-uniformly scaled,
                    // gets its basis vectors pushed through the matrix. Rotation, height and width
                    // factor are always recomputed. Example: scaling X by 2 and Y by 1 at rotation
                    // 0 gives xscale 2 and yscale 1, so the width factor doubles and the height
                    // stays.
                    if (e.TextBasis != null || cross < 0 || !uniform) {
                        CadPoint xAxis = t.vector(new CadPoint(basis[0], basis[1])), yAxis = t.vector(new CadPoint(basis[2], basis[3]));
                        e.TextBasis = new[] { xAxis.X, xAxis.Y, yAxis.X, yAxis.Y };
                    }
                    double angle = e.Rotation * Math.PI / 180;
                    CadPoint rotated = t.vector(new CadPoint(Math.Cos(angle), Math.Sin(angle)));
                    CadPoint perpendicular = t.vector(new CadPoint(-Math.Sin(angle), Math.Cos(angle)));
                    double xscale = Math.Sqrt(rotated.X * rotated.X + rotated.Y * rotated.Y);
                    double yscale = Math.Sqrt(perpendicular.X * perpendicular.X + perpendicular.Y * perpendicular.Y);
                    e.Rotation = Math.Atan2(rotated.Y, rotated.X) * 180 / Math.PI;
                    e.WidthFactor *= yscale == 0 ? 1 : xscale / yscale;
                    e.TextHeight *= yscale;
                    if (e.IsMText && e.BoxWidth > 0) {
                        e.BoxWidth *= xscale;
                    }
                }
                // Non-uniform scaling turns a circle or arc into an outline polyline, which the
                // point loop below then transforms. A uniform transform keeps the curve, scales
                // the radius and maps the end angles, swapping them when mirrored. Example:
                // mirroring X turns an arc from 0 to 90 degrees into one from 90 to 180.
                if (e.EntityType == "CIRCLE" || e.EntityType == "ARC") {
                    if (!uniform) {
                        e.Points = e.GetOutlinePoints();
                        e.Closed = e.EntityType == "CIRCLE";
                        e.EntityType = "LWPOLYLINE";
                    } else {
                        if (e.EntityType == "ARC") {
                            double r0 = e.StartAngle * Math.PI / 180, r1 = e.EndAngle * Math.PI / 180;
                            CadPoint p0 = t.vector(new CadPoint(Math.Cos(r0), Math.Sin(r0))),
                                p1 = t.vector(new CadPoint(Math.Cos(r1), Math.Sin(r1)));
                            double b0 = Math.Atan2(p0.Y, p0.X) * 180 / Math.PI, b1 = Math.Atan2(p1.Y, p1.X) * 180 / Math.PI;
                            e.StartAngle = cross < 0 ? b1 : b0; e.EndAngle = cross < 0 ? b0 : b1;
                        }
                        e.Radius *= colA;
                    }
                }
                // Runs after the type-specific changes, so outlines made above are moved too.
                for (int i = 0; i < e.Points.Count; i++) {
                    e.Points[i] = t.apply(e.Points[i]);
                }
                foreach (List<CadPoint> loop in e.Loops) {
                    for (int i = 0; i < loop.Count; i++) {
                        loop[i] = t.apply(loop[i]);
                    }
                }
                // Pattern origins take the full transform and offsets only the linear part. The
                // direction is renormalised and the dash lengths are multiplied by its stretch.
                foreach (Hatch h in e.PatternLines) {
                    h.Origin = t.apply(h.Origin);
                    h.Offset = t.vector(h.Offset);
                    CadPoint d = t.vector(h.Direction);
                    double scale = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    if (scale > 0) { h.Direction = new CadPoint(d.X / scale, d.Y / scale); h.Dashes = h.Dashes.Select(v => v * scale).ToArray(); }
                }
            }

            /// <summary>
            /// SHX files, or names ending in "shx", map to SimSun; a few known file names map to
            /// their families; any other file becomes its own name without extension. An empty name
            /// gives "Microsoft YaHei UI". Examples: "simhei.ttf" gives SimHei and "Consolas.ttf"
            /// gives Consolas.
            /// </summary>
            public string fontFamily(string file) {
                string key = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                if (key.EndsWith("shx") || file.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)) {
                    return "SimSun";
                } else if (key == "simsun") {
                    return "SimSun";
                } else if (key == "simhei") {
                    return "SimHei";
                } else if (key == "simyou") {
                    return "YouYuan";
                } else if (key.Contains("yahei")) {
                    return "Microsoft YaHei";
                } else if (key == "arial") {
                    return "Arial";
                } else {
                    return string.IsNullOrEmpty(key) ? "Microsoft YaHei UI" : Path.GetFileNameWithoutExtension(file);
                }
            }

            /// <summary>
            /// Handles the types that normalize does not, each returning an untransformed prototype
            /// or null.
            /// </summary>
            private CadEntity normalizeOther(Record r) {
                if (r.type == "WIPEOUT") {
                    CadPoint origin = r.point(10), u = r.point(11), v = r.point(12);
                    List<CadPoint> raw = pointsFrom(r.values, 14);
                    if (raw.Count < 3) { warn("遮罩边界无效。"); return null; }
                    // Boundary points (14/24) are scaled by the image size in 13/23 and placed
                    // with the U (11) and V (12) vectors from origin 10, with Y flipped. Example:
                    // width = height = 1 maps (-0.5, 0.5) to the origin and (0.5, -0.5) to origin
                    // + U + V.
                    double width = r.af(13, 1), height = r.af(23, 1);
                    List<CadPoint> points = raw.Select(p => new CadPoint(origin.X + u.X * (p.X + 0.5) / width + v.X * (0.5 - p.Y) / height,
                        origin.Y + u.Y * (p.X + 0.5) / width + v.Y * (0.5 - p.Y) / height)).ToList();
                    return new CadEntity { EntityType = "WIPEOUT", Points = points, Loops = new List<List<CadPoint>> { points }, Closed = true };
                }
                if (r.type == "MTEXT") {
                    CadEntity e = new CadEntity { EntityType = "TEXT", IsMText = true };
                    e.Points.Add(r.point(10)); e.TextHeight = r.af(40, 20); if (e.TextHeight <= 0) { warn("多行文字高度无效。"); return null; }
                    e.BoxWidth = r.af(41, 0);
                    // A direction vector in 11/21 takes precedence over the angle in group 50.
                    e.Rotation = r.values.Any(p => p.c == 11) ? Math.Atan2(r.af(21, 0), r.af(11, 1)) * 180 / Math.PI : r.af(50, 0);
                    // Attachment 71 is clamped to 1 to 9 and split into column and row. Example: 5
                    // gives index 4, horizontal 1 and vertical 1; 9 gives 2 and 2.
                    int attachment = Math.Max(1, Math.Min(9, r.num(71, 1))) - 1;
                    e.HorizontalAlignment = attachment % 3; e.VerticalAlignment = attachment / 3;
                    e.LineSpacing = Math.Max(.25, r.af(44, 1)) * 1.2;
                    // The text chunks in codes 3 and 1 are concatenated in file order.
                    string raw = String.Concat(r.values.Where(p => p.c == 3 || p.c == 1).Select(p => p.v));
                    applyStyle(e, r.s(7, "Standard"));
                    // The first inline \f or \F font code overrides the style font, taking the
                    // name up to ';' or '|'. Example: "\fArial|b0;" gives FontFile "Arial".
                    Match fontOverride = Regex.Match(raw, @"\\[fF]([^;|]+)");
                    if (fontOverride.Success) {
                        e.FontFile = fontOverride.Groups[1].Value;
                        e.FontName = resolveFont(e.FontFile, ""); e.FontSubstituted = isShx(e.FontFile) || !isInstalled(e.FontName);
                    }
                    e.Text = mtextToPlain(raw);
                    applyGlyphs(e);
                    return e;
                }
                if (r.type == "OLE2FRAME") {
                    try {
                        string hex = String.Concat(r.values.Where(p => p.c == 310).Select(p => p.v));
                        // The 310 hex chunks are joined; over 128 << 20 characters or an odd
                        // length is rejected. Any exception here becomes a warning and the frame
                        // is skipped.
                        if (hex.Length > 128 << 20 || hex.Length % 2 != 0) { throw new InvalidDataException("OLE 数据长度无效"); }
                        byte[] bytes = new byte[hex.Length / 2];
                        for (int i = 0; i < bytes.Length; i++) { bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16); }
                        CadEntity e = new CadEntity { EntityType = "IMAGE", ImageData = OleImageDecoder.FindPackedDib(bytes) };
                        CadPoint a = r.point(10), b = r.point(11);
                        // 10 is the top-left and 11 the bottom-right corner. Points are stored as bottom-left,
                        // bottom-right, top-left, the order IMAGE uses.
                        e.Points.AddRange(new[] { new CadPoint(a.X, b.Y), b, a }); e.RawCodes = r.values.Where(p => p.c != 5 && p.c != 330).Select(p => new KeyValuePair<int, string>(p.c, p.v)).ToList(); e.RawCodes.Insert(0, new KeyValuePair<int, string>(0, "OLE2FRAME")); return e;
                    } catch (Exception ex) { warn("WMF OLE image unavailable: " + ex.Message); return null; }
                } else if (r.type == "IMAGE") {
                    // The IMAGEDEF is found through the image's 340 handle. A relative path is
                    // resolved against the drawing's folder, and a missing file is looked for by
                    // name beside the drawing. If that also fails, the image is still imported and
                    // a message is listed.
                    string imageFile; if (!images.TryGetValue(r.s(340, ""), out imageFile)) { warn("缺少图片定义：" + r.s(340, "")); return null; }
                    if (!Path.IsPathRooted(imageFile)) {
                        imageFile = Path.Combine(Path.GetDirectoryName(data.FilePath), imageFile);
                    }
                    if (!File.Exists(imageFile)) {
                        string sibling = Path.Combine(Path.GetDirectoryName(data.FilePath), Path.GetFileName(imageFile));
                        if (File.Exists(sibling)) { imageFile = sibling; }
                        else { issue("缺少外部图片：" + imageFile); }
                    }
                    CadPoint o = r.point(10), u = r.point(11), v = r.point(12);
                    double width = r.af(13, 1), height = r.af(23, 1);
                    CadEntity e = new CadEntity { EntityType = "IMAGE", ImageFile = imageFile };
                    // The corners are the origin and the origin plus U*width and V*height, where U
                    // and V come from 11 and 12 and the size from 13/23.
                    e.Points.AddRange(new[] { o, new CadPoint(o.X + u.X * width, o.Y + u.Y * width), new CadPoint(o.X + v.X * height, o.Y + v.Y * height) });
                    if (r.num(280, 0) != 0) { issue("裁剪图片按完整图片边界近似。"); }
                    return e;
                } else if (r.type == "LEADER") {
                    // A polyline through the 10/20 vertices; fewer than two gives null without a
                    // warning.
                    CadEntity e = new CadEntity { EntityType = "LWPOLYLINE", Points = pointsFrom(r.values, 10) };
                    if (e.Points.Count < 2) return null;
                    if (r.num(71, 1) != 0) { issue("引线按 AutoCAD 常用 ARROW 0.09 外观近似。"); }
                    return e;
                } else if (r.type == "POINT") {
                    CadEntity e = new CadEntity { EntityType = "POINT" }; e.Points.Add(r.point(10)); return e;
                } else if (r.type == "SOLID" || r.type == "TRACE") {
                    CadEntity e = new CadEntity { EntityType = "FILL" };
                    // The corners are reordered to 10, 11, 13, 12 so that they form a loop.
                    // Example: 10 (0,0), 11 (1,0), 12 (0,1), 13 (1,1) give (0,0), (1,0), (1,1),
                    // (0,1). Without 13 the loop repeats 12, making a triangle.
                    List<CadPoint> pts = new List<CadPoint> { r.point(10), r.point(11), r.values.Any(x => x.c == 13) ? r.point(13) : r.point(12), r.point(12) }; e.Loops.Add(pts);
                    e.Points = pts;
                    return e;
                } else if (r.type == "REGION") {
                    return sat(r);
                } else if (r.type == "SPLINE") {
                    return spline(r);
                } else if (r.type == "HATCH") {
                    return fill(r);
                }
                warn("不支持的实体类型：" + r.type); return null;
            }

            /// <summary>
            /// Pairs each X code with the next code + 10. A Y with no X before it is ignored, and a
            /// final X without a Y is dropped. Example for code 10: 10 1, 20 2, 10 3, 20 4 give
            /// (1,2) and (3,4).
            /// </summary>
            private static List<CadPoint> pointsFrom(List<Pair> pairs, int code) {
                List<CadPoint> points = new List<CadPoint>(); double px = 0; bool started = false;
                foreach (Pair p in pairs) {
                    if (p.c == code) { px = parseNumber(p.v); started = true; }
                    else if (p.c == code + 10 && started) { points.Add(new CadPoint(px, parseNumber(p.v))); started = false; }
                }
                return points;
            }

            /// <summary>
            /// Builds a B-spline that passes through the fit points (11/21), allowing 2 to 256
            /// points and refusing closed or periodic flags (bits 1 and 2 of group 70). Parameters
            /// follow chord length scaled to [0,1]. Example: (0,0), (3,4), (3,10) give 0, 5/11 and
            /// 1. The control points are solved and passed to spline as a synthetic SPLINE record.
            /// </summary>
            private CadEntity fitSpline(Record r) {
                List<CadPoint> fit = pointsFrom(r.values, 11);
                int count = fit.Count;
                int degree = Math.Min(r.num(71, 3), count - 1);
                if (count < 2 || count > 256 || degree < 1 || (r.num(70, 0) & 3) != 0) {
                    warn("拟合样条参数不支持。");
                    return null;
                }
                double[] param = new double[count];
                for (int i = 1; i < count; i++) {
                    param[i] = param[i - 1] + CadEntity.Distance(fit[i], fit[i - 1]);
                }
                if (param[count - 1] < 1e-12) {
                    warn("拟合样条点重合。");
                    return null;
                }
                for (int i = 1; i < count; i++) {
                    param[i] /= param[count - 1];
                }
                // Clamped knots: the first degree + 1 are 0, the last degree + 1 are 1, and each
                // inner knot averages degree consecutive parameters. Example: 5 points at degree 3
                // give knots[4] = (p1 + p2 + p3) / 3.
                double[] knots = new double[count + degree + 1];
                for (int i = count; i < knots.Length; i++) {
                    knots[i] = 1;
                }
                for (int k = 1; k < count - degree; k++) {
                    for (int l = k; l < k + degree; l++) {
                        knots[k + degree] += param[l] / degree;
                    }
                }
                double[,] system = new double[count, count + 2];
                for (int row = 0; row < count; row++) {
                    double[] basis = new double[count + degree];
                    // With half-open spans every basis function is zero at u = 1, so the last row
                    // is pinned to the last control point.
                    if (row == count - 1) {
                        basis[count - 1] = 1;
                    } else {
                        for (int k = 0; k < basis.Length - 1; k++) {
                            basis[k] = param[row] >= knots[k] && param[row] < knots[k + 1] ? 1 : 0;
                        }
                        // Cox-de Boor recursion done in place; k rises, so basis[k + 1] still
                        // holds the previous level when it is read.
                        for (int level = 1; level <= degree; level++) {
                            for (int k = 0; k < count + degree - level; k++) {
                                double left = knots[k + level] - knots[k];
                                double right = knots[k + level + 1] - knots[k + 1];
                                basis[k] = (left > 0 ? (param[row] - knots[k]) * basis[k] / left : 0) +
                                    (right > 0 ? (knots[k + level + 1] - param[row]) * basis[k + 1] / right : 0);
                            }
                        }
                    }
                    for (int k = 0; k < count; k++) {
                        system[row, k] = basis[k];
                    }
                    system[row, count] = fit[row].X;
                    system[row, count + 1] = fit[row].Y;
                }
                // Gauss-Jordan elimination with partial pivoting solves for X and Y together,
                // since columns count and count + 1 hold both right-hand sides. Afterwards each
                // row holds one control point.
                for (int col = 0; col < count; col++) {
                    int pivot = col;
                    for (int row = col + 1; row < count; row++) {
                        if (Math.Abs(system[row, col]) > Math.Abs(system[pivot, col])) {
                            pivot = row;
                        }
                    }
                    if (Math.Abs(system[pivot, col]) < 1e-12) {
                        warn("拟合样条方程退化。");
                        return null;
                    }
                    for (int k = col; k < count + 2; k++) {
                        double swap = system[col, k];
                        system[col, k] = system[pivot, k];
                        system[pivot, k] = swap;
                    }
                    double divisor = system[col, col];
                    for (int k = col; k < count + 2; k++) {
                        system[col, k] /= divisor;
                    }
                    for (int row = 0; row < count; row++) {
                        if (row != col) {
                            double factor = system[row, col];
                            for (int k = col; k < count + 2; k++) {
                                system[row, k] -= factor * system[col, k];
                            }
                        }
                    }
                }
                // Values are written in round-trip "R" invariant format so that parseNumber reads
                // back exactly the solved numbers.
                Record result = new Record { type = "SPLINE" };
                result.values.Add(new Pair { c = 71, v = degree.ToString() });
                foreach (double knot in knots) {
                    result.values.Add(new Pair { c = 40, v = knot.ToString("R", CultureInfo.InvariantCulture) });
                }
                for (int i = 0; i < count; i++) {
                    result.values.Add(new Pair { c = 10, v = system[i, count].ToString("R", CultureInfo.InvariantCulture) });
                    result.values.Add(new Pair { c = 20, v = system[i, count + 1].ToString("R", CultureInfo.InvariantCulture) });
                }
                // Nonzero start or end tangents (12, 13) are refused even though the solve has
                // already run.
                if (CadEntity.Distance(r.point(12), new CadPoint(0, 0)) > 1e-12 || CadEntity.Distance(r.point(13), new CadPoint(0, 0)) > 1e-12) {
                    warn(UiText.FitTangents);
                    return null;
                }
                return spline(result);
            }

            /// <summary>
            /// Samples a (possibly rational) NURBS curve into a polyline. Weights from 41 are used
            /// only when there is one per control point. A record with neither control points nor
            /// knots goes to the fit-point path. Example: degree 3, four control points and knots
            /// 0,0,0,0,1,1,1,1 give one span and 13 points.
            /// </summary>
            private CadEntity spline(Record r) {
                List<CadPoint> control = pointsFrom(r.values, 10);
                double[] knots = r.values.Where(v => v.c == 40).Select(v => parseNumber(v.v)).ToArray();
                double[] rational = r.values.Where(v => v.c == 41).Select(v => parseNumber(v.v)).ToArray();
                int degree = r.num(71, 3);
                if (control.Count == 0 && knots.Length == 0) {
                    return fitSpline(r);
                }
                if (degree < 1 || degree > 10 || control.Count <= degree ||
                    knots.Length != control.Count + degree + 1) {
                    warn("NURBS 样条数据无效。"); return null;
                }
                for (int i = 1; i < knots.Length; i++) {
                    if (knots[i] < knots[i - 1]) {
                        warn("样条节点非递增。"); return null;
                    }
                }
                CadEntity e = new CadEntity { EntityType = "LWPOLYLINE", Closed = (r.num(70, 0) & 1) != 0 };
                // Empty spans with equal knots are skipped, and each later span skips its first
                // sample because it matches the previous span's last point.
                for (int span = degree; span < control.Count; span++) {
                    double start = knots[span], end = knots[span + 1];
                    if (end <= start) {
                        continue;
                    }
                    for (int s = 0; s <= 12; s++) {
                        if (s == 0 && e.Points.Count > 0) {
                            continue;
                        }
                        double u = start + (end - start) * s / 12.0;
                        double[] paramX = new double[degree + 1], paramY = new double[degree + 1], weights = new double[degree + 1];
                        for (int i = 0; i <= degree; i++) {
                            int point = span - degree + i;
                            weights[i] = rational.Length == control.Count ? rational[point] : 1;
                            paramX[i] = control[point].X * weights[i];
                            paramY[i] = control[point].Y * weights[i];
                        }
                        // de Boor's algorithm in homogeneous coordinates; i falls, so index i - 1
                        // still holds the previous level's value. A zero knot gap counts as a = 0.
                        for (int level = 1; level <= degree; level++) {
                            for (int i = degree; i >= level; i--) {
                                int source = span - degree + i;
                                double den = knots[source + degree - level + 1] - knots[source];
                                double a = den == 0 ? 0 : (u - knots[source]) / den;
                                paramX[i] = (1 - a) * paramX[i - 1] + a * paramX[i];
                                paramY[i] = (1 - a) * paramY[i - 1] + a * paramY[i];
                                weights[i] = (1 - a) * weights[i - 1] + a * weights[i];
                            }
                        }
                        if (Math.Abs(weights[degree]) > 1e-12) {
                            e.Points.Add(new CadPoint(paramX[degree] / weights[degree], paramY[degree] / weights[degree]));
                        }
                    }
                }
                // A curve with fewer than two points is dropped without a warning.
                return e.Points.Count <= 1 ? null : e;
            }

            /// <summary>
            /// Finds the layout a record belongs to. Group 410 decides directly; otherwise the
            /// owner chain (330 outside 102 groups) is followed through at most 64 records to a
            /// BLOCK_RECORD. *Model_Space means Model, and any other block record takes the name of
            /// the LAYOUT its 340 handle points to. Records that fail fall back to group 67: zero
            /// gives Model, anything else "Layout1". Results are cached per record.
            /// </summary>
            private string resolveSpace(Record r) {
                string cached;
                if (spaceCache.TryGetValue(r, out cached)) {
                    return cached;
                }
                Record cursor = r; HashSet<Record> seen = new HashSet<Record>();
                string result = null;
                while (cursor != null && seen.Count < 64 && seen.Add(cursor)) {
                    string owner = cursor.s(410, "");
                    if (owner != "") { result = string.Equals(owner, "Model", StringComparison.OrdinalIgnoreCase) ? "Model" : owner; break; }
                    if (cursor.type == "BLOCK_RECORD") {
                        if (string.Equals(cursor.s(2, ""), "*Model_Space", StringComparison.OrdinalIgnoreCase)) { result = "Model"; break; }
                        Record layout; if (entitiesByHandle.TryGetValue(cursor.s(340, ""), out layout) && layout.type == "LAYOUT") {
                            result = layout.named("AcDbLayout", 1, "");
                            if (result == "" && !layout.values.Any(p => p.c == 100)) { result = layout.s(1, ""); }
                        }
                        break;
                    }
                    Record nextOwner;
                    cursor = entitiesByHandle.TryGetValue(cursor.owner(), out nextOwner) ? nextOwner : null;
                }
                if (string.IsNullOrEmpty(result)) { result = r.num(67, 0) == 0 ? "Model" : "Layout1"; }
                spaceCache[r] = result;
                return result;
            }

            private void collectRoot(List<Record> records, List<ClipBoundary> clips) {
                // The root context: identity placement, no parent layer, white as the enclosing
                // color, visible, an owner list holding only this space's tag, and an empty
                // case-insensitive stack.
                collect(records, Tr.identity, null, Color.White, true, new List<string> { "\u0001space:" + importSpace },
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase), clips);
            }

            private void checkMemory() {
                // Only every 32768th call (low 15 bits of the counter zero) asks the system; below
                // 192 MB of free physical memory the import stops with an exception.
                if ((++memoryCounter & 32767) != 0) {
                    return;
                }
                MemoryStatus memory = new MemoryStatus();
                memory.length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
                if (GlobalMemoryStatusEx(ref memory) && memory.availablePhysical < 192uL << 20) {
                    throw new InvalidDataException("可用内存不足（<192 MB），已停止导入以避免系统无响应。");
                }
            }

            public void collectAll(List<Record> records, bool lazy = false) {
                // Model space is collected first, without its VIEWPORT records, and the result is
                // snapshotted for the layout passes. Model is listed as a layout only when it
                // produced entities, while every paper space is listed even before it is loaded.
                List<Record> model = records.Where(r => string.Equals(resolveSpace(r), "Model", StringComparison.OrdinalIgnoreCase) &&
                    r.type != "VIEWPORT").ToList();
                importSpace = "Model";
                collectRoot(model, new List<ClipBoundary>());
                modelPrims = data.Entities.ToArray();
                if (modelPrims.Length != 0) { data.Layouts.Add("Model"); data.LoadedLayouts.Add("Model"); }
                spaces = records.Where(r => !string.Equals(resolveSpace(r), "Model", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(resolveSpace).ToDictionary(g => g.Key, g => g.ToList());
                foreach (string space in spaces.Keys) { data.Layouts.Add(space); }
                if (!lazy) {
                    foreach (string space in spaces.Keys) {
                        collectSpace(space);
                    }
                } else {
                    // Lazy mode hands out collectSpace for later loading. When model space is
                    // empty, layouts are loaded in order until one yields entities, so the
                    // document is not empty.
                    if (spaces.Count > 0) {
                        data.LayoutLoader = collectSpace;
                    }
                    if (modelPrims.Length == 0) {
                        foreach (string space in spaces.Keys) {
                            collectSpace(space);
                            if (data.Entities.Count > 0) { break; }
                        }
                    }
                }
                // Opens on Model when it has entities, otherwise on the first loaded layout, and
                // "Model" when none loaded.
                data.CurrentSpace = !data.Layouts.Contains("Model") ?
                    data.LoadedLayouts.FirstOrDefault() ?? "Model" : "Model";
            }

            /// <summary>
            /// Loads one paper layout once. Model entities are copied through each qualifying
            /// viewport, and then the layout's own records are collected. On any failure, the
            /// entities added by this call are removed and the error is rethrown; the layout stays
            /// unloaded, so a retry starts fresh.
            /// </summary>
            private void collectSpace(string name) {
                if (data.LoadedLayouts.Contains(name)) {
                    return;
                }
                int start = data.Entities.Count;
                // Recomputed because this may run long after the first pass; an empty list gives
                // 0.
                lastId = data.Entities.Select(p => p.Id).DefaultIfEmpty().Max();
                List<Record> records = spaces[name];
                importSpace = name;
                try {
                    // Only viewports with an id above 1, a positive status, bit 131072 of group 90
                    // clear and positive width, height and view height are used.
                    foreach (Record vp in records.Where(r => r.type == "VIEWPORT" && r.num(69, 2) > 1 && r.num(68, 1) > 0 &&
                            (r.num(90, 0) & 131072) == 0 && r.af(40, 0) > 0 && r.af(41, 0) > 0 && r.af(45, 0) > 0)) {
                        // Viewports with bit 1 of group 90 set or a view direction (16/26/36) that
                        // does not point straight along +Z are listed as unsupported and skipped.
                        if ((vp.num(90, 0) & 1) != 0 || Math.Abs(vp.af(16, 0)) > 1e-9 || Math.Abs(vp.af(26, 0)) > 1e-9 || vp.af(36, 1) < 0) {
                            issue(UiText.ViewportView + importSpace);
                            continue;
                        }
                        // Scale is paper height over model view height, for example 100 / 1000 =
                        // 0.1. The view rotates by minus the twist (51), scales, and shifts the
                        // target (17) and view centre (12) onto the paper centre (10). Example: no
                        // twist, scale 0.1, centre (50,50), target (0,0), view centre (500,500)
                        // map model (500,500) to (50,50).
                        double scale = vp.af(41, 1) / vp.af(45, 1);
                        double twist = -vp.af(51, 0) * Math.PI / 180;
                        double cos = Math.Cos(twist) * scale, sin = Math.Sin(twist) * scale;
                        Tr view = new Tr { m00 = cos, m10 = sin, m01 = -sin, m11 = cos };
                        CadPoint target = view.vector(vp.point(17));
                        CadPoint center = vp.point(10);
                        CadPoint viewCenter = vp.point(12);
                        view.m02 = center.X - target.X - viewCenter.X * scale;
                        view.m12 = center.Y - target.Y - viewCenter.Y * scale;
                        double halfWidth = vp.af(40, 1) / 2, halfHeight = vp.af(41, 1) / 2;
                        ClipBoundary frame = new ClipBoundary(new List<CadPoint> {
                            new CadPoint(center.X - halfWidth, center.Y - halfHeight), new CadPoint(center.X + halfWidth, center.Y - halfHeight),
                            new CadPoint(center.X + halfWidth, center.Y + halfHeight), new CadPoint(center.X - halfWidth, center.Y + halfHeight) });
                        List<ClipBoundary> frameClips = new List<ClipBoundary> { frame };
                        // A clip entity given by handle is built in its own coordinates and must
                        // be closed; its outline then clips alongside the viewport frame.
                        string clipHandle = vp.s(340, "");
                        if (clipHandle != "" && clipHandle != "0") {
                            Record clipRecord;
                            if (!entitiesByHandle.TryGetValue(clipHandle, out clipRecord)) { issue("布局视口裁剪边界缺失：" + importSpace); continue; }
                            CadEntity boundary = normalize(clipRecord);
                            if (boundary == null || !boundary.Closed) { issue(UiText.ViewportClip + importSpace); continue; }
                            frameClips.Add(new ClipBoundary(boundary.GetOutlinePoints()));
                        }
                        // Layer handles frozen in this viewport (331) are turned into names; an
                        // unknown handle maps to "".
                        HashSet<string> frozen = new HashSet<string>(vp.values.Where(p => p.c == 331).Select(p => {
                            Record layerDef; return entitiesByHandle.TryGetValue(p.v, out layerDef) ? layerDef.s(2, "") : "";
                        }));
                        // Keyed by the clip list's identity, so model entities that share one clip
                        // list also share one transformed list.
                        Dictionary<List<ClipBoundary>, List<ClipBoundary>> added = new Dictionary<List<ClipBoundary>, List<ClipBoundary>>();
                        if (modelBounds == null) {
                            modelBounds = modelPrims.Select(e => e.Bounds).ToArray();
                        }
                        for (int n = 0; n < modelPrims.Length; n++) {
                            CadEntity source = modelPrims[n];
                            checkMemory();
                            if (frozen.Contains(source.Layer) || source.OwnerLayers.Any(frozen.Contains)) {
                                continue;
                            }
                            // A cheap pretest on the transformed corners of the cached bounds; the
                            // exact geometry bounds are checked again after the full transform.
                            CadRect b = modelBounds[n];
                            CadRect moved = CadRect.FromPoints(new[] { view.apply(new CadPoint(b.Left, b.Top)), view.apply(new CadPoint(b.Right, b.Top)),
                                view.apply(new CadPoint(b.Right, b.Bottom)), view.apply(new CadPoint(b.Left, b.Bottom)) });
                            if (moved.Right < frame.Bounds.Left || moved.Left > frame.Bounds.Right ||
                                    moved.Bottom < frame.Bounds.Top || moved.Top > frame.Bounds.Bottom) {
                                continue;
                            }
                            CadEntity copy = source.Clone();
                            copy.LayoutName = importSpace;
                            // The model space tag is swapped for this layout's, so visibility
                            // rules treat the copy as part of the layout.
                            copy.OwnerLayers = source.OwnerLayers.Where(l => !l.StartsWith("\u0001space:"))
                                .Concat(new[] { "\u0001space:" + importSpace }).ToList();
                            List<ClipBoundary> childClips;
                            if (!added.TryGetValue(source.Clips, out childClips)) {
                                childClips = source.Clips.Select(c => new ClipBoundary(c.Points.Select(view.apply).ToList())).Concat(frameClips).ToList();
                                added[source.Clips] = childClips;
                            }
                            copy.Clips = childClips;
                            transformed(copy, view);
                            CadRect placed = copy.GeometryBounds;
                            if (placed.Right < frame.Bounds.Left || placed.Left > frame.Bounds.Right ||
                                    placed.Bottom < frame.Bounds.Top || placed.Top > frame.Bounds.Bottom) {
                                continue;
                            }
                            copy.Id = ++lastId;
                            data.Entities.Add(copy);
                        }
                    }
                    // Paper-space geometry is collected after the viewports, unclipped, and
                    // without the viewport records themselves.
                    collectRoot(records.Where(r => r.type != "VIEWPORT").ToList(), new List<ClipBoundary>());
                    data.LoadedLayouts.Add(name);
                } catch {
                    data.Entities.RemoveRange(start, data.Entities.Count - start);
                    throw;
                }
            }

            /// <summary>
            /// Values are written with invariant culture so that parseNumber reads them back.
            /// </summary>
            private static void add(Record r, int code, object value) {
                r.values.Add(new Pair { c = code, v = Convert.ToString(value, CultureInfo.InvariantCulture) });
            }

            private static void addPoint(Record r, int code, CadPoint p) {
                add(r, code, p.X);
                add(r, code + 10, p.Y);
            }

            /// <summary>
            /// Replaces a LEADER with synthetic records: an LWPOLYLINE through its vertices and,
            /// when arrow flag 71 is nonzero (default 1), an arrowhead at the first vertex. Color
            /// group 62 is 0 on each synthetic record. A spline leader (72) is listed and still
            /// drawn straight.
            /// </summary>
            private List<Record> leaderSub(Record r) {
                List<CadPoint> points = pointsFrom(r.values, 10);
                List<Record> result = new List<Record>();
                if (points.Count < 2) {
                    return result;
                }
                Record line = new Record { type = "LWPOLYLINE" };
                add(line, 62, 0);
                add(line, 70, 0);
                foreach (CadPoint point in points) {
                    addPoint(line, 10, point);
                }
                result.Add(line);
                if (r.num(72, 0) != 0) {
                    issue(UiText.LeaderSpline);
                }
                if (r.num(71, 1) == 0) {
                    return result;
                }
                Record dimStyle;
                dimStyles.TryGetValue(r.s(3, "Standard"), out dimStyle);
                // Arrow size starts from the leader's DIMSTYLE (named in group 3): scale 40 and
                // size 41, or 1 and 2.5 without a style.
                double scale = dimStyle == null ? 1 : dimStyle.af(40, 1);
                double arrow = dimStyle == null ? 2.5 : dimStyle.af(41, 2.5);
                string arrowBlock = dimStyle == null ? "" : dimStyle.s(341, "");
                bool overrides = false;
                // After the "DSTYLE" xdata marker, each 1070 pair names a dimension variable and
                // the next pair holds its value, which ++i consumes. Example: 1070 41 followed by
                // 1040 5 sets the arrow size to 5; 40 sets scale and 341 the arrow block handle.
                for (int i = 0; i < r.values.Count; i++) {
                    Pair pair = r.values[i];
                    if (pair.c == 1000 && pair.v == "DSTYLE") {
                        overrides = true;
                    }
                    int code;
                    if (overrides && pair.c == 1070 && i + 1 < r.values.Count && int.TryParse(pair.v, out code)) {
                        Pair value = r.values[++i];
                        if (code == 40) {
                            scale = parseNumber(value.v);
                        } else if (code == 41) {
                            arrow = parseNumber(value.v);
                        } else if (code == 341) {
                            arrowBlock = value.v;
                        }
                    }
                }
                // A zero scale counts as 1 and a negative one by its absolute value. Example: size
                // 2.5 with scale 4 gives 10. A nonpositive result means no arrow.
                arrow *= scale == 0 ? 1 : Math.Abs(scale);
                if (arrow <= 0) {
                    return result;
                }
                CadPoint tip = points[0];
                int next = 1;
                // Skips vertices equal to the tip; when every vertex is the tip, no arrow is
                // drawn.
                while (next < points.Count && CadEntity.Distance(tip, points[next]) < 1e-12) {
                    next++;
                }
                if (next == points.Count) {
                    return result;
                }
                double length = CadEntity.Distance(tip, points[next]);
                double dx = (points[next].X - tip.X) / length, dy = (points[next].Y - tip.Y) / length;
                if (arrowBlock != "" && arrowBlock != "0") {
                    string blockName;
                    if (blockNames.TryGetValue(arrowBlock, out blockName) && blocks.ContainsKey(blockName)) {
                        Record insert = new Record { type = "INSERT" };
                        add(insert, 62, 0);
                        add(insert, 2, blockName);
                        addPoint(insert, 10, tip);
                        add(insert, 41, arrow);
                        add(insert, 42, arrow);
                        // The block arrow is scaled to the arrow size and rotated to point from
                        // the next vertex back toward the tip.
                        add(insert, 50, Math.Atan2(-dy, -dx) * 180 / Math.PI);
                        result.Add(insert);
                        return result;
                    }
                    issue("引线自定义箭头块缺失：" + arrowBlock);
                    return result;
                }
                Record head = new Record { type = "SOLID" };
                // The default arrow is a triangle arrow long and arrow / 3 wide. Example: tip
                // (0,0), next (10,0) and arrow 3 give (3, 0.5) and (3, -0.5); group 13 repeats the
                // right corner.
                CadPoint left = new CadPoint(tip.X + dx * arrow - dy * arrow / 6, tip.Y + dy * arrow + dx * arrow / 6);
                CadPoint right = new CadPoint(tip.X + dx * arrow + dy * arrow / 6, tip.Y + dy * arrow - dx * arrow / 6);
                addPoint(head, 10, tip);
                addPoint(head, 11, left);
                addPoint(head, 12, right);
                addPoint(head, 13, right);
                add(head, 62, 0);
                result.Add(head);
                return result;
            }

            /// <summary>
            /// Answers come from a process-wide, case-insensitive cache. A name missing from the
            /// installed list still counts as installed when a FontFamily can be constructed for
            /// it.
            /// </summary>
            private static bool isInstalled(string family) {
                bool installed;
                if (availability.TryGetValue(family, out installed)) {
                    return installed;
                }
                installed = installedFonts.Contains(family);
                if (!installed) {
                    try {
                        using (new FontFamily(family)) {
                            installed = true;
                        }
                    } catch (ArgumentException) {
                    }
                }
                availability[family] = installed;
                return installed;
            }

            /// <summary>
            /// Read once when the type is first used; each family is disposed after its name is
            /// taken.
            /// </summary>
            private static HashSet<string> installedFontFamilies() {
                using (InstalledFontCollection fonts = new InstalledFontCollection()) {
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (FontFamily family in fonts.Families) {
                        names.Add(family.Name);
                        family.Dispose();
                    }
                    return names;
                }
            }

            private static bool isShx(string file) {
                return file.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// SHX files always map through fontFamily. Otherwise a nonblank family from the
            /// style's xdata wins over the file name.
            /// </summary>
            private string resolveFont(string file, string family) {
                if (isShx(file)) {
                    return fontFamily(file);
                }
                return !string.IsNullOrWhiteSpace(family) ? family : fontFamily(file);
            }

            /// <summary>
            /// The family is the first 1000 string after a 1001 "ACAD" application marker. Example:
            /// 1001 ACAD, 1000 Arial gives "Arial". A later style with the same name replaces the
            /// earlier one.
            /// </summary>
            public void addStyle(Record r) {
                string name = r.s(2, "Standard");
                string file = r.s(3, "");
                string family = "";
                bool acad = false;
                foreach (Pair p in r.values) {
                    if (p.c == 1001) {
                        acad = p.v == "ACAD";
                    } else if (acad && p.c == 1000) {
                        family = p.v;
                        break;
                    }
                }
                styles[name] = r;
                styleFonts[name] = resolveFont(file, family);
            }

            /// <summary>
            /// A missing style marks the text as substituted and leaves the font unset. An SHX font
            /// is substituted when FindShx finds no file; a TrueType font is substituted when it is
            /// neither installed nor found by FindFont. A font found by file but not installed gets
            /// an explicit glyph basis.
            /// </summary>
            private void applyStyle(CadEntity e, string name) {
                e.TextStyle = name;
                string family;
                if (!styleFonts.TryGetValue(name, out family)) {
                    issue("缺少文字样式：" + name + "，使用系统字体代替。");
                    e.FontSubstituted = true;
                    return;
                }
                e.FontName = family;
                Record style;
                if (styles.TryGetValue(name, out style)) {
                    e.FontFile = style.s(3, "");
                    e.BigFontFile = style.s(4, "");
                }
                e.FontSubstituted = isShx(e.FontFile) ? AATFontHelper.FindShx(e.FontFile) == null :
                    !isInstalled(family) && AATFontHelper.FindFont(e.FontFile, family) == null;
                if (!isShx(e.FontFile) && !isInstalled(family)) {
                    if (e.FontSubstituted) {
                        issue("缺少系统字体：" + family + "（样式 " + name + "），显示为替代字体。");
                        return;
                    }
                    e.TextBasis = TextGlyphRenderer.GlyphMatrix(e);
                }
            }

            /// <summary>
            /// Only SHX text is checked; a missing or incomplete outline marks it substituted and
            /// names the font and big font files.
            /// </summary>
            private void applyGlyphs(CadEntity e) {
                if (!isShx(e.FontFile)) {
                    return;
                }
                TextOutline glyphs = TextGlyphRenderer.GetOutline(e);
                e.FontSubstituted = glyphs == null || !glyphs.IsComplete;
                if (e.FontSubstituted) {
                    issue("文字样式 " + e.TextStyle + " 的 " + e.FontFile + (e.BigFontFile == "" ? "" : " + " + e.BigFontFile) + UiText.ShxMissing);
                }
            }

            /// <summary>
            /// Reads the REGION's ACIS text from its 1 and 3 groups, mapping each character above a
            /// space to 159 minus its code (applying the map twice restores a character). Records
            /// split at '#', and a "$n" reference is the index of the nth record. Each loop follows
            /// coedge links back to its start, joining straight and planar elliptical edges into a
            /// ring. Data errors, bad numbers and short records become a warning; other exceptions
            /// propagate.
            /// </summary>
            private CadEntity sat(Record r) {
                try {
                    string decoded = new string(string.Concat(r.values.Where(p => p.c == 1 || p.c == 3).Select(p => p.v))
                        .Select(c => c > ' ' ? (char)(159 - c) : c).ToArray());
                    string[] chunks = decoded.Split('#');
                    List<string[]> nodes = new List<string[]>();
                    int headerAt = chunks[0].IndexOf("asmheader ", StringComparison.Ordinal);
                    if (headerAt < 0) {
                        throw new InvalidDataException(UiText.SatHeader);
                    }
                    nodes.Add(chunks[0].Substring(headerAt).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    for (int i = 1; i < chunks.Length; i++) {
                        string[] tokens = chunks[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length != 0) {
                            nodes.Add(tokens);
                        }
                    }
                    Func<string, int> reference = v => v.StartsWith("$") ? int.Parse(v.Substring(1)) : -1;
                    Func<int, string[]> node = id => {
                        if (id < 0 || id >= nodes.Count) {
                            throw new InvalidDataException("SAT 引用无效 " + id.ToString());
                        }
                        return nodes[id];
                    };
                    Func<int, CadPoint> vertex = id => {
                        string[] vertexNode = node(id);
                        if (vertexNode[0] != "vertex" && vertexNode[0] != "tvertex-vertex") {
                            throw new InvalidDataException("SAT 顶点类型不支持");
                        }
                        string[] pointNode = node(reference(vertexNode[6]));
                        if (pointNode[0] != "point") {
                            throw new InvalidDataException("SAT 顶点缺少坐标");
                        }
                        return new CadPoint(parseNumber(pointNode[4]), parseNumber(pointNode[5]));
                    };
                    CadEntity region = new CadEntity { EntityType = "REGION", Closed = true };
                    // Fields are read at fixed token positions of each record: the loop's first
                    // coedge, each coedge's next coedge, edge and sense, and each edge's vertices,
                    // parameters and curve.
                    foreach (string[] loop in nodes.Where(n => n[0] == "loop")) {
                        int first = reference(loop[5]);
                        int current = first;
                        HashSet<int> seen = new HashSet<int>();
                        List<CadPoint> ring = new List<CadPoint>();
                        do {
                            // A repeated coedge, or more than 100000 of them, ends the walk as
                            // invalid instead of looping forever.
                            if (!seen.Add(current) || seen.Count > 100000) {
                                throw new InvalidDataException("SAT 边界循环无效");
                            }
                            string[] coedge = node(current);
                            if (coedge[0] != "coedge") {
                                throw new InvalidDataException(UiText.SatCoedge);
                            }
                            string[] edge = node(reference(coedge[7]));
                            if (edge[0] != "edge") {
                                throw new InvalidDataException("SAT edge 无效");
                            }
                            CadPoint start = vertex(reference(edge[4]));
                            CadPoint end = vertex(reference(edge[6]));
                            double t0 = parseNumber(edge[5]);
                            double t1 = parseNumber(edge[7]);
                            string[] curve = node(reference(edge[9]));
                            List<CadPoint> part = new List<CadPoint>();
                            if (curve[0] == "straight-curve") {
                                part.Add(start);
                                part.Add(end);
                            } else if (curve[0] == "ellipse-curve") {
                                double centerX = parseNumber(curve[4]), centerY = parseNumber(curve[5]);
                                double normalX = parseNumber(curve[7]), normalY = parseNumber(curve[8]), normalZ = parseNumber(curve[9]);
                                double majorX = parseNumber(curve[10]), majorY = parseNumber(curve[11]), majorZ = parseNumber(curve[12]);
                                double ratio = parseNumber(curve[13]);
                                if (Math.Abs(normalX) > 1e-9 || Math.Abs(normalY) > 1e-9 || Math.Abs(majorZ) > 1e-8 || Math.Abs(normalZ) < 0.9) {
                                    throw new InvalidDataException(UiText.SatEllipse);
                                }
                                // The minor axis is the major axis turned 90 degrees about the
                                // normal and scaled by the ratio. Example: normal Z 1, major (2,0)
                                // and ratio 0.5 give a minor axis of (0,1).
                                double minorX = -normalZ * majorY * ratio;
                                double minorY = normalZ * majorX * ratio;
                                int steps = Math.Max(2, Math.Min(2048, (int)Math.Ceiling(Math.Abs(t1 - t0) * 90 / Math.PI)));
                                for (int k = 0; k <= steps; k++) {
                                    double t = t0 + (t1 - t0) * k / steps;
                                    part.Add(new CadPoint(centerX + majorX * Math.Cos(t) + minorX * Math.Sin(t),
                                        centerY + majorY * Math.Cos(t) + minorY * Math.Sin(t)));
                                }
                                // The allowed end gap grows with the centre's distance from the
                                // origin. Example: centre (50000, 0) gives 0.5; the sampled ends
                                // are then snapped onto the vertices.
                                double tolerance = Math.Max(0.001, Math.Max(Math.Abs(centerX), Math.Abs(centerY)) * 1e-5);
                                if (CadEntity.Distance(part[0], start) > tolerance || CadEntity.Distance(part[part.Count - 1], end) > tolerance) {
                                    throw new InvalidDataException(UiText.SatEllipseEnds + CadEntity.Distance(part[0], start).ToString("G5") +
                                        "/" + CadEntity.Distance(part[part.Count - 1], end).ToString("G5"));
                                }
                                part[0] = start;
                                part[part.Count - 1] = end;
                            } else {
                                throw new InvalidDataException("SAT 曲线类型 " + curve[0]);
                            }
                            // Reversed coedges run their edge backwards, so each part starts where
                            // the ring's last point ends.
                            if (coedge[8] == "reversed" || coedge[8] == "I") {
                                part.Reverse();
                            }
                            if (ring.Count > 0 && CadEntity.Distance(ring[ring.Count - 1], part[0]) > 0.001) {
                                throw new InvalidDataException("SAT 边界不连续");
                            }
                            if (ring.Count != 0) {
                                ring.AddRange(part.Skip(1));
                            } else {
                                ring.AddRange(part);
                            }
                            current = reference(coedge[4]);
                        } while (current != first);
                        if (ring.Count < 3 || CadEntity.Distance(ring[0], ring[ring.Count - 1]) > 0.001) {
                            throw new InvalidDataException("SAT 边界未闭合");
                        }
                        region.Loops.Add(ring);
                    }
                    if (region.Loops.Count == 0) {
                        throw new InvalidDataException("SAT 没有边界");
                    }
                    region.Points = region.Loops.SelectMany(p => p).ToList();
                    return region;
                } catch (Exception ex) {
                    if (!(ex is InvalidDataException) && !(ex is FormatException) && !(ex is IndexOutOfRangeException)) {
                        throw;
                    }
                    warn("面域未能导入 " + r.s(5, "") + "：" + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Builds a filled outline for polylines with width. POLYLINE vertex widths fall back
            /// to the header's 40/41, and LWPOLYLINE widths start from the constant width 43. With
            /// no positive width, a negative width or a segment of zero total width, it returns
            /// null; the last case also adds a message.
            /// </summary>
            private CadEntity widePolyline(Record r) {
                List<CadPoint> verts = new List<CadPoint>();
                List<double> startWidths = new List<double>(), endWidths = new List<double>();
                List<double> bulges = new List<double>();
                double constant = r.af(43, 0);
                if (r.type == "POLYLINE") {
                    foreach (Record v in r.subs) {
                        verts.Add(v.point(10));
                        startWidths.Add(v.af(40, r.af(40, 0)));
                        endWidths.Add(v.af(41, r.af(41, 0)));
                        bulges.Add(v.af(42, 0));
                    }
                } else {
                    double px = 0, py = 0, sw = constant, ew = constant, bulge = 0; bool started = false;
                    foreach (Pair p in r.values) {
                        if (p.c == 10) {
                            if (started) { verts.Add(new CadPoint(px, py)); startWidths.Add(sw); endWidths.Add(ew); bulges.Add(bulge); }
                            px = parseNumber(p.v); py = 0; sw = ew = constant; bulge = 0; started = true;
                        } else if (started) {
                            if (p.c == 20) { py = parseNumber(p.v); }
                            else if (p.c == 40) { sw = parseNumber(p.v); }
                            else if (p.c == 41) { ew = parseNumber(p.v); }
                            else if (p.c == 42) { bulge = parseNumber(p.v); }
                        }
                    }
                    if (started) { verts.Add(new CadPoint(px, py)); startWidths.Add(sw); endWidths.Add(ew); bulges.Add(bulge); }
                }
                if (verts.Count < 2 || !startWidths.Concat(endWidths).Any(w => w > 0)) {
                    return null;
                }
                bool closed = (r.num(70, 0) & 1) != 0;
                int segments = closed ? verts.Count : verts.Count - 1;
                List<Edge> edges = new List<Edge>();
                for (int i = 0; i < segments; i++) {
                    CadPoint from = verts[i];
                    CadPoint to = verts[(i + 1) % verts.Count];
                    if (CadEntity.Distance(from, to) < 1e-12) {
                        continue;
                    }
                    if (startWidths[i] < 0 || endWidths[i] < 0) {
                        return null;
                    }
                    if (startWidths[i] + endWidths[i] <= 0) {
                        issue(UiText.ZeroWidth);
                        return null;
                    }
                    // Bulged segments are split into arc points first, and each sub-segment gets
                    // its own offset edge.
                    List<CadPoint> path = new List<CadPoint> { from };
                    addBulge(path, from, to, bulges[i]);
                    path.Add(to);
                    for (int k = 0; k + 1 < path.Count; k++) {
                        CadPoint a = path[k];
                        CadPoint b = path[k + 1];
                        double length = CadEntity.Distance(a, b);
                        if (length < 1e-12) {
                            continue;
                        }
                        double nx = -(b.Y - a.Y) / length;
                        double ny = (b.X - a.X) / length;
                        // Width changes linearly with the sub-segment index, not with length.
                        // Example: widths 2 to 4 over two sub-segments give half-widths 1 to 1.5,
                        // then 1.5 to 2.
                        double wa = (startWidths[i] + (endWidths[i] - startWidths[i]) * k / (path.Count - 1)) * 0.5;
                        double wb = (startWidths[i] + (endWidths[i] - startWidths[i]) * (k + 1) / (path.Count - 1)) * 0.5;
                        edges.Add(new Edge {
                            leftStart = new CadPoint(a.X + nx * wa, a.Y + ny * wa),
                            leftEnd = new CadPoint(b.X + nx * wb, b.Y + ny * wb),
                            rightStart = new CadPoint(a.X - nx * wa, a.Y - ny * wa),
                            rightEnd = new CadPoint(b.X - nx * wb, b.Y - ny * wb),
                            halfWidth = Math.Max(wa, wb)
                        });
                    }
                }
                if (edges.Count == 0) {
                    return null;
                }
                List<CadPoint> left = ribbonSide(edges, true, closed);
                List<CadPoint> right = ribbonSide(edges, false, closed);
                // A closed ribbon gives two loops, one for each side; an open one joins the left
                // side and the reversed right side into a single loop.
                if (closed) {
                    return new CadEntity { EntityType = "FILL", Closed = true, Points = left.Concat(right).ToList(), Loops = new List<List<CadPoint>> { left, right } };
                }
                right.Reverse();
                left.AddRange(right);
                return new CadEntity { EntityType = "FILL", Closed = true, Points = left, Loops = new List<List<CadPoint>> { left } };
            }

            /// <summary>
            /// Joins one side's offset edges. Neighbouring offset lines meet at their intersection
            /// when it lies within 20 half-widths of the previous end; otherwise both ends are
            /// kept. Example: path (0,0), (10,0), (10,10) with half-width 1 gives the left corner
            /// (9,1). An open side also keeps the first start and the last end.
            /// </summary>
            private static List<CadPoint> ribbonSide(List<Edge> edges, bool left, bool closed) {
                List<CadPoint> result = new List<CadPoint>();
                for (int i = 0; i < edges.Count; i++) {
                    Edge edge = edges[i];
                    CadPoint start = left ? edge.leftStart : edge.rightStart;
                    if (i == 0 && !closed) {
                        result.Add(start);
                        continue;
                    }
                    Edge previous = edges[(i + edges.Count - 1) % edges.Count];
                    CadPoint previousEnd = left ? previous.leftEnd : previous.rightEnd;
                    CadPoint previousStart = left ? previous.leftStart : previous.rightStart;
                    CadPoint end = left ? edge.leftEnd : edge.rightEnd;
                    double dx1 = previousEnd.X - previousStart.X, dy1 = previousEnd.Y - previousStart.Y;
                    double dx2 = end.X - start.X, dy2 = end.Y - start.Y;
                    double det = dx1 * dy2 - dy1 * dx2;
                    if (Math.Abs(det) > 1e-15) {
                        double t = ((start.X - previousStart.X) * dy2 - (start.Y - previousStart.Y) * dx2) / det;
                        CadPoint corner = new CadPoint(previousStart.X + t * dx1, previousStart.Y + t * dy1);
                        if (CadEntity.Distance(corner, previousEnd) <= 20 * Math.Max(edge.halfWidth, previous.halfWidth) + 1e-9) {
                            result.Add(corner);
                            continue;
                        }
                    }
                    result.Add(previousEnd);
                    if (CadEntity.Distance(previousEnd, start) > 1e-12) {
                        result.Add(start);
                    }
                }
                if (!closed) {
                    Edge last = edges[edges.Count - 1];
                    result.Add(left ? last.leftEnd : last.rightEnd);
                }
                return result;
            }

            /// <summary>
            /// Dictionary entries are a group 3 name followed by a handle pair. A null dictionary
            /// gives null, so lookups can be chained.
            /// </summary>
            private Record dictionaryEntry(Record dictionary, string name) {
                if (dictionary == null) {
                    return null;
                }
                for (int i = 0; i + 1 < dictionary.values.Count; i++) {
                    Record entry;
                    if (dictionary.values[i].c == 3 && dictionary.values[i].v == name &&
                            entitiesByHandle.TryGetValue(dictionary.values[i + 1].v, out entry)) {
                        return entry;
                    }
                }
                return null;
            }

            /// <summary>
            /// Reads an insert's spatial clip through extension dictionary 360, then ACAD_FILTER,
            /// then SPATIAL; a zero 71 means no clip. Two points form a rectangle. With 24 or more
            /// 40 values, the first 12 give the inverse block matrix and the next 12 the clip-space
            /// matrix, each row-major 3x4 with Z ignored, and both are composed after the
            /// placement.
            /// </summary>
            private ClipBoundary insertClip(Record insert, Tr transform) {
                Record extension;
                if (!entitiesByHandle.TryGetValue(insert.s(360, ""), out extension)) {
                    return null;
                }
                Record filter = dictionaryEntry(dictionaryEntry(extension, "ACAD_FILTER"), "SPATIAL");
                if (filter == null || filter.num(71, 0) == 0) {
                    return null;
                }
                List<CadPoint> points = pointsFrom(filter.values, 10);
                if (points.Count == 2) {
                    CadPoint a = points[0];
                    CadPoint b = points[1];
                    points = new List<CadPoint> { a, new CadPoint(b.X, a.Y), b, new CadPoint(a.X, b.Y) };
                }
                if (points.Count < 3) {
                    issue("块裁剪边界无效。");
                    return null;
                }
                double[] matrix = filter.values.Where(p => p.c == 40).Select(p => parseNumber(p.v)).ToArray();
                if (matrix.Length >= 24) {
                    Tr inverseBlock = new Tr { m00 = matrix[0], m01 = matrix[1], m02 = matrix[3], m10 = matrix[4], m11 = matrix[5], m12 = matrix[7] };
                    Tr clipSpace = new Tr { m00 = matrix[12], m01 = matrix[13], m02 = matrix[15], m10 = matrix[16], m11 = matrix[17], m12 = matrix[19] };
                    transform = transform.then(inverseBlock).then(clipSpace);
                } else {
                    issue(UiText.ClipMatrix);
                }
                return new ClipBoundary(points.Select(transform.apply).ToList());
            }

            /// <summary>
            /// Reads a HATCH's group pairs in order with a cursor starting at the first 91. Each
            /// loop is either a polyline boundary (bit 2 of 92) or a list of line, arc,
            /// elliptic-arc and spline edges. Solid fills (70 = 1) become FILL, and others read
            /// their pattern lines. Any data error drops the hatch with a warning.
            /// </summary>
            private CadEntity fill(Record r) {
                try {
                    GroupReader reader = new GroupReader { values = r.values, position = r.values.FindIndex(p => p.c == 91) };
                    if (reader.position < 0) {
                        throw new InvalidDataException("填充没有边界数量。");
                    }
                    int loopCount = reader.count(91, 10000);
                    List<List<CadPoint>> loops = new List<List<CadPoint>>();
                    for (int n = 0; n < loopCount; n++) {
                        int flags = (int)reader.number(92);
                        List<CadPoint> ring = new List<CadPoint>();
                        if ((flags & 2) != 0) {
                            reader.number(72);
                            bool isClosed = reader.number(73) != 0;
                            int vertexCount = reader.count(93, 100000);
                            List<CadPoint> vertices = new List<CadPoint>();
                            List<double> bulges = new List<double>();
                            for (int k = 0; k < vertexCount; k++) {
                                vertices.Add(reader.point(10));
                                // A bulge pair is read only when one follows the vertex; otherwise
                                // the bulge is 0.
                                bulges.Add(reader.code == 42 ? reader.number(42) : 0);
                            }
                            if (!isClosed) {
                                issue(UiText.OpenBoundary);
                            }
                            for (int k = 0; k < vertices.Count; k++) {
                                ring.Add(vertices[k]);
                                addBulge(ring, vertices[k], vertices[(k + 1) % vertices.Count], bulges[k]);
                            }
                        } else {
                            int edgeCount = reader.count(93, 100000);
                            for (int s = 0; s < edgeCount; s++) {
                                int kind = (int)reader.number(72);
                                List<CadPoint> part = new List<CadPoint>();
                                if (kind == 1) {
                                    part.Add(reader.point(10));
                                    part.Add(reader.point(11));
                                } else if (kind == 2 || kind == 3) {
                                    CadPoint center = reader.point(10);
                                    // Type 2 is a circular arc with radius 40 and ratio 1; type 3
                                    // has its major axis in 11 and ratio in 40.
                                    CadPoint major = kind == 2 ? new CadPoint(reader.number(40), 0) : reader.point(11);
                                    double ratio = kind == 2 ? 1 : reader.number(40);
                                    double start = reader.number(50) * Math.PI / 180;
                                    double end = reader.number(51) * Math.PI / 180;
                                    bool counterClockwise = reader.number(73) != 0;
                                    double sweep = end - start;
                                    // Angles are degrees turned into radians. Counterclockwise
                                    // sweeps become positive and clockwise ones negate both angles
                                    // and sweep negatively. Example: counterclockwise 350 to 10
                                    // degrees gives a sweep of 20 degrees.
                                    if (counterClockwise) {
                                        while (sweep <= 0) sweep += Math.PI * 2;
                                    } else {
                                        start = -start;
                                        end = -end;
                                        sweep = end - start;
                                        while (sweep >= 0) sweep -= Math.PI * 2;
                                    }
                                    int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) * 90 / Math.PI));
                                    for (int k = 0; k <= steps; k++) {
                                        double t = start + sweep * k / steps;
                                        part.Add(new CadPoint(center.X + major.X * Math.Cos(t) - major.Y * ratio * Math.Sin(t),
                                            center.Y + major.Y * Math.Cos(t) + major.X * ratio * Math.Sin(t)));
                                    }
                                } else if (kind == 4) {
                                    // Spline edges hold degree 94, rational 73, periodic 74 (read
                                    // and ignored), knots 95 and controls 96 with optional
                                    // per-control 42 weights. Fit data after 97 is read past, and
                                    // the curve is rebuilt as a SPLINE record for spline.
                                    int degree = reader.count(94, 10);
                                    bool rational = reader.number(73) != 0;
                                    reader.number(74);
                                    int knotCount = reader.count(95, 100010);
                                    int controlCount = reader.count(96, 100000);
                                    Record splineRecord = new Record { type = "SPLINE" };
                                    splineRecord.values.Add(new Pair { c = 71, v = degree.ToString() });
                                    for (int k = 0; k < knotCount; k++) {
                                        splineRecord.values.Add(new Pair { c = 40, v = reader.number(40).ToString("R", CultureInfo.InvariantCulture) });
                                    }
                                    for (int k = 0; k < controlCount; k++) {
                                        CadPoint control = reader.point(10);
                                        splineRecord.values.Add(new Pair { c = 10, v = control.X.ToString("R", CultureInfo.InvariantCulture) });
                                        splineRecord.values.Add(new Pair { c = 20, v = control.Y.ToString("R", CultureInfo.InvariantCulture) });
                                        if (reader.code == 42) {
                                            splineRecord.values.Add(new Pair { c = 41, v = reader.number(42).ToString("R", CultureInfo.InvariantCulture) });
                                        }
                                    }
                                    while (reader.code == 42) {
                                        splineRecord.values.Add(new Pair { c = 41, v = reader.number(42).ToString("R", CultureInfo.InvariantCulture) });
                                    }
                                    if (rational && splineRecord.values.Count(p => p.c == 41) != controlCount) {
                                        throw new InvalidDataException(UiText.SplineWeights);
                                    }
                                    if (reader.code == 97) {
                                        int fitCount = reader.count(97, 100000);
                                        for (int k = 0; k < fitCount; k++) {
                                            reader.point(11);
                                        }
                                        if (reader.code == 12) {
                                            reader.point(12);
                                        }
                                        if (reader.code == 13) {
                                            reader.point(13);
                                        }
                                    }
                                    CadEntity curve = spline(splineRecord);
                                    if (curve == null) {
                                        throw new InvalidDataException("填充样条边界无效。");
                                    }
                                    part = curve.Points;
                                } else {
                                    throw new InvalidDataException("不支持的填充边类型：" + kind.ToString());
                                }
                                // Each edge is reversed when its end is nearer the ring's last
                                // point than its start, so the edges chain regardless of their
                                // stored direction.
                                if (ring.Count > 0 && part.Count > 1) {
                                    CadPoint last = ring[ring.Count - 1];
                                    if (CadEntity.Distance(last, part[part.Count - 1]) < CadEntity.Distance(last, part[0])) {
                                        part.Reverse();
                                    }
                                }
                                ring.AddRange(part);
                            }
                        }
                        // An optional 97 count is followed by that many 330 source-boundary
                        // handles, which are skipped.
                        if (reader.code == 97) {
                            int sourceCount = reader.count(97, 100000);
                            for (int k = 0; k < sourceCount; k++) {
                                if (reader.code != 330) {
                                    throw new InvalidDataException("填充关联边界句柄无效。");
                                }
                                reader.position++;
                            }
                        }
                        if (ring.Count < 3) {
                            throw new InvalidDataException("填充边界顶点不足。");
                        }
                        loops.Add(ring);
                    }
                    // Style 75 outside 0 to 2 is treated as 0 and is passed with the loops to
                    // HatchIslands.Apply.
                    int style = r.num(75, 0);
                    if (style < 0 || style > 2) {
                        style = 0;
                    }
                    CadEntity e = new CadEntity {
                        EntityType = r.num(70, 0) == 1 ? "FILL" : "HATCH",
                        HatchPattern = r.s(2, "USER"),
                        HatchStyle = style,
                        Loops = HatchIslands.Apply(loops, style),
                        Closed = true
                    };
                    e.Points = e.Loops.SelectMany(p => p).ToList();
                    e.IsGradient = r.num(450, 0) == 1;
                    if (e.IsGradient) {
                        e.GradientName = r.s(470, "LINEAR");
                        e.GradientAngle = r.af(460, 0);
                        e.GradientShift = r.af(461, 0);
                        // Gradient colors (421) are masked to their low 24 bits. Gradients always
                        // add one message, and a second one when the name is not known or there
                        // are not exactly two colors.
                        e.GradientColors = r.values.Where(p => p.c == 421).Select(p => (int)((long)parseNumber(p.v) & 0xFFFFFF)).ToArray();
                        issue(UiText.Gradient);
                        if (e.GradientColors.Length != 2 || !new[] { "LINEAR", "CYLINDER", "INVCYLINDER", "SPHERICAL", "HEMISPHERICAL",
                                "CURVED", "INVSPHERICAL", "INVHEMISPHERICAL", "INVCURVED" }.Contains(e.GradientName)) {
                            issue("不支持的渐变定义：" + e.GradientName);
                        }
                    }
                    if (e.EntityType == "HATCH") {
                        // Pattern lines are read from the first 78: angle 53, origin 43/44, offset
                        // 45/46, dash count 79 and dashes 49.
                        int patternAt = r.values.FindIndex(p => p.c == 78);
                        if (patternAt < 0) {
                            throw new InvalidDataException(UiText.PatternLines);
                        }
                        reader.position = patternAt;
                        int lineCount = reader.count(78, 10000);
                        for (int k = 0; k < lineCount; k++) {
                            double angle = reader.number(53) * Math.PI / 180;
                            Hatch line = new Hatch {
                                Direction = new CadPoint(Math.Cos(angle), Math.Sin(angle)),
                                Origin = new CadPoint(reader.number(43), reader.number(44)),
                                Offset = new CadPoint(reader.number(45), reader.number(46))
                            };
                            int dashCount = reader.count(79, 10000);
                            line.Dashes = new double[dashCount];
                            for (int dash = 0; dash < dashCount; dash++) {
                                line.Dashes[dash] = reader.number(49);
                            }
                            // The spacing between pattern lines is the offset's component across
                            // the direction. Example: angle 0 with offset (1, 3) gives 3, while
                            // (0.5, 0) gives 0 and is rejected.
                            if (Math.Abs(-line.Direction.Y * line.Offset.X + line.Direction.X * line.Offset.Y) < 1e-12) {
                                throw new InvalidDataException("图案线间距为零。");
                            }
                            if (dashCount > 0 && line.Dashes.Sum(d => Math.Abs(d)) < 1e-12) {
                                throw new InvalidDataException("图案虚线周期为零。");
                            }
                            e.PatternLines.Add(line);
                        }
                        if (lineCount == 0) {
                            throw new InvalidDataException("图案填充没有图案线。");
                        }
                    }
                    return e;
                } catch (InvalidDataException ex) {
                    warn("填充未能导入：" + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Block-name path key to its index in data.BlockGroups.
            /// </summary>
            private Dictionary<string, int> stackRoots = new Dictionary<string, int>();
            public Dictionary<string, string> styleFonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, Record> styles = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> images = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Prototype per source record; a null value means the record could not be built.
            /// </summary>
            public Dictionary<Record, CadEntity> normalizedPrototypes = new Dictionary<Record, CadEntity>();
            public Dictionary<string, Block> blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Layout name written to every entity collected while it is set.
            /// </summary>
            public string importSpace = "Model";
            public Dictionary<string, Record> dimStyles = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> blockNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<Record, string> spaceCache = new Dictionary<Record, string>();
            public Dictionary<string, Record> entitiesByHandle = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Process-wide font snapshot shared by all imports.
            /// </summary>
            private static readonly HashSet<string> installedFonts = installedFontFamilies();
            private static readonly Dictionary<string, bool> availability =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The four offset points of one sub-segment; the larger end half-width sets the corner
            /// limit in ribbonSide.
            /// </summary>
            private sealed class Edge {
                public CadPoint leftStart;
                public CadPoint leftEnd;
                public CadPoint rightStart;
                public CadPoint rightEnd;
                public double halfWidth;
            }

            /// <summary>
            /// Field order follows the Win32 MEMORYSTATUSEX layout that GlobalMemoryStatusEx fills.
            /// </summary>
            private struct MemoryStatus {
                public uint length;
                public uint memoryLoad;
                public ulong totalPhysical;
                public ulong availablePhysical;
                public ulong totalPageFile;
                public ulong availablePageFile;
                public ulong totalVirtual;
                public ulong availableVirtual;
                public ulong availableExtendedVirtual;
            }
        }

        /// <summary>
        /// A cursor over a record's pairs for the fixed order of hatch data. Each read requires the
        /// exact expected code at the cursor and moves one pair forward; code is -1 past the end.
        /// </summary>
        private sealed class GroupReader {
            public List<Pair> values;
            public int position;
            public int code {
                get { return position >= values.Count ? -1 : values[position].c; }
            }
            public double number(int expected) {
                if (code != expected) {
                    throw new InvalidDataException("填充边界缺少组码 " + expected.ToString() + "。");
                }
                return parseNumber(values[position++].v);
            }
            /// <summary>
            /// Truncates the value and checks it against 0 to max. Example: "3" gives 3, while "-1"
            /// throws.
            /// </summary>
            public int count(int expected, int max) {
                int value = checked((int)number(expected));
                if (value < 0 || value > max) {
                    throw new InvalidDataException("填充边界数量无效。");
                }
                return value;
            }
            public CadPoint point(int expected) {
                return new CadPoint(number(expected), number(expected + 10));
            }
        }

        /// <summary>
        /// One group-code and value pair; the value is kept as raw text, trimmed except for codes 1
        /// and 3.
        /// </summary>
        private struct Pair {
            public int c;
            public string v;
        }
    }
}
