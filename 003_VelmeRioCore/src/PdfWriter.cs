/*
 * Turns scanned pages into a PDF file. Each page becomes three numbered objects: a page
 * dictionary, a content stream and an image XObject. When any page carries OCR words, one shared
 * invisible-text font is appended after all pages. Write streams every object through Out, which
 * records each object's byte offset as it goes, so the cross-reference table can be emitted at the
 * end without seeking back. Save writes to a temporary file and moves it over the target only
 * after Write has finished. Zlib and Adler32 produce the zlib-wrapped bytes that every FlateDecode
 * stream here uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VelmeRio.Core.Ocr;

namespace VelmeRio.Core
{
    /// <summary>Minimal mixed-format PDF. Each page's image is either a
    ///  DCTDecode (JPEG) stream or a FlateDecode stream. Offsets are recorded
    ///  while writing so the xref is emitted inline.</summary>
    public static class PdfWriter
    {
        /// <summary>Writes the doc and swaps it into place last, so a failure partway
        ///  can't leave a truncated file.</summary>
        public static void Save(string path, IList<ScannedPage> pages)
        {
            // Builds PdfPage objects at PdfQuality.Original and saves them without an embedded OCR
            // font program.
            Save(path, PdfExport.Build(pages, PdfQuality.Original, null), null);
        }

        // ocrFont, when given, is embedded as the font program of the invisible OCR text layer.
        public static void Save(string path, IList<PdfPage> pages, byte[] ocrFont)
        {
            // The whole document goes to path + ".tmp" first; if Write throws, the using block
            // closes the temp file and any existing file at path is left untouched.
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                Write(fs, pages, ocrFont);
            if (File.Exists(path)) File.Delete(path); // Move won't overwrite on .NET Framework
            // The temp stream was closed by the using block above and the old file removed, so the
            // rename can proceed.
            File.Move(tmp, path);
        }

        // Serializes the document to the given stream.
        public static void Write(Stream output, IList<PdfPage> pages, byte[] ocrFont)
        {
            // Rejects an empty page list before any byte reaches output.
            if (pages.Count == 0) throw new InvalidOperationException("no pages");
            var o = new Out(output);

            // Header bytes go through Out so Pos counts them, and every object offset recorded
            // later is measured from the first byte of output.
            o.Raw(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x34, 0x0A, 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

            int n = pages.Count;
            // Font objects are emitted only if at least one page has OCR words; the same test is
            // repeated per page to decide which pages reference /F1.
            bool ocr = pages.Any(p => p.Ocr != null && p.Ocr.Words.Count > 0);
            // Font objects are numbered right after the last page triple. Example: n = 2 gives
            // triples 4–6 and 7–9 and font = 10; numObjs = 3 + 6 + 5 = 14, or 15 when ocrFont adds
            // a /FontFile2 object.
            int font = 4 + 3 * n;
            int numObjs = 3 + 3 * n + (ocr ? 5 + (ocrFont != null ? 1 : 0) : 0);

            // obj 1 catalog, obj 2 pages root, obj 3 info, page k triple at 4+3k.
            var kids = new StringBuilder();
            // Lists each page dictionary number 4 + 3k; the trailing space is removed by Trim
            // below.
            for (int k = 0; k < n; k++) kids.Append(4 + 3 * k).Append(" 0 R ");
            o.Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
            o.Obj(2, "<< /Type /Pages /Count " + n + " /Kids [" + kids.ToString().Trim() + "] >>");
            o.Obj(3, "<< /Producer (BELSAVEL Scan " + Log.AppVersion + ") /CreationDate (D:"
                + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>");

            for (int k = 0; k < n; k++)
            {
                var p = pages[k];
                int pageObj = 4 + 3 * k, contsObj = 5 + 3 * k, imgObj = 6 + 3 * k;
                bool textPage = p.Ocr != null && p.Ocr.Words.Count > 0;

                o.Obj(pageObj, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(p.WidthPt) + " " + F(p.HeightPt)
                    + "] /Resources << /XObject << /Im0 " + imgObj + " 0 R >>"
                    + (textPage ? " /Font << /F1 " + font + " 0 R >>" : "")
                    + " >> /Contents " + contsObj + " 0 R >>");

                var content = new StringBuilder();
                // Maps the image's unit square onto the whole MediaBox, so the image fills the
                // page whatever its pixel size; q/Q keep that transform away from the text layer.
                content.Append("q ").Append(F(p.WidthPt)).Append(" 0 0 ").Append(F(p.HeightPt)).Append(" 0 0 cm /Im0 Do Q");
                if (textPage) AppendTextLayer(content, p);
                // The content is pure ASCII because AppendTextLayer hex-encodes all word text.
                o.Stream(contsObj, "/Filter /FlateDecode", Zlib(Encoding.ASCII.GetBytes(content.ToString())));
                WriteImage(o, imgObj, p);
            }

            // Written after all pages, whose dictionaries already refer to object number font.
            if (ocr) WriteFont(o, font, ocrFont);

            long xo = o.Pos;
            var x = new StringBuilder();
            x.Append("xref\n0 ").Append(numObjs + 1).Append("\n");
            x.Append("0000000000 65535 f \n");
            // Every number from 1 to numObjs must have been written, or the Offsets lookup throws;
            // each offset is zero-padded to 10 digits, giving fixed 20-byte entry lines.
            for (int i = 1; i <= numObjs; i++) x.Append(o.Offsets[i].ToString("D10")).Append(" 00000 n \n");
            x.Append("trailer\n<< /Size ").Append(numObjs + 1).Append(" /Root 1 0 R /Info 3 0 R >>\n");
            // startxref points at the "xref" keyword, whose offset was captured in xo before the
            // table was appended.
            x.Append("startxref\n").Append(xo).Append("\n%%EOF\n");
            o.Raw(x.ToString());
        }

        // OCR text with RENDER MODE 3 (invisible) so only selection/search sees it.
        // Each word's Tj is horizontally scaled (Tz) to cover its source box.
        private const double CharWidth = 0.5;

        /// <summary>
        /// Scales OCR pixel coordinates to points and flips y, because OCR boxes count from the top
        /// and PDF from the bottom; each word starts at its box's bottom-left corner.
        /// </summary>
        private static void AppendTextLayer(StringBuilder c, PdfPage p)
        {
            var pg = p.Ocr;
            double sx = p.WidthPt / pg.Width;
            double sy = p.HeightPt / pg.Height;
            c.Append("\nBT 3 Tr");
            foreach (var w in pg.Words)
            {
                var text = Clean(w.Text);
                if (text.Length == 0) continue;
                // Box sizes are clamped to at least 1 pt so a degenerate box cannot yield a zero
                // font size or a division by zero in hz.
                double hPt = Math.Max(1, (w.Bottom - w.Top) * sy);
                double wPt = Math.Max(1, (w.Right - w.Left) * sx);
                // Tz stretches the word so its assumed width (length × CharWidth × font size)
                // equals the box width. Example: a 100×20 px box with sx = sy = 0.5 gives wPt 50
                // and hPt 10; for "word" the natural width is 4 × 0.5 × 10 = 20, so hz = 250.
                double hz = 100 * wPt / (text.Length * CharWidth * hPt);
                double tx = w.Left * sx, ty = (pg.Height - w.Bottom) * sy;
                c.Append("\n/F1 ").Append(F(hPt)).Append(" Tf ").Append(F(hz)).Append(" Tz 1 0 0 1 ")
                 .Append(F(tx)).Append(' ').Append(F(ty)).Append(" Tm <");
                // Each UTF-16 code unit becomes four hex digits; under Identity-H these two-byte
                // codes are the CIDs, and the ToUnicode map turns them back into the same Unicode
                // values.
                foreach (var ch in text) c.Append(((int)ch).ToString("X4"));
                c.Append("0020");                  // one trailing space per word
                c.Append("> Tj");
            }
            c.Append("\nET");
        }

        /// <summary>
        /// Every surrogate half is removed, paired or not, since each code must stand alone as one
        /// BMP character; a whitespace-only word comes back empty and is skipped.
        /// </summary>
        private static string Clean(string s)                   // drop lone surrogates & control chars
        {
            var b = new StringBuilder();
            foreach (var ch in s ?? "")
                if (!char.IsSurrogate(ch) && !char.IsControl(ch)) b.Append(ch);
            return b.ToString().Trim();
        }

        /// <summary>
        /// Writes objects f0 to f0 + 4, plus f0 + 5 when ttf is given, matching the count reserved
        /// in numObjs. Every CID draws glyph 1 at default width DW, and CharWidth equals DW / 1000.
        /// </summary>
        private static void WriteFont(Out o, int f0, byte[] ttf)
        {
            // One Type0 font: a /ToUnicode cmap drives selection/search; the CIDFont maps
            // CIDs to glyphs through the CIDToGIDMap stream.
            int cid = f0 + 1, fd = f0 + 2, cmap = f0 + 3, c2g = f0 + 4, ff = f0 + 5;
            o.Obj(f0, "<< /Type /Font /Subtype /Type0 /BaseFont /GlyphLessFont /Encoding /Identity-H"
                + " /DescendantFonts [" + cid + " 0 R] /ToUnicode " + cmap + " 0 R >>");
            o.Obj(cid, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /GlyphLessFont"
                + " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >>"
                + " /FontDescriptor " + fd + " 0 R /DW " + DW + " /CIDToGIDMap " + c2g + " 0 R >>");
            o.Obj(fd, "<< /Type /FontDescriptor /FontName /GlyphLessFont /Flags 5 /FontBBox [0 0 " + DW + " 1000]"
                + " /ItalicAngle 0 /Ascent 1000 /Descent 0 /CapHeight 1000 /StemV 80"
                + (ttf != null ? " /FontFile2 " + ff + " 0 R" : "") + " >>");

            // Identity mapping over the full BMP, one bfrange per high byte.
            var cm = new StringBuilder();
            cm.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            cm.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            cm.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
            cm.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // bfrange entries go out in blocks of at most 100, here 100, 100 and 56 for the 256
            // high bytes; each range <hh00> <hhFF> <hh00> maps 256 codes onto the same Unicode
            // values.
            for (int i = 0; i < 256; i += 100)
            {
                int batch = Math.Min(100, 256 - i);
                cm.Append(batch).Append(" beginbfrange\n");
                for (int hi = i; hi < i + batch; hi++)
                {
                    cm.Append('<').Append(hi.ToString("X2")).Append("00> <").Append(hi.ToString("X2")).Append("FF> <")
                      .Append(hi.ToString("X2")).Append("00>\n");
                }
                cm.Append("endbfrange\n");
            }
            cm.Append("endcmap\nCMapName currentdict /CMapName exch defineresource pop\nend\nend\n");
            o.Stream(cmap, "/Filter /FlateDecode", Zlib(Encoding.ASCII.GetBytes(cm.ToString())));

            var gids = new byte[0x10000 * 2];       // 2-byte big-endian GIDs: every CID maps to glyph 1
            // Only the odd (low) byte of each pair is set, giving the big-endian value 1 for all
            // 65536 CIDs.
            for (int i = 1; i < gids.Length; i += 2) gids[i] = 1;
            o.Stream(c2g, "/Filter /FlateDecode", Zlib(gids));
            // The font program is stored uncompressed, and /Length1 carries its byte length.
            if (ttf != null) o.Stream(ff, "/Length1 " + ttf.Length, ttf);   // raw font program
        }

        private const int DW = 500;

        /// <summary>
        /// JPEG pages pass through unchanged as DCTDecode. Other formats are decoded and re-encoded
        /// as FlateDecode: 1-bit gray for 1bpp bitmaps and 8-bit RGB otherwise.
        /// </summary>
        private static void WriteImage(Out o, int obj, PdfPage p)
        {
            if (p.Format == PageFormat.Jpeg)
            {
                int w, h, comps;
                Imaging.JpegInfo(p.Data, out w, out h, out comps);
                // A zero width means JpegInfo could not read the header; the page's stored pixel
                // size is used and three components are assumed.
                if (w == 0) { w = p.PixelWidth; h = p.PixelHeight; comps = 3; }
                // Four components map to CMYK, one to gray, and any other count to RGB.
                string cs = comps == 4 ? "/DeviceCMYK" : comps == 1 ? "/DeviceGray" : "/DeviceRGB";
                o.Stream(obj,
                    "/Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                    " /ColorSpace " + cs + " /BitsPerComponent 8 /Filter /DCTDecode", p.Data);
                return;
            }

            using (var bmp = Imaging.Decode(p.Data))
            {
                int w = bmp.Width, h = bmp.Height;
                if (bmp.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    // 1-bit DeviceGray: 0 = black, 1 = white. So invert
                    // when the palette says index 0 is white.
                    bool invert = bmp.Palette.Entries.Length > 0 && bmp.Palette.Entries[0].GetBrightness() > 0.5f;
                    // Packed rows take ceil(w / 8) bytes; w = 10 gives 2. Only these bytes are
                    // copied from each bitmap row, skipping GDI+'s padding out to the 4-byte
                    // stride.
                    int stride = (w + 7) / 8;
                    var samples = new byte[stride * h];
                    var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
                    try { for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, samples, y * stride, stride); }
                    finally { bmp.UnlockBits(bd); }
                    // Bitwise NOT flips every pixel bit; the padding bits at each row's end flip
                    // too, but they lie beyond Width.
                    if (invert) for (int i = 0; i < samples.Length; i++) samples[i] = (byte)~samples[i];
                    o.Stream(obj,
                        "/Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                        " /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /FlateDecode", Zlib(samples));
                }
                else
                {
                    using (var src32 = Imaging.To24(bmp))
                    {
                        // Copy row by row, honouring the stride (Format24bppRgb
                        // rows are 4-byte aligned).
                        var rgb = new byte[w * h * 3];
                        var bd = src32.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        try
                        {
                            var row = new byte[bd.Stride];
                            for (int y = 0; y < h; y++)
                            {
                                // The whole padded row is read, then only its first w × 3 bytes
                                // are reordered into the tightly packed rgb buffer.
                                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                                for (int x = 0; x < w; x++)      // BGR -> RGB
                                {
                                    int s = x * 3, d = (y * w + x) * 3;
                                    rgb[d] = row[s + 2]; rgb[d + 1] = row[s + 1]; rgb[d + 2] = row[s];
                                }
                            }
                        }
                        finally { src32.UnlockBits(bd); }
                        o.Stream(obj,
                            "/Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                            " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode", Zlib(rgb));
                    }
                }
            }
        }

        // Invariant-culture numbers in the PDF body regardless of the Windows
        // locale — inside BT/Tf/Td/Tm a ',' separator would misparse the command.
        private static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        // zlib wrapping (RFC 1950) around a deflate body, for Flate streams.
        public static byte[] Zlib(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C); // deflate, 32K window, default
                // leaveOpen true keeps ms usable after the DeflateStream is disposed, and
                // disposing it first flushes the final deflate block before the checksum is
                // appended.
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    ds.Write(raw, 0, raw.Length);
                // The zlib trailer is the Adler-32 of the uncompressed input, most significant
                // byte first.
                uint a = Adler32(raw);
                ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16));
                ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a);
                return ms.ToArray();
            }
        }

        private static uint Adler32(byte[] d)
        {
            uint a = 1, b = 0;
            int i = 0, l = d.Length;
            while (l > 0)
            {
                // Sums are reduced modulo 65521 only after each block of at most 5552 bytes, which
                // keeps b from overflowing uint in between.
                int chunk = Math.Min(l, 5552); l -= chunk;
                while (chunk-- > 0) { a += d[i++]; b += a; }
                a %= 65521; b %= 65521;
            }
            // b fills the high 16 bits and a the low 16.
            return (b << 16) | a;
        }

        /// <summary>
        /// Out counts bytes itself rather than reading the stream position, so output need not be
        /// seekable; offsets are relative to the first byte written through this instance.
        /// </summary>
        private sealed class Out
        {
            private readonly Stream _s;
            public long Pos;
            public readonly Dictionary<int, long> Offsets = new Dictionary<int, long>();
            public Out(Stream s) { _s = s; }
            public void Raw(byte[] b) { _s.Write(b, 0, b.Length); Pos += b.Length; }
            public void Raw(string s) { Raw(Encoding.ASCII.GetBytes(s)); }
            /// <summary>
            /// The offset is recorded before writing, so it points at the "num 0 obj" line.
            /// </summary>
            public void Obj(int num, string body) { Offsets[num] = Pos; Raw(num + " 0 obj\n" + body + "\nendobj\n"); }
            public void Stream(int num, string dict, byte[] data)
            {
                Offsets[num] = Pos;
                // /Length is the exact byte count of data as passed, whether compressed or not.
                Raw(num + " 0 obj\n<< " + dict + " /Length " + data.Length + " >>\nstream\n");
                Raw(data);
                Raw("\nendstream\nendobj\n");
            }
        }
    }
}
