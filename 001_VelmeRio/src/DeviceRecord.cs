using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VelmeRio.Core;

namespace VelmeRio
{
    /// <summary>The selected device as kept in the settings ("LastDevice"): one line of '|'-separated
    /// fields, so the next start can show it before discovery has found it again.</summary>
    internal static class DeviceRecord
    {
        public static string Serialize(ScanDevice d)
        {
            return Pack(d.Backend.ToString(), d.Id, d.Uuid, d.Name, d.Detail, d.Location);
        }

        /// <summary>A remembered device, Pending until it is seen in this run; null when the text is empty or unreadable.</summary>
        public static ScanDevice Parse(string text)
        {
            List<string> f = Unpack(text);
            BackendKind backend;
            if (f.Count != 6 || !TryEnum(f[0], out backend) || f[1].Length == 0) return null;
            return new ScanDevice { Backend = backend, Id = f[1], Uuid = OrNull(f[2]), Name = OrNull(f[3]), Detail = OrNull(f[4]), Location = OrNull(f[5]), Pending = true };
        }

        /// <summary>The older "Device" setting held only ScanDevice.Key, "&lt;Backend&gt;:&lt;Uuid or Id&gt;".
        /// eSCL Ids are URLs, so anything else after an eSCL tag is the UUID; the rest stands in as the
        /// Id and name until discovery finds the device by its Key.</summary>
        public static ScanDevice FromLegacyKey(string key)
        {
            int colon = (key ?? "").IndexOf(':');
            BackendKind backend;
            if (colon <= 0 || colon == key.Length - 1 || !TryEnum(key.Substring(0, colon), out backend)) return null;
            string rest = key.Substring(colon + 1);
            bool uuid = backend == BackendKind.Escl && !rest.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            return new ScanDevice { Backend = backend, Id = rest, Uuid = uuid ? rest : null, Name = rest, Pending = true };
        }

        internal static bool TryEnum<T>(string s, out T value) where T : struct
        {
            return Enum.TryParse(s, false, out value) && Enum.IsDefined(typeof(T), value) && !char.IsDigit(s[0]);
        }

        internal static string OrNull(string s) { return s.Length == 0 ? null : s; }

        /// <summary>Joins fields with '|'; a '|' or '\' inside a field is preceded by '\'. Null is written as empty.</summary>
        internal static string Pack(params string[] fields)
        {
            return string.Join("|", fields.Select(delegate(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\|"); }));
        }

        internal static List<string> Unpack(string text)
        {
            List<string> fields = new List<string>();
            if (string.IsNullOrEmpty(text)) return fields;
            StringBuilder cur = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length) cur.Append(text[++i]);
                else if (text[i] == '|') { fields.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(text[i]);
            }
            fields.Add(cur.ToString());
            return fields;
        }
    }
}
