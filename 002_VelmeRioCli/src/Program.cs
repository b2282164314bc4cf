/*
 * Runs the scanning library from the command line. It parses the arguments, picks a subcommand
 * from the first positional word and drives one shared ScanService through the work: listing
 * devices on the eSCL, WIA and TWAIN backends, probing and querying eSCL scanners, releasing
 * finished jobs, scanning to PDF, and a self test that needs no scanner. Any exception that
 * escapes a subcommand is logged and becomes exit code 2. A scan gathers its pages through a
 * console sink into a list, then passes that list to the PDF export, after OCR of each page if it
 * was asked for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using VelmeRio.Core;
using VelmeRio.Core.Escl;
using VelmeRio.Core.Ocr;
using ColorMode = VelmeRio.Core.ColorMode;

namespace VelmeRio.Cli
{
    /// <summary>
    /// Console client for headless testing: the whole pipeline from eSCL probing to PDF writing,
    /// driven by command line. Exit code 0 = success.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed when no positional word is given, when --help or -h is present, or when the
        /// command is unknown; all three cases exit with 1.
        /// </summary>
        private const string Usage =
            "BELSAVEL Scan CLI\n\n" +
            "  velmerio-cli list   [all|escl|wia|twain] [--add <ip|url>]...\n" +
            "  velmerio-cli probe  <ip|url>                    find the eSCL endpoint of a scanner\n" +
            "  velmerio-cli status <eSCL url|ip>               scanner state and job list\n" +
            "  velmerio-cli release <eSCL url|ip>              release finished (Completed) eSCL jobs\n" +
            "  velmerio-cli scan   --backend escl|wia|twain --device <url|ip|id|name part>\n" +
            "                     [--source glass|feeder|duplex] [--color color|gray|bw] [--dpi 200]\n" +
            "                     [--paper a4|letter|legal|max] [--out file.pdf] [--ui] [--busy-timeout 150]\n" +
            "                     [--quality original|balanced|small] [--ocr]\n" +
            "  velmerio-cli selftest [--out file.pdf]          imaging, PDF size levels and OCR check without a scanner\n\n" +
            "  common: --verbose (debug lines on the console)  --log <dir>\n" +
            "  exit codes: 0 ok, 1 usage, 2 scan/device error";

        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment for the scan backends and for
        /// any driver dialog opened with --ui.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var a = new Args(args);
            Log.EchoToConsole = true;
            // --verbose only lowers the console echo level to Debug; without it the console shows
            // Info and above.
            Log.ConsoleLevel = a.Has("--verbose") ? LogLevel.Debug : LogLevel.Info;
            // Logging is set up before any command runs, so errors caught below go through the
            // same configured log.
            Log.Init(a.Get("--log"));
            // The usage path returns before the try block, so it does not print the log path from
            // the finally clause.
            if (a.Positional.Count == 0 || a.Has("--help") || a.Has("-h"))
            {
                Console.WriteLine(Usage);
                return 1;
            }
            var svc = new ScanService();
            // GetAll skips options whose value is null, so a trailing --add with nothing after it
            // adds no address. The addresses are registered before dispatch, so every subcommand's
            // eSCL lookups can use them.
            foreach (var add in a.GetAll("--add")) svc.Escl.ManualAddresses.Add(add);
            try
            {
                // Commands are matched case-insensitively; "SCAN" and "scan" both reach Scan.
                switch (a.Positional[0].ToLowerInvariant())
                {
                    case "list":
                        // The second positional word picks the backends. Any word other than the
                        // four known ones, e.g. "foo", passes false for all three, so ListAll is
                        // asked for no backend.
                        return List(svc, a.Positional.Count > 1 ? a.Positional[1].ToLowerInvariant() : "all");
                    case "probe":
                        // Need throws ArgumentException when the address is missing; the general
                        // catch below turns that into exit code 2, not the usage code 1.
                        return Probe(svc, Need(a, 1));
                    case "status":
                        return Status(svc, Need(a, 1));
                    case "release":
                        return Release(svc, Need(a, 1));
                    case "scan":
                        return Scan(svc, a);
                    case "selftest":
                        // Without --out, the self-test PDF goes to the user's temp folder; the
                        // derived .small.pdf and .ocr.pdf files go next to it.
                        return SelfTest(a.Get("--out") ?? Path.Combine(Path.GetTempPath(), "velmerio-selftest.pdf"));
                    default:
                        Console.WriteLine(Usage);
                        return 1;
                }
            }
            catch (ScanException ex)
            {
                // Scan errors log only their kind and message. Any other exception logs its full
                // ToString, which includes the stack trace.
                Log.E("cli", ex.Kind + ": " + ex.Message);
                return 2;
            }
            catch (Exception ex)
            {
                Log.E("cli", ex.ToString());
                return 2;
            }
            finally
            {
                // Runs after every dispatched command, successful or not, so the log path is
                // always shown once a command has started.
                Console.WriteLine("log: " + Log.FilePath);
            }
        }

        /// <summary>
        /// Returns the positional argument at index i, or throws when there are too few; index 0 is
        /// the command itself.
        /// </summary>
        private static string Need(Args a, int i)
        {
            if (a.Positional.Count <= i) throw new ArgumentException("missing argument");
            return a.Positional[i];
        }

        /// <summary>
        /// Example: "list wia" calls ListAll(false, true, false). Each device prints as a 9-wide
        /// backend label, its name, its id and, if present, its detail, followed by a count line.
        /// </summary>
        private static int List(ScanService svc, string which)
        {
            var r = svc.ListAll(which == "all" || which == "escl",
                which == "all" || which == "wia", which == "all" || which == "twain");
            Console.WriteLine();
            foreach (var d in r)
                Console.WriteLine(d.BackendLabel.PadRight(9) + " " + d.Name + "  |  id: " + d.Id
                                  + (d.Detail != null ? "  |  " + d.Detail : ""));
            Console.WriteLine(r.Count + " device(s)");
            return 0;
        }

        /// <summary>
        /// A probe that finds nothing returns 2 without throwing. A successful probe asks the root
        /// for its capabilities and status before printing it; a failure in those calls throws, and
        /// Main returns 2.
        /// </summary>
        private static int Probe(ScanService svc, string addr)
        {
            var d = svc.Escl.Probe(addr);
            if (d == null) return 2;
            svc.Escl.GetCaps(d.Id);
            svc.Escl.GetStatus(d.Id, false);
            Console.WriteLine("eSCL root: " + d.Id);
            return 0;
        }

        /// <summary>
        /// A full eSCL url is used as-is; a bare address is probed for the eSCL root.
        /// </summary>
        private static string EsclRoot(ScanService svc, string addr)
        {
            // Only an http or https url whose path, without its trailing slash, ends in "eSCL"
            // skips probing; the trailing slash is removed so that every root has the same form.
            if (addr.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && addr.TrimEnd('/').EndsWith("eSCL", StringComparison.OrdinalIgnoreCase))
                return addr.TrimEnd('/');
            var d = svc.Escl.Probe(addr);
            // Unlike Probe, a failed lookup here throws an Offline ScanException, which Main logs
            // and turns into exit code 2.
            if (d == null) throw new ScanException(ScanErrorKind.Offline, "no eSCL endpoint at " + addr, null);
            return d.Id;
        }

        /// <summary>
        /// Prints the scanner state, the feeder state and one line for each job that the status
        /// reports.
        /// </summary>
        private static int Status(ScanService svc, string addr)
        {
            var root = EsclRoot(svc, addr);
            var s = svc.Escl.GetStatus(root, false);
            Console.WriteLine("state=" + s.State + " adf=" + s.AdfState);
            foreach (var j in s.Jobs) Console.WriteLine("  " + j);
            return 0;
        }

        /// <summary>
        /// Reads the status first, because ReleaseCompletedJobs works from that status snapshot,
        /// and prints the count it returns.
        /// </summary>
        private static int Release(ScanService svc, string addr)
        {
            var root = EsclRoot(svc, addr);
            var s = svc.Escl.GetStatus(root, false);
            Console.WriteLine(svc.Escl.ReleaseCompletedJobs(root, s, true, null, null) + " finished job(s) released");
            // Status is read again after the release; this result is not printed.
            svc.Escl.GetStatus(root, false);
            return 0;
        }

        /// <summary>
        /// Builds the settings from the options, resolves the target device, scans into a list
        /// through the sink, then writes that list as a PDF.
        /// </summary>
        private static int Scan(ScanService svc, Args a)
        {
            // The backend defaults to eSCL when --backend is absent.
            var backend = (a.Get("--backend") ?? "escl").ToLowerInvariant();
            var dev = a.Get("--device") ?? throw new ArgumentException("--device is required");
            // Defaults: glass, gray, 200 dpi, A4 and a 150-second busy timeout. "platen", "adf",
            // "colour" and "grey" are accepted as aliases. A non-numeric --dpi or --busy-timeout
            // makes int.Parse throw, which ends in exit code 2. The one --ui flag turns on both
            // the driver UI and the progress UI.
            var set = new ScanSettings
            {
                Source = Enum<PaperSource>(a.Get("--source") ?? "glass", new Dictionary<string, PaperSource>
                    { ["glass"] = PaperSource.Glass, ["platen"] = PaperSource.Glass,
                      ["feeder"] = PaperSource.Feeder, ["adf"] = PaperSource.Feeder, ["duplex"] = PaperSource.Duplex }),
                Color = Enum<ColorMode>(a.Get("--color") ?? "gray", new Dictionary<string, ColorMode>
                    { ["color"] = ColorMode.Color, ["colour"] = ColorMode.Color, ["gray"] = ColorMode.Gray,
                      ["grey"] = ColorMode.Gray, ["bw"] = ColorMode.BlackWhite }),
                Dpi = int.Parse(a.Get("--dpi") ?? "200"),
                Paper = Enum<PaperSize>(a.Get("--paper") ?? "a4", new Dictionary<string, PaperSize>
                    { ["a4"] = PaperSize.A4, ["letter"] = PaperSize.Letter, ["legal"] = PaperSize.Legal,
                      ["max"] = PaperSize.Max }),
                ShowDriverUi = a.Has("--ui"),
                AllowProgressUi = a.Has("--ui"),
                BusyTimeoutSec = int.Parse(a.Get("--busy-timeout") ?? "150")
            };
            ScanDevice target;
            // eSCL devices are not listed: the id is the resolved eSCL root, and the name is the
            // raw --device text.
            if (backend == "escl")
                target = new ScanDevice { Backend = BackendKind.Escl, Id = EsclRoot(svc, dev), Name = dev };
            else
            {
                var kind = backend == "wia" ? BackendKind.Wia : backend == "twain" ? BackendKind.Twain
                    : throw new ArgumentException("unknown backend " + backend);
                var list = svc.For(kind).ListDevices();
                // An id that matches exactly, ignoring case, wins first; otherwise the first
                // device whose name contains the text is taken. For example, "--device 5100"
                // matches a device named "Office 5100 Series" when no id equals "5100".
                target = list.FirstOrDefault(d => d.Id.Equals(dev, StringComparison.OrdinalIgnoreCase))
                         ?? list.FirstOrDefault(d => d.Name.IndexOf(dev, StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? throw new ScanException(ScanErrorKind.Offline, "no " + backend + " device matching '" + dev + "'", null);
            }
            // The PDF is built from the pages the sink collected; the count the backend returns is
            // used only in the log line.
            var got = new List<ScannedPage>();
            var sink = new ConsoleSink(got);
            var pages = svc.For(target.Backend).Scan(target, set, sink, CancellationToken.None);
            // Without --out, the file is named after the local time in the current directory, e.g.
            // scan-20240105-143000.pdf.
            var outPath = a.Get("--out") ?? Path.Combine(Environment.CurrentDirectory,
                "scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
            WritePdf(outPath, got, QualityArg(a), a.Has("--ocr"));
            // The size is in whole kilobytes by integer division, so a 1500-byte file shows as 1
            // KB.
            Log.I("cli", pages + " page(s) -> " + outPath + " (" + new FileInfo(outPath).Length / 1024 + " KB)");
            return 0;
        }

        private static PdfQuality QualityArg(Args a)
        {
            // Original is the default quality level; other words throw with the list of valid
            // ones.
            return Enum(a.Get("--quality") ?? "original", new Dictionary<string, PdfQuality>
            {
                ["original"] = PdfQuality.Original,
                ["balanced"] = PdfQuality.Balanced,
                ["small"] = PdfQuality.Small
            });
        }

        /// <summary>
        /// When OCR is requested, every page is decoded and recognized before the PDF is built, and
        /// the results are keyed by page object so that PdfExport can pair each text layer with its
        /// image.
        /// </summary>
        private static void WritePdf(string path, IList<ScannedPage> pages, PdfQuality q, bool ocr)
        {
            Dictionary<ScannedPage, OcrPage> words = null;
            if (ocr)
            {
                words = new Dictionary<ScannedPage, OcrPage>();
                // One engine, using Lithuanian plus English language data, serves all pages; each
                // decoded bitmap is disposed once its page is recognized.
                using (var engine = new TesseractOcr("lit+eng"))
                    foreach (var p in pages)
                    using (var bmp = Imaging.Decode(p.Data))
                        words[p] = engine.Recognize(bmp, p.Dpi);
            }
            // The font bytes are loaded only for an OCR run and only if the font file exists;
            // otherwise null goes to the writer.
            var font = ocr && File.Exists(TesseractOcr.FontFile) ? File.ReadAllBytes(TesseractOcr.FontFile) : null;
            // words stays null without OCR, so Build gets no text layers.
            PdfWriter.Save(path, PdfExport.Build(pages, q, words), font);
        }

        /// <summary>
        /// Self test without a scanner: builds every page shape the imaging code must handle
        /// (full color, grayscale, 1-bit, an already-JPEG page, a rotated page) and writes a
        /// PDF. Verifies the image codecs and the PDF writer end to end.
        /// </summary>
        private static int SelfTest(string outPath)
        {
            // The first loop adds three pages and two more follow, so the first PDF holds five
            // pages.
            var pages = new List<ScannedPage>();
            var set = new ScanSettings { Dpi = 150 };
            foreach (var mode in new[] { ColorMode.Color, ColorMode.Gray, ColorMode.BlackWhite })
            {
                // At 150 dpi, 1240 × 1754 pixels is 8.27 × 11.69 inches, which is A4.
                using (var bmp = new Bitmap(1240, 1754))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.FillRectangle(Brushes.SteelBlue, 100, 100, 1040, 180);
                        using (var f = new Font("Segoe UI", 40f))
                            g.DrawString("BELSAVEL Scan self-test - " + mode, f, Brushes.Black, 100f, 330f);
                        using (var f = new Font("Segoe UI", 18f))
                            for (var i = 0; i < 20; i++)
                                g.DrawString("Line " + (i + 1) + ": Ąčęėįšųūž the quick brown fox 0123456789",
                                    f, Brushes.DimGray, 100f, 460 + i * 55);
                        g.FillEllipse(Brushes.OrangeRed, 900, 1500, 200, 200);
                        // The resolution is set to match the 150 dpi passed to FromBitmap, so that
                        // the bitmap metadata and the page dpi agree.
                        bmp.SetResolution(150f, 150f);
                        var p = Imaging.FromBitmap((Bitmap)bmp, mode, 150f, set, "selftest");
                        Log.I("cli", "selftest page " + mode + ": " + p.Format + " " + p.Width + "x" + p.Height
                                     + " " + p.Data.Length / 1024 + " KB");
                        pages.Add(p);
                    }
                }
            }
            // A page that is already JPEG.
            var jpg = pages[0];
            // Wraps the first page's encoded data as a JPEG page, without drawing it again.
            pages.Add(Imaging.FromJpeg(jpg.Data, ColorMode.Color, 150f, set, "selftest-jpeg-passthrough"));
            // A rotated page.
            pages.Add(Imaging.Rotate(pages[2], 90));
            // This overload is called without a quality level; the quality levels are only
            // estimated further down.
            PdfWriter.Save(outPath, pages);
            var ok = CheckPdf(outPath, pages.Count);
            // Logs an estimate for every value of the PdfQuality enum, so a level added to the
            // enum is covered automatically.
            foreach (PdfQuality q in System.Enum.GetValues(typeof(PdfQuality)))
                Log.I("cli", "selftest size " + q + ": estimate " + PdfExport.Estimate(pages, q) / 1024 + " KB");
            // Realistic text page at 300 dpi (a document the size a scan produces): size estimate per level.
            foreach (var mode in new[] { ColorMode.Color, ColorMode.Gray })
            {
                // At 300 dpi, 2480 × 3508 pixels is again an A4 page, the size a real scan would
                // produce.
                using (var bmp = new Bitmap(2480, 3508))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.FromArgb(250, 248, 242));   // scanned paper is not pure white
                        // A fixed seed gives the same grain on every run, so the size estimates
                        // can be compared between runs.
                        var rnd = new Random(7);
                        using (var speck = new SolidBrush(Color.FromArgb(18, 120, 110, 90)))
                            for (var i = 0; i < 60000; i++)         // paper grain: scans are never flat white
                                g.FillRectangle(speck, rnd.Next(2480), rnd.Next(3508), 2, 2);
                        using (var band = new SolidBrush(Color.FromArgb(40, 90, 160)))
                            g.FillRectangle(band, 240, 90, 600, 105);
                        using (var f = new Font("Times New Roman", 11f))
                            for (var y = 240; y < 3300; y += 60)
                                g.DrawString("Sutarties sąlygos " + y + ": šalys susitarė dėl įmokų ir terminų, žr. priedą Nr. 3.",
                                    f, Brushes.Black, 240f, y);
                        bmp.SetResolution(300f, 300f);
                        var p = new[] { Imaging.FromBitmap((Bitmap)bmp, mode, 300f, new ScanSettings { Dpi = 300 }, "selftest-scan") };
                        var original = PdfExport.Estimate(p, PdfQuality.Original);
                        var balanced = PdfExport.Estimate(p, PdfQuality.Balanced);
                        var smallest = PdfExport.Estimate(p, PdfQuality.Small);
                        // The percentages use integer math; for example, balanced 600 KB against
                        // original 1500 KB logs 40%.
                        Log.I("cli", $"selftest 300 dpi {mode} A4 page: original {original / 1024} KB, balanced {balanced / 1024} KB ({100 * balanced / original}%), smallest {smallest / 1024} KB ({100 * smallest / original}%)");
                    }
                }
            }
            // For example, "out.pdf" becomes "out.small.pdf", next to the main output.
            var smallPath = Path.ChangeExtension(outPath, ".small.pdf");
            PdfWriter.Save(smallPath, PdfExport.Build(pages, PdfQuality.Small, null), null);
            // &= does not short-circuit, so every check runs and logs even after an earlier one
            // has failed.
            ok &= CheckPdf(smallPath, pages.Count);
            // OCR: render a known Lithuanian sentence, scan, then write the text layer and check it reads back.
            string tessError;
            // Without Tesseract or its language data, the OCR part is only warned about and does
            // not affect the result.
            if (TesseractOcr.IsAvailable(out tessError, "lit+eng"))
            {
                using (var bmp = new Bitmap(2480, 1200))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        using (var f = new Font("Arial", 22f, FontStyle.Bold))
                            g.DrawString("SĄSKAITA FAKTŪRA Nr. BELSAVEL-2026-0917", f, Brushes.Black, 150f, 150f);
                        using (var f = new Font("Arial", 16f))
                            g.DrawString("Šiaulių įmonė užsakė žąsų ir ąžuolinių dėžių", f, Brushes.Black, 150f, 350f);
                        using (var f = new Font("Times New Roman", 16f))
                            g.DrawString("Suma: 1 234,56 EUR. Apmokėti iki 2026-10-15.", f, Brushes.Black, 150f, 500f);
                        bmp.SetResolution(300f, 300f);
                        var page = Imaging.FromBitmap((Bitmap)bmp, ColorMode.Gray, 300f,
                            new ScanSettings { Dpi = 300 }, "selftest-ocr");
                        var ocrPath = Path.ChangeExtension(outPath, ".ocr.pdf");
                        // The OCR PDF is written through the same WritePdf path that the scan
                        // command uses.
                        WritePdf(ocrPath, new[] { page }, PdfQuality.Balanced, ocr: true);
                        // The page is recognized again here, apart from the PDF, so that its text
                        // can be checked directly.
                        using (var engine = new TesseractOcr("lit+eng"))
                        using (var bmp2 = Imaging.Decode(page.Data))
                        {
                            var recognized = engine.Recognize(bmp2, 300f);
                            Log.I("cli", "selftest OCR text: " + recognized.Text.Replace("\n", " | ").Trim());
                            // All three words with Lithuanian letters must be recognized; a single
                            // miss marks the whole self test as failed.
                            var lithuanian = recognized.Text.Contains("įmonė") && recognized.Text.Contains("SĄSKAITA")
                                             && recognized.Text.Contains("dėžių");
                            Log.I("cli", "selftest OCR Lithuanian letters " + (lithuanian ? "OK" : "MISSED")
                                         + ", confidence " + recognized.MeanConfidence + "%");
                            ok &= lithuanian;
                        }
                        ok &= CheckPdf(ocrPath, 1);
                    }
                }
            }
            else
                Log.W("cli", "selftest OCR skipped: " + tessError);
            // 2 means at least one PDF structure check or the OCR text check failed.
            return ok ? 0 : 2;
        }

        /// <summary>Checks the PDF header, trailer and a minimal size.</summary>
        private static bool CheckPdf(string path, int pages)
        {
            // The whole file is read, so this check is meant for self-test sizes.
            var bytes = File.ReadAllBytes(path);
            var tail = System.Text.Encoding.ASCII.GetString(bytes, Math.Max(0, bytes.Length - 40),
                Math.Min(40, bytes.Length));
            // The size test comes first, so the 8-byte header read cannot run past the end of a
            // short file. The header must be exactly "%PDF-1.4", and "%%EOF" must appear somewhere
            // in the last 40 bytes.
            var ok = bytes.Length > 1000
                     && System.Text.Encoding.ASCII.GetString(bytes, 0, 8) == "%PDF-1.4"
                     && tail.Contains("%%EOF");
            Log.I("cli", "selftest PDF " + path + " " + bytes.Length / 1024 + " KB, " + pages
                         + " page(s), structure " + (ok ? "OK" : "BAD"));
            return ok;
        }

        /// <summary>
        /// Adds pages to the caller's list in the order they arrive; that list is what the PDF is
        /// built from later.
        /// </summary>
        private sealed class ConsoleSink : IScanSink
        {
            private readonly List<ScannedPage> _pages;
            public ConsoleSink(List<ScannedPage> p) { _pages = p; }

            public void OnPage(ScannedPage page)
            {
                _pages.Add(page);
                // The page number is the list count after adding, so it starts at 1.
                Log.I("cli", "received page " + _pages.Count + ": " + page.Width + "x" + page.Height
                             + " " + page.Format + " " + page.Data.Length / 1024 + " KB");
            }

            /// <summary>
            /// Phases log only at Debug level, and a page or seconds value of zero is left out of
            /// the line.
            /// </summary>
            public void OnPhase(ScanPhase phase, int page, int seconds)
                => Log.D("cli", "phase " + phase + (page > 0 ? " page " + page : "") + (seconds > 0 ? " " + seconds + " s" : ""));
        }

        private static T Enum<T>(string v, Dictionary<string, T> map)
        {
            // The input is lowercased before the lookup, so every key in the maps must be
            // lowercase.
            if (map.TryGetValue(v.ToLowerInvariant(), out var r)) return r;
            throw new ArgumentException("bad value '" + v + "' (use " + string.Join("|", map.Keys) + ")");
        }

        /// <summary>
        /// Keeps options in command-line order as a list, so repeated keys are all kept, not
        /// overwritten.
        /// </summary>
        private sealed class Args
        {
            public readonly List<string> Positional = new List<string>();
            private readonly List<KeyValuePair<string, string>> _opts = new List<KeyValuePair<string, string>>();

            public Args(string[] args)
            {
                for (var i = 0; i < args.Length; i++)
                {
                    // Any argument that begins with "-" is treated as a key, never as a positional
                    // word.
                    if (args[i].StartsWith("-"))
                    {
                        // Boolean flags (they take no value, so they must not swallow the next
                        // positional): --ocr etc.
                        if (Flags.Contains(args[i]) || i + 1 >= args.Length)
                            _opts.Add(new KeyValuePair<string, string>(args[i], null));
                        else
                            _opts.Add(new KeyValuePair<string, string>(args[i], args[++i]));
                    }
                    else
                        Positional.Add(args[i]);
                }
            }
            /// <summary>
            /// Only these keys take no value; any other key takes the following argument as its
            /// value, and gets null when it is the last argument.
            /// </summary>
            private static readonly HashSet<string> Flags = new HashSet<string> { "--verbose", "--ui", "--help", "-h", "--ocr" };
            /// <summary>
            /// True even when the option's value is null.
            /// </summary>
            public bool Has(string k) => _opts.Any(o => o.Key == k);
            /// <summary>
            /// With repeated keys, the last one wins; the result is null when the key is absent or
            /// has no value.
            /// </summary>
            public string Get(string k) => _opts.Where(o => o.Key == k).Select(o => o.Value).LastOrDefault();
            public IEnumerable<string> GetAll(string k) => _opts.Where(o => o.Key == k && o.Value != null).Select(o => o.Value);
        }
    }
}
