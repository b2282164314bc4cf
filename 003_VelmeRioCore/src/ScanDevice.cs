namespace VelmeRio.Core
{
    /// <summary>One scanner as a backend lists it.</summary>
    public class ScanDevice
    {
        public BackendKind Backend { get; set; }
        /// <summary>eSCL base URL, WIA device id or TWAIN product name.</summary>
        public string Id { get; set; }
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Location { get; set; }
        public bool Unreachable { get; set; }
        /// <summary>Remembered from an earlier run and not seen yet in this one.</summary>
        public bool Pending { get; set; }

        /// <summary>Stable identity: the backend with the UUID when known, else with the Id.</summary>
        public string Key { get { return Backend + ":" + (Uuid ?? Id); } }

        public string BackendLabel { get { return Backend == BackendKind.Escl ? "eSCL" : Backend == BackendKind.Wia ? "WIA" : "TWAIN"; } }

        /// <summary>"urn:uuid:{ABC-…}" and "abc-…" give the same value; null when empty.</summary>
        public static string NormUuid(string uuid)
        {
            var u = (uuid ?? "").Trim();
            if (u.StartsWith("urn:uuid:", System.StringComparison.OrdinalIgnoreCase)) u = u.Substring(9);
            u = u.Trim('{', '}', ' ').ToLowerInvariant();
            return u.Length == 0 ? null : u;
        }
    }
}
