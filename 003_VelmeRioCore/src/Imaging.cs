using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VelmeRio.Core
{
    /// <summary>Page encodings: colour and grey pages as JPEG, black-and-white as 1-bit PNG.</summary>
    public static class Imaging
    {
        const long JpegQuality = 85;
        const int ThumbSize = 424;

        /// <summary>The stream stays with the bitmap, as GDI+ reads from it for the bitmap's life.</summary>
        public static Bitmap Decode(byte[] data)
        {
            return new Bitmap(new MemoryStream(data));
        }

        /// <summary>dpi of 1 or less means the device did not report one: settings.Dpi is used.</summary>
        public static ScannedPage FromBitmap(Bitmap bmp, ColorMode mode, float dpi, ScanSettings settings, string origin)
        {
            if (dpi <= 1) dpi = settings.Dpi;
            byte[] data;
            PageFormat format;
            if (mode == ColorMode.BlackWhite)
            {
                // ToBw stamps dpi on the 1-bit copy itself. The quality argument 0 has no effect,
                // because Encode passes quality only to the JPEG encoder.
                using (var bw = ToBw(bmp, dpi)) data = Encode(bw, ImageFormat.Png, 0);
                format = PageFormat.Png;
            }
            else
            {
                using (var src = mode == ColorMode.Gray ? ToGray(bmp) : To24(bmp))
                {
                    // The dpi is written into the encoded file's resolution, so it stays with
                    // Data.
                    src.SetResolution(dpi, dpi);
                    data = Encode(src, ImageFormat.Jpeg, JpegQuality);
                }
                format = PageFormat.Jpeg;
            }
            // Width and Height come from the source bitmap, which the conversions keep at the same
            // size. The thumbnail is also made from the source, so a black-and-white page's tile
            // shows the scanned colours.
            return new ScannedPage { Data = data, Format = format, Width = bmp.Width, Height = bmp.Height, Dpi = dpi, Thumb = MakeThumb(bmp), Origin = origin };
        }

        /// <summary>A scanner's JPEG is kept as it came; a colour JPEG for a grey page is reduced
        ///  to grey here, and a black-and-white page becomes a 1-bit PNG.</summary>
        public static ScannedPage FromJpeg(byte[] jpeg, ColorMode mode, float dpi, ScanSettings settings, string origin)
        {
            int w, h, comps;
            JpegInfo(jpeg, out w, out h, out comps);
            using (var bmp = Decode(jpeg))
            {
                // Scanner bytes are kept for colour pages and for grey pages whose JPEG has one
                // component. An unreadable header gives 0 components, so such a grey page is
                // re-encoded through FromBitmap.
                if (mode == ColorMode.BlackWhite || (mode == ColorMode.Gray && comps != 1))
                    return FromBitmap(bmp, mode, dpi, settings, origin);
                // This branch skips FromBitmap, so it repeats the same dpi fallback.
                if (dpi <= 1) dpi = settings.Dpi;
                // Data is the caller's array itself, so later changes to that array show in the
                // page.
                return new ScannedPage { Data = jpeg, Format = PageFormat.Jpeg, Width = bmp.Width, Height = bmp.Height, Dpi = dpi, Thumb = MakeThumb(bmp), Origin = origin };
            }
        }

        public static Bitmap To24(Bitmap bmp)
        {
            var o = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
            // The resolution is copied only when both values are positive; otherwise the new
            // bitmap keeps its default.
            if (bmp.HorizontalResolution > 0 && bmp.VerticalResolution > 0) o.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);
            using (var g = Graphics.FromImage(o))
            {
                // White replaces the blank bitmap's initial colour under any transparent source
                // pixels, so they come out white once flattened to 24 bits.
                g.Clear(Color.White);
                g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            return o;
        }

        /// <summary>Size and colour components from the JPEG's SOF marker; zeros when unreadable.</summary>
        public static void JpegInfo(byte[] data, out int w, out int h, out int components)
        {
            w = h = components = 0;
            // The data must begin with the SOI marker FF D8.
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return;
            int p = 2;
            // A SOF read goes up to data[p + 9], so the scan stops once a full SOF header no
            // longer fits.
            while (p + 9 < data.Length)
            {
                if (data[p] != 0xFF) { p++; continue; }
                int marker = data[p + 1];
                // Extra FF bytes before a marker are fill and are skipped one at a time.
                if (marker == 0xFF) { p++; continue; }
                // SOI, TEM and RST0 to RST7 carry no length field, so only the two marker bytes
                // are skipped.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                int len = (data[p + 2] << 8) | data[p + 3];
                // Codes C0 to CF are frame headers, except C4 (DHT), C8 (JPG) and CC (DAC), which
                // share that range.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    // SOF layout after the marker: length (2 bytes), precision (1), height (2),
                    // width (2), component count (1).
                    h = (data[p + 5] << 8) | data[p + 6];
                    w = (data[p + 7] << 8) | data[p + 8];
                    components = data[p + 9];
                    return;
                }
                // EOI or SOS before any frame header means there is none to find, and the outputs
                // stay zero.
                if (marker == 0xD9 || marker == 0xDA) return;
                // The length counts its own two bytes but not the two marker bytes.
                p += 2 + len;
            }
        }

        /// <summary>A new page turned by a multiple of 90 degrees (negative turns left).</summary>
        public static ScannedPage Rotate(ScannedPage page, int degrees)
        {
            // This normalises to 0 to 3 right turns. For example, -90 gives -1 % 4 = -1, then (-1
            // + 4) % 4 = 3; 450 gives 5 % 4 = 1. Degrees that are not a multiple of 90 are
            // truncated toward zero.
            int turns = ((degrees / 90) % 4 + 4) % 4;
            // Drawn through a transform: libgdiplus's RotateFlip corrupts its heap on some builds.
            using (var src = Decode(page.Data))
            using (var bmp = new Bitmap(turns % 2 == 1 ? src.Height : src.Width, turns % 2 == 1 ? src.Width : src.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // The drawing rotates about the centre of the target, so the source is drawn
                    // centred on the origin.
                    g.TranslateTransform(bmp.Width / 2f, bmp.Height / 2f);
                    g.RotateTransform(turns * 90);
                    g.DrawImage(src, new Rectangle(-src.Width / 2, -src.Height / 2, src.Width, src.Height));
                }
                int w, h, comps;
                // The mode is read back from the stored data. PNG pages are made only for
                // black-and-white, and a JPEG with one component is grey. Every rotation decodes
                // and re-encodes, so a JPEG page is compressed again each time.
                JpegInfo(page.Data, out w, out h, out comps);
                var mode = page.Format == PageFormat.Png ? ColorMode.BlackWhite : comps == 1 ? ColorMode.Gray : ColorMode.Color;
                // The settings matter only when page.Dpi is 1 or less; the (int) cast drops any
                // fraction.
                return FromBitmap(bmp, mode, page.Dpi, new ScanSettings { Dpi = (int)page.Dpi }, page.Origin);
            }
        }

        internal static byte[] Encode(Image img, ImageFormat format, long quality)
        {
            using (var ms = new MemoryStream())
            {
                if (format.Guid == ImageFormat.Jpeg.Guid)
                {
                    // First throws when no JPEG encoder is installed.
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var ps = new EncoderParameters(1))
                    {
                        ps.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                        img.Save(ms, codec, ps);
                    }
                }
                else img.Save(ms, format);
                return ms.ToArray();
            }
        }

        static Bitmap MakeThumb(Bitmap bmp)
        {
            // s is capped at 1, so small images are not enlarged. For example, 2480 x 3508 gives s
            // = 424 / 3508 ≈ 0.1209 and a 299 x 424 thumbnail.
            double s = Math.Min(1.0, (double)ThumbSize / Math.Max(bmp.Width, bmp.Height));
            // The Max(1) keeps a very thin image from giving a zero-sized side.
            var t = new Bitmap(Math.Max(1, (int)(bmp.Width * s)), Math.Max(1, (int)(bmp.Height * s)), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(t))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, new Rectangle(0, 0, t.Width, t.Height));
            }
            return t;
        }

        /// <summary>24-bit copy with every pixel at its luminance.</summary>
        static Bitmap ToGray(Bitmap bmp)
        {
            var o = To24(bmp);
            var bd = o.LockBits(new Rectangle(0, 0, o.Width, o.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                // Whole stride rows are copied, so padding bytes at the row end go back unchanged.
                var row = new byte[bd.Stride];
                for (int y = 0; y < o.Height; y++)
                {
                    Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                    // In memory, 24-bit pixels are stored as B, G, R, so row[i + 2] is red. The
                    // weights sum to 1000, so the result stays at 255 or less; pure red 255 gives
                    // 76.
                    for (int x = 0, i = 0; x < o.Width; x++, i += 3)
                        row[i] = row[i + 1] = row[i + 2] = (byte)((row[i + 2] * 299 + row[i + 1] * 587 + row[i] * 114) / 1000);
                    Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
                }
            }
            finally { o.UnlockBits(bd); }
            return o;
        }

        /// <summary>1-bit copy (index 0 black, 1 white), thresholded at half luminance.</summary>
        static Bitmap ToBw(Bitmap bmp, float dpi)
        {
            int w = bmp.Width, h = bmp.Height;
            var o = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            o.SetResolution(dpi, dpi);
            // Palette returns a copy, so the edited palette has to be assigned back to take
            // effect.
            var pal = o.Palette; pal.Entries[0] = Color.Black; pal.Entries[1] = Color.White; o.Palette = pal;
            using (var src = To24(bmp))
            {
                var sd = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var od = o.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                try
                {
                    var row = new byte[sd.Stride];
                    var bits = new byte[od.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(sd.Scan0 + y * sd.Stride, row, 0, sd.Stride);
                        // The row is cleared first, so every bit left at 0 is black (index 0).
                        Array.Clear(bits, 0, bits.Length);
                        for (int x = 0, i = 0; x < w; x++, i += 3)
                            if (row[i + 2] * 299 + row[i + 1] * 587 + row[i] * 114 >= 128000) bits[x >> 3] |= (byte)(0x80 >> (x & 7));
                        Marshal.Copy(bits, 0, od.Scan0 + y * od.Stride, od.Stride);
                    }
                }
                finally { src.UnlockBits(sd); o.UnlockBits(od); }
            }
            return o;
        }
    }
}
