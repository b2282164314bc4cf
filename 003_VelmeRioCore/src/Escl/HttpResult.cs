using System;

namespace VelmeRio.Core.Escl {
    /// <summary>One HTTP exchange with an eSCL scanner.</summary>
    public class HttpResult {
        public int      Status;
        public string   ContentType = "";
        public string   Location;                // Location header on 201
        public byte[]   Body = new byte[0];
        public long     Ms;
        /// <summary>
        /// Status -1 is the marker for no HTTP response at all; callers test it to choose between
        /// Offline and Failed.
        /// </summary>
        public string   Error;                  // set when Status == -1 (connection / protocol error)
        public string   Text { get {
            return System.Text.Encoding.UTF8.GetString(Body ?? new byte[0]); } }
        /// <summary>
        /// A body starting with '&lt;' counts as XML even when the content type does not say so.
        /// </summary>
        public bool   IsXml  { get { return ContentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 || (Body.Length > 5 && Body[0] == '<'); } }
    }
}
