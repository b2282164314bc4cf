using System;
using System.Drawing;

namespace VelmeRio.Core
{
    /// <summary>One page as it was scanned: its encoded image and a thumbnail for the page tile.</summary>
    public class ScannedPage : IDisposable
    {
        public byte[] Data { get; set; }
        public PageFormat Format { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float Dpi { get; set; }
        public Bitmap Thumb { get; set; }
        /// <summary>Where the page came from: "eSCL", "TWAIN", "WIA", "selftest", "demo" …</summary>
        public string Origin { get; set; }

        public void Dispose()
        {
            Thumb?.Dispose();
            Thumb = null;
        }
    }
}
