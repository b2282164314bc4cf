/*
 * Keeps the settings in memory as a string-to-string map. Load fills the map from one file and
 * Save writes it back whole. Values pass through Escape on the way out and Unescape on the way in.
 * The typed getters and setters convert ints with the invariant culture and bools as
 * "true"/"false". Load and Save log failures instead of throwing, so a missing or unreadable file
 * gives empty settings and every getter falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VelmeRio.Core;

namespace VelmeRio
{
    /// <summary>The user's settings: one plain UTF-8 file of key=value lines in the application data
    /// folder. Backslash, line breaks and nothing else are escaped in values, so any text round-trips.</summary>
    internal class AppSettings
    {
        /// <summary>Where Load reads and Save writes; %APPDATA%\VelmeRio\settings.txt (~/.config/VelmeRio on Linux).</summary>
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelmeRio", "settings.txt");

        /// <summary>
        /// Keys compare case-sensitively, and a key that appears twice in the file keeps its last
        /// value.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly string _path;

        /// <summary>
        /// Only Load creates instances, so _path is whatever FilePath held at that moment. Changing
        /// FilePath later does not redirect an existing instance's Save.
        /// </summary>
        private AppSettings(string path) { _path = path; }

        public static AppSettings Load()
        {
            AppSettings s = new AppSettings(FilePath);
            try
            {
                if (File.Exists(s._path))
                    foreach (string line in File.ReadAllLines(s._path, Encoding.UTF8))
                    {
                        // Keys never hold '=', so the first one ends the key; lines without one are skipped.
                        int eq = line.IndexOf('=');
                        // A line such as "=x" has eq 0 and is skipped, so no empty key is ever
                        // stored.
                        if (eq > 0) s._values[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                    }
            }
            catch (Exception ex) { Log.W("settings", "cannot read " + s._path + ": " + ex.Message); }
            return s;
        }

        public string Get(string key, string def)
        {
            string v;
            return _values.TryGetValue(key, out v) ? v : def;
        }

        public int GetInt(string key, int def)
        {
            int v;
            // A missing key gives null, which TryParse rejects, so def comes back. " 42 " and "-7"
            // parse, but "4.2" does not.
            return int.TryParse(Get(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public bool GetBool(string key, bool def)
        {
            string v = Get(key, null);
            // Matches "1", "0" and true/false in any case, such as "TRUE" or "False". Anything
            // else, such as "yes", or a missing key gives def.
            if (v == "1" || "true".Equals(v, StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || "false".Equals(v, StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        /// <summary>
        /// Null is stored as empty text, so Get returns "" for that key rather than its default.
        /// </summary>
        public void Set(string key, string value) { _values[key] = value ?? ""; }
        public void Set(string key, int value) { _values[key] = value.ToString(CultureInfo.InvariantCulture); }
        public void Set(string key, bool value) { _values[key] = value ? "true" : "false"; }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                StringBuilder sb = new StringBuilder();
                // Each entry ends with a bare '\n'. Escape ensures no value holds a raw line break
                // that would split it across lines on the next Load.
                foreach (KeyValuePair<string, string> kv in _values) sb.Append(kv.Key).Append('=').Append(Escape(kv.Value)).Append('\n');
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.W("settings", "cannot write " + _path + ": " + ex.Message); }
        }

        /// <summary>eSCL addresses added by hand, kept space-separated (addresses hold no spaces).</summary>
        public List<string> EsclAddresses
        {
            // Empty entries from repeated spaces are dropped, so "a  b" yields two addresses. A
            // null list given to the setter is stored as an empty value.
            get { return Get("EsclAddresses", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }
            set { Set("EsclAddresses", string.Join(" ", value ?? new List<string>())); }
        }

        /// <summary>
        /// The backslash is doubled first; doing it after the others would double the backslashes
        /// they just added. A value "C:\x" followed by a line break is written as C:\\x\n with a
        /// literal backslash and n.
        /// </summary>
        static string Escape(string v) { return v.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"); }

        static string Unescape(string v)
        {
            // Text with no backslash has nothing to undo and is returned as it is.
            if (v.IndexOf('\\') < 0) return v;
            StringBuilder sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // A lone backslash at the very end of the value is kept as it is.
                if (c != '\\' || i + 1 == v.Length) { sb.Append(c); continue; }
                char n = v[++i];
                // In the file, \n and \r become line breaks and \\ becomes one backslash. Any
                // other escaped character, such as \t, is kept without its backslash, so it reads
                // back as t.
                sb.Append(n == 'n' ? '\n' : (n == 'r' ? '\r' : n));
            }
            return sb.ToString();
        }
    }
}
