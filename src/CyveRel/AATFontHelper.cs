/*
 * Resolves the fonts a drawing names to TrueType families or SHX fonts by searching the drawing's
 * folder first and then the fonts folder beside the program. All shared state sits in static
 * collections guarded by one lock: the drawing folder, the trace of missing fonts, loaded font
 * files, SHX fonts, resolved families and found paths. SetDrawingPath has to come before a
 * drawing's lookups, because it clears the family cache, the path cache and the trace. Loaded
 * files and SHX fonts stay cached by full path across drawings. ReportJson returns the trace that
 * GetFont and GetShxFont fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyveRel
{
    /// <summary>
    /// Finds the fonts a drawing names: TrueType faces installed or in a file, and SHX files
    /// beside the drawing or in the fonts folder beside the program. Keeps a trace of what was
    /// missing.
    /// </summary>
    public static class AATFontHelper
    {
        /// <summary>
        /// The program's default face; where the system lacks it, its sans-serif face stands in.
        /// </summary>
        private const string DefaultFace = "Microsoft YaHei UI";
        /// <summary>
        /// Only file names with these endings are loaded as font files; any other name, such as an
        /// SHX file, sends GetFont straight to the family lookup.
        /// </summary>
        private static readonly string[] TrueTypeExtensions = { ".ttf", ".ttc", ".otf" };
        /// <summary>
        /// Lookups nest, for example GetFont, then FindFont, then Cached, then Load; C# lock is
        /// reentrant on the same thread, so the nesting does not block.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _drawingFolder = "";
        private static readonly List<string> _trace = new List<string>();
        /// <summary>
        /// Keyed by full path. A file that failed to load is stored as null, so it is not tried
        /// again.
        /// </summary>
        private static readonly Dictionary<string, PrivateFontCollection> _files = new Dictionary<string, PrivateFontCollection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by resolved path. A null value marks a file that threw or was not an SHX font;
        /// SetDrawingPath does not clear this cache.
        /// </summary>
        private static readonly Dictionary<string, ShxFont> _shxFonts = new Dictionary<string, ShxFont>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, FontFamily> _families = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths found (or null) for a file name, or for "|" and a family, in this drawing's folders.
        /// </summary>
        private static readonly Dictionary<string, string> _found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string FontsFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts"); }
        }

        public static void SetDrawingPath(string path)
        {
            lock (_lock)
            {
                // A null or empty path leaves only the fonts folder to search.
                _drawingFolder = string.IsNullOrEmpty(path) ? "" : Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                _trace.Clear();
                // What was found, or missed, beside another drawing does not hold for this one.
                _families.Clear();
                _found.Clear();
            }
        }

        public static void Trace(string message)
        {
            lock (_lock)
            {
                // The same message reported by many texts is kept once, in first-seen order.
                if (!_trace.Contains(message))
                    _trace.Add(message);
            }
        }

        /// <summary>
        /// A TrueType family from the named file, else the installed family, else null.
        /// </summary>
        public static FontFamily GetFont(string file, string family)
        {
            lock (_lock)
            {
                // For example "simsun.ttc|SimSun". A null file or family joins as empty, and a
                // null result is cached as well.
                string key = file + "|" + family;
                FontFamily result;
                if (_families.TryGetValue(key, out result))
                    return result;
                string path = IsTrueType(file) ? FindFont(file, family) : null;
                if (path != null)
                    result = FromFile(path, family);
                if (result == null && !string.IsNullOrWhiteSpace(family))
                    result = Installed(family);
                if (result == null && !string.IsNullOrWhiteSpace(family))
                {
                    // With no file name, FindFont scans every TrueType file in the folders for the
                    // family. The result is cached under "|" plus the family.
                    path = FindFont("", family);
                    if (path != null)
                        result = FromFile(path, family);
                }
                if (result == null && string.Equals(family, DefaultFace, StringComparison.OrdinalIgnoreCase))
                    result = FontFamily.GenericSansSerif;
                // The message names the file when a TrueType file was named and cannot be found;
                // otherwise it names the family.
                if (result == null)
                    Trace("缺少字体 " + (IsTrueType(file) && FindFont(file, "") == null ? file : family));
                _families[key] = result;
                return result;
            }
        }

        /// <summary>
        /// The SHX font of that file, or null when it is missing or not an SHX font.
        /// </summary>
        public static ShxFont GetShxFont(string file)
        {
            lock (_lock)
            {
                string path = FindShx(file);
                if (path == null)
                {
                    Trace("缺少字形文件 " + file);
                    return null;
                }
                ShxFont font;
                if (!_shxFonts.TryGetValue(path, out font))
                {
                    try
                    {
                        // Load returns null for a file without an SHX header and throws on an
                        // unreadable one. Both cases end as a cached null.
                        font = ShxFont.Load(path);
                    }
                    catch (Exception ex)
                    {
                        Trace(path + ": " + ex.Message);
                    }
                    _shxFonts[path] = font;
                }
                return font;
            }
        }

        public static string FindShx(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
                return null;
            // Backslashes become slashes so that a Windows-style directory is stripped too. For
            // example, "fonts\txt" becomes "txt", which then becomes "txt.shx".
            string name = Path.GetFileName(file.Replace('\\', '/'));
            if (!Path.HasExtension(name))
                name += ".shx";
            return Find(name);
        }

        /// <summary>
        /// The path of the named font file, else of a TrueType file holding the family, beside the
        /// drawing or in the fonts folder; null when there is none.
        /// </summary>
        public static string FindFont(string file, string family)
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                string path = Find(Path.GetFileName(file.Replace('\\', '/')));
                if (path != null)
                    return path;
            }
            if (string.IsNullOrWhiteSpace(family))
                return null;
            // The "|" prefix keeps a family's entry apart from file-name entries in the same
            // cache.
            return Cached("|" + family, () =>
            {
                foreach (string folder in Folders())
                {
                    // The files are sorted so the first match does not depend on directory listing
                    // order. The drawing folder is searched before the fonts folder.
                    foreach (string path in Directory.GetFiles(folder).Where(IsTrueType).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        // Every TrueType file scanned is loaded and stays in _files, so later
                        // scans for other families reuse it.
                        PrivateFontCollection fonts = Load(path);
                        if (fonts != null && fonts.Families.Any(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase)))
                            return path;
                    }
                }
                return null;
            });
        }

        public static object ReportJson()
        {
            lock (_lock)
            {
                return new Dictionary<string, object>
                {
                    ["drawingFolder"] = _drawingFolder,
                    ["fontsFolder"] = FontsFolder,
                    ["missing"] = _trace.ToArray()
                };
            }
        }

        /// <summary>
        /// Changes when the program or a file of its fonts folder changes.
        /// </summary>
        public static string GetRuntimeFingerprint()
        {
            StringBuilder text = new StringBuilder();
            string program = typeof(AATFontHelper).Assembly.Location;
            text.Append(typeof(AATFontHelper).Assembly.FullName);
            // Assembly.Location can be empty or point to no file, in which case only the assembly
            // name goes into the text.
            if (File.Exists(program))
                text.Append('|').Append(new FileInfo(program).Length).Append('|').Append(File.GetLastWriteTimeUtc(program).Ticks);
            if (Directory.Exists(FontsFolder))
            {
                foreach (string path in Directory.GetFiles(FontsFolder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    FileInfo info = new FileInfo(path);
                    // Each file contributes its name, length and write time. Adding, replacing or
                    // touching a font therefore changes the hash.
                    text.Append('|').Append(info.Name).Append(':').Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks);
                }
            }
            // The result is the Base64 form of the 32-byte SHA-256 hash of the joined text.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
        }

        private static bool IsTrueType(string file)
        {
            return !string.IsNullOrEmpty(file) && TrueTypeExtensions.Any(x => file.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> Folders()
        {
            string drawing;
            // The folder is read under the lock, but the iterator yields lazily, so it reflects
            // the drawing set when enumeration starts.
            lock (_lock)
                drawing = _drawingFolder;
            if (drawing != "" && Directory.Exists(drawing))
                yield return drawing;
            if (Directory.Exists(FontsFolder))
                yield return FontsFolder;
        }

        private static string Find(string name)
        {
            return Cached(name, () =>
            {
                foreach (string folder in Folders())
                {
                    string path = Path.Combine(folder, name);
                    // The exact path is tried first. The case-insensitive scan that follows finds
                    // names that differ only in case, which matters on case-sensitive file
                    // systems.
                    if (File.Exists(path))
                        return path;
                    // Drawings name fonts without regard to case.
                    string match = Directory.GetFiles(folder).FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        return match;
                }
                return null;
            });
        }

        /// <summary>
        /// The importer asks for each text's font: the folders are searched once a drawing.
        /// </summary>
        private static string Cached(string key, Func<string> find)
        {
            // The directory scan runs while the lock is held, and a null result is cached too. As
            // a result, each name is searched at most once until SetDrawingPath clears the cache.
            lock (_lock)
            {
                string path;
                if (!_found.TryGetValue(key, out path))
                    _found[key] = path = find();
                return path;
            }
        }

        private static PrivateFontCollection Load(string path)
        {
            lock (_lock)
            {
                PrivateFontCollection fonts;
                if (_files.TryGetValue(path, out fonts))
                    return fonts;
                try
                {
                    fonts = new PrivateFontCollection();
                    fonts.AddFontFile(path);
                }
                catch (Exception ex)
                {
                    Trace(path + ": " + ex.Message);
                    fonts = null;
                }
                // A null value is stored on failure, so FromFile and FindFont skip this file from
                // then on.
                _files[path] = fonts;
                return fonts;
            }
        }

        private static FontFamily FromFile(string path, string family)
        {
            PrivateFontCollection fonts = Load(path);
            if (fonts == null || fonts.Families.Length == 0)
                return null;
            // If the file lacks the family, its first family is used, so a named file that loads
            // always wins over an installed family.
            return fonts.Families.FirstOrDefault(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase)) ?? fonts.Families[0];
        }

        private static FontFamily Installed(string family)
        {
            try
            {
                // FontFamily throws ArgumentException for a name that is not installed, which the
                // catch below turns into null.
                FontFamily result = new FontFamily(family);
                // Some platforms hand back another face for an unknown name.
                return string.Equals(result.Name, family, StringComparison.OrdinalIgnoreCase) ? result : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
