/*
 * Runs Tesseract OCR through its C API on a bitmap and returns the page text plus each recognised
 * word with its pixel box, confidence and line number. IsAvailable checks once per process that
 * the engine library, Leptonica, the C++ runtime and the language data files exist and load, and
 * caches that result in static fields. The constructor calls IsAvailable before it creates and
 * initialises one native engine handle. Recognize converts the bitmap to packed 8-bit grey and
 * hands it to the engine, reads the full text and mean confidence, then walks the result iterator
 * word by word into an OcrPage and clears the engine for the next page. Dispose ends and deletes
 * the handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelmeRio.Core.Ocr
{
    /// <summary>
    /// One recognised word, filled only by Recognize, whose Text is trimmed and never empty or
    /// whitespace.
    /// </summary>
    public class OcrWord
    {
        public string Text;
        public int Left, Top, Right, Bottom;   // pixels in the image used for the OCR
        public float Confidence;                // 0..100
        /// <summary>
        /// Counted by Recognize: the counter starts at 0 and goes up each time the iterator stands
        /// at the start of a text line, so words on the first line get 1 when their line start is
        /// reported.
        /// </summary>
        public int Line;
    }

    public class OcrPage
    {
        public int Width, Height;
        public float Dpi;
        /// <summary>
        /// Whole-page mean from TessBaseAPIMeanTextConf, an integer on the same 0..100 scale as the
        /// word confidences.
        /// </summary>
        public float MeanConfidence;
        public List<OcrWord> Words = new List<OcrWord>();
        /// <summary>
        /// Full-page text read from the engine in one call, separately from Words and not built
        /// from them.
        /// </summary>
        public string Text = "";
    }

    // Tesseract 5 through its documented C API (tesseract50.dll): TessVersion, TessBaseAPICreate,
    // TessBaseAPIInit3(datapath, language), TessBaseAPISetImage (single-channel 8-bit), TessBaseAPISetSourceResolution,
    // TessBaseAPIRecognize, result iterator for words and lines. Languages: Lithuanian "lit" and English "eng".
    public sealed class TesseractOcr : IDisposable
    {
        const string Dll = "tesseract50.dll";
        /// <summary>
        /// Iterator levels for the TessResultIterator and TessPageIterator calls: RIL_WORD steps
        /// through and measures words, and RIL_TEXTLINE is used only to detect where a new line
        /// begins.
        /// </summary>
        const int RIL_TEXTLINE = 2;
        const int RIL_WORD = 3;

        // Page segmentation mode (PSM_AUTO = 3: fully automatic page segmentation)
        const int PSM_AUTO = 3;

        /// <summary>
        /// Language codes joined by '+'; Check splits on the same character to require one
        /// .traineddata file per language.
        /// </summary>
        public const string DefaultLanguages = "lit+eng";

        /// <summary>
        /// Cache of the first availability check: null until IsAvailable runs, then its result,
        /// with _why holding the reason text. Later calls return the cache whatever languages they
        /// pass, so only the first call's languages are checked.
        /// </summary>
        static bool? _available;
        static string _why;

        /// <summary>
        /// Native engine handle; IntPtr.Zero after a failed Init3 or after Dispose.
        /// </summary>
        IntPtr _api;
        readonly string _languages;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessVersion();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessBaseAPICreate();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPIDelete(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false)]
        static extern int TessBaseAPIInit3(IntPtr api, string datapath, string language);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPISetImage(IntPtr api, byte[] data, int w, int h, int bpp, int bpl);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPISetSourceResolution(IntPtr api, int ppi);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int TessBaseAPIMeanTextConf(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessBaseAPIGetIterator(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPIClear(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessBaseAPIEnd(IntPtr api);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessResultIteratorGetPageIterator(IntPtr ri);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr ri, int level);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern float TessResultIteratorConfidence(IntPtr ri, int level);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int TessResultIteratorNext(IntPtr ri, int level);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessResultIteratorDelete(IntPtr ri);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int TessPageIteratorBoundingBox(IntPtr pi, int level, out int left, out int top, out int right, out int bottom);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int TessPageIteratorIsAtBeginningOf(IntPtr pi, int level);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void TessDeleteText(IntPtr text);

        /// <summary>
        /// Check loads the engine DLLs by full path, so the DllImport calls made afterwards bind to
        /// the modules that are already in the process.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string DataDir { get { return Path.Combine(AppDir, "tessdata"); } }
        public static string FontFile { get { return Path.Combine(DataDir, "pdf.ttf"); } }

        public static bool IsAvailable(out string reason, string languages = DefaultLanguages)
        {
            // After the first call the cached result and reason come back without another check,
            // so the availability line is logged only once.
            if (_available != null) { reason = _why; return _available.Value; }
            _available = Check(languages, out _why);
            reason = _why;
            Log.I("ocr", _available.Value ? ("OCR ready: " + _why) : ("OCR not available: " + _why));
            return _available.Value;
        }

        static bool Check(string languages, out string reason)
        {
            // Files are checked before anything is loaded, so a missing file gives a plain message
            // instead of a Windows load error.
            foreach (var f in new[] { Dll, "leptonica-1.82.0.dll" })
                if (!File.Exists(Path.Combine(AppDir, f))) { reason = "missing " + f + " next to the program"; return false; }
            // For example, "lit+eng" needs tessdata\lit.traineddata and tessdata\eng.traineddata,
            // and the first missing one is reported.
            foreach (var l in languages.Split('+'))
                if (!File.Exists(Path.Combine(DataDir, l + ".traineddata"))) { reason = "missing tessdata\\" + l + ".traineddata"; return false; }
            // The C++ runtime is probed by name first, so its absence is reported as such rather
            // than as an engine load failure. The x64/x86 in the message follows the process
            // bitness.
            if (LoadLibrary("msvcp140.dll") == IntPtr.Zero || LoadLibrary("vcruntime140.dll") == IntPtr.Zero)
            {
                reason = "Microsoft Visual C++ 2015-2022 Redistributable (" + (Environment.Is64BitProcess ? "x64" : "x86") + ") is not installed";
                return false;
            }
            // Leptonica is loaded before the engine DLL. Because || short-circuits, the Win32
            // error reported belongs to whichever load failed first.
            if (LoadLibrary(Path.Combine(AppDir, "leptonica-1.82.0.dll")) == IntPtr.Zero || LoadLibrary(Path.Combine(AppDir, Dll)) == IntPtr.Zero)
            {
                reason = "cannot load the OCR engine (Windows error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")";
                return false;
            }
            // TessVersion is the first call into the engine, so a missing export or a wrong image
            // format surfaces here as an exception and becomes the reason text.
            try { reason = "Tesseract " + Marshal.PtrToStringAnsi(TessVersion()) + ", languages " + languages; return true; }
            catch (Exception e) { reason = e.GetType().Name + ": " + e.Message; return false; }
        }

        public TesseractOcr(string languages = DefaultLanguages)
        {
            string why;
            if (!IsAvailable(out why, languages)) throw new InvalidOperationException("OCR not available: " + why);
            _languages = languages;
            var sw = Stopwatch.StartNew();
            _api = TessBaseAPICreate();
            // Init3 returns 0 on success. On failure the created handle is deleted and zeroed
            // before throwing, so Dispose has nothing to release.
            if (TessBaseAPIInit3(_api, DataDir, languages) != 0)
            {
                TessBaseAPIDelete(_api); _api = IntPtr.Zero;
                throw new InvalidOperationException("Tesseract init failed for '" + languages + "' in " + DataDir);
            }
            // Set after Init3; fully automatic segmentation lets the engine find blocks and lines
            // itself.
            TessBaseAPISetPageSegMode(_api, PSM_AUTO);
            Log.D("ocr", "engine ready (" + languages + ") in " + sw.ElapsedMilliseconds + " ms");
        }

        // Recognise one page. dpi is the image resolution (passed to Tesseract as the source resolution).
        public OcrPage Recognize(Bitmap bmp, float dpi)
        {
            var sw = Stopwatch.StartNew();
            int w = bmp.Width, h = bmp.Height;
            // ToGray8 gives one byte per pixel with rows packed at w bytes, which is why the next
            // call passes 1 as bytes per pixel and w as bytes per line.
            var gray = ToGray8(bmp);
            var page = new OcrPage { Width = w, Height = h, Dpi = dpi };
            TessBaseAPISetImage(_api, gray, w, h, 1, w);
            // A dpi of 1 or less is treated as unknown and replaced by 300; otherwise it is
            // rounded, e.g. 199.6 is passed as 200.
            TessBaseAPISetSourceResolution(_api, (int)Math.Round(dpi > 1 ? dpi : 300));
            if (TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
                throw new InvalidOperationException("Tesseract recognise failed");
            // full text
            IntPtr tp = TessBaseAPIGetUTF8Text(_api);
            // The text is copied into managed memory before TessDeleteText frees the native
            // buffer.
            page.Text = Utf8(tp);
            TessDeleteText(tp);
            page.MeanConfidence = TessBaseAPIMeanTextConf(_api);
            // words with boxes
            IntPtr it = TessBaseAPIGetIterator(_api);
            // A zero iterator means there are no results, and Words stays empty.
            if (it != IntPtr.Zero)
            {
                try
                {
                    // The page iterator is taken from the result iterator and used for line starts
                    // and word boxes; only the result iterator is deleted in the finally block.
                    IntPtr pi = TessResultIteratorGetPageIterator(it);
                    int line = 0;
                    // A do-while loop, because the iterator already stands on the first word;
                    // TessResultIteratorNext returns 0 once the last word is passed.
                    do
                    {
                        if (TessPageIteratorIsAtBeginningOf(pi, RIL_TEXTLINE) != 0) line++;
                        IntPtr wp = TessResultIteratorGetUTF8Text(it, RIL_WORD);
                        if (wp != IntPtr.Zero)
                        {
                            string t = Utf8(wp);
                            TessDeleteText(wp);
                            int l, t2, r, b;
                            // Words with blank text or no bounding box are skipped. Boxes are in
                            // pixels of the image given to SetImage, which has the bitmap's own
                            // size.
                            if (!string.IsNullOrWhiteSpace(t) && TessPageIteratorBoundingBox(pi, RIL_WORD, out l, out t2, out r, out b) != 0)
                                page.Words.Add(new OcrWord { Text = t.Trim(), Left = l, Top = t2, Right = r, Bottom = b,
                                    Confidence = TessResultIteratorConfidence(it, RIL_WORD), Line = line });
                        }
                    } while (TessResultIteratorNext(it, RIL_WORD) != 0);
                }
                finally { TessResultIteratorDelete(it); }
            }
            // Clearing drops the image and results, so the same handle can take the next page.
            TessBaseAPIClear(_api);
            Log.I("ocr", string.Format("page {0}x{1} @{2:0} dpi: {3} words, mean confidence {4:0}%, {5} ms", w, h, dpi, page.Words.Count, page.MeanConfidence, sw.ElapsedMilliseconds));
            return page;
        }

        /// <summary>
        /// Reads bytes up to the terminating zero and decodes them as UTF-8, the encoding the
        /// engine returns, so Lithuanian letters survive. A zero pointer gives "".
        /// </summary>
        static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }

        // RGB24 -> 8-bit luminance, rows top-down
        static byte[] ToGray8(Bitmap src)
        {
            int w = src.Width, h = src.Height;
            // The output holds exactly w bytes per row with no padding, unlike the locked bitmap,
            // whose Stride may be larger.
            var o = new byte[w * h];
            // The bitmap returned by Imaging.To24 is the one that is locked and read, and the
            // using block disposes it.
            using (var b = Imaging.To24(src))
            {
                var bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[bd.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        // A whole stride is copied per row, padding included; only the first w*3
                        // bytes are read.
                        Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                        int di = y * w, si = 0;
                        // GDI+ stores 24bpp pixels as blue, green, red, so si+2 is red. The
                        // weights sum to 1000, so white (255,255,255) gives 255*1000/1000 = 255
                        // and every result fits in a byte.
                        for (int x = 0; x < w; x++, si += 3)
                            o[di + x] = (byte)((row[si + 2] * 299 + row[si + 1] * 587 + row[si] * 114) / 1000);
                    }
                }
                finally { b.UnlockBits(bd); }
            }
            return o;
        }

        public void Dispose()
        {
            // End runs before Delete, and any exception is swallowed. The handle is zeroed, so a
            // second Dispose does nothing.
            if (_api != IntPtr.Zero) { try { TessBaseAPIEnd(_api); TessBaseAPIDelete(_api); } catch { } _api = IntPtr.Zero; }
        }
    }
}
