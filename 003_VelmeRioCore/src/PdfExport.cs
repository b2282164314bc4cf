using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using VelmeRio.Core.Ocr;

namespace VelmeRio.Core
{
    /// <summary>Turns scanned pages into the pages PdfWriter writes, at one of the size levels.</summary>
    public static class PdfExport
    {
        /// <summary>Original keeps each page's own bytes; Balanced and Small re-encode JPEG pages
        ///  smaller (Small also at a lower resolution); 1-bit pages stay as they are.</summary>
        public static List<PdfPage> Build(IList<ScannedPage> pages, PdfQuality quality, IDictionary<ScannedPage, OcrPage> ocr)
        {
            var list = new List<PdfPage>();
            foreach (var p in pages)
            {
                float dpi = p.Dpi > 1 ? p.Dpi : 200;
                var pp = new PdfPage { Data = p.Data, Format = p.Format, PixelWidth = p.Width, PixelHeight = p.Height,
                                       WidthPt = p.Width * 72.0 / dpi, HeightPt = p.Height * 72.0 / dpi };
                if (quality != PdfQuality.Original && p.Format == PageFormat.Jpeg) Shrink(pp, quality, dpi);
                OcrPage o;
                if (ocr != null && ocr.TryGetValue(p, out o)) pp.Ocr = o;
                list.Add(pp);
            }
            return list;
        }

        /// <summary>The byte size of the PDF Build and PdfWriter make of these pages.</summary>
        public static long Estimate(IList<ScannedPage> pages, PdfQuality quality)
        {
            using (var ms = new MemoryStream())
            {
                PdfWriter.Write(ms, Build(pages, quality, null), null);
                return ms.Length;
            }
        }

        static void Shrink(PdfPage pp, PdfQuality quality, float dpi)
        {
            // Small caps the resolution at 150 dpi; a re-encoding that comes out larger is dropped.
            double scale = quality == PdfQuality.Small ? Math.Min(1.0, 150.0 / dpi) : 1.0;
            long q = quality == PdfQuality.Small ? 40 : 60;
            int w, h, comps;
            Imaging.JpegInfo(pp.Data, out w, out h, out comps);
            using (var src = Imaging.Decode(pp.Data))
            {
                int nw = Math.Max(1, (int)Math.Round(src.Width * scale)), nh = Math.Max(1, (int)Math.Round(src.Height * scale));
                using (var dst = new Bitmap(nw, nh, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, new Rectangle(0, 0, nw, nh));
                    }
                    var data = Imaging.Encode(dst, ImageFormat.Jpeg, q);
                    if (data.Length >= pp.Data.Length) return;
                    pp.Data = data; pp.PixelWidth = nw; pp.PixelHeight = nh;
                }
            }
        }
    }
}
