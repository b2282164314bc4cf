/*
 * Runs velmerio-cli end to end as a separate mono process and checks its exit code, console text,
 * log file and PDF output. Other tests call the imaging, PDF export, device key and STA runner
 * code directly. Inputs are drawn, not scanned: Sample paints a white page with a red top-left
 * mark and a navy block at known pixels, and MixedPages makes one noisy 1200 x 1600 drawing into a
 * colour JPEG page and a 1-bit page that the PDF tests share. Images are checked by decoding them
 * again and probing pixels at known places, with tolerances for JPEG loss.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VelmeRio.Core;
using VelmeRio.Core.Ocr;
using Xunit;
using ColorMode = VelmeRio.Core.ColorMode;

// The tests share static state (Log, the WinForms thread of the first window): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelmeRio.Tests
{
    /// <summary>Runs velmerio-cli as a user does (mono, in its own process, inheriting this one's
    ///  environment and network namespace) and returns its exit code and what it printed.</summary>
    internal static class Cli
    {
        /// <summary>
        /// Stderr is read asynchronously while stdout is read to its end, so a child that fills one
        /// pipe cannot block waiting on the other. Stderr is appended after all of stdout, so the
        /// two are not interleaved in time order. Each argument is wrapped in double quotes.
        /// </summary>
        public static int Run(out string output, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velmerio-cli.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Each call makes a new folder named from 8 hex digits of a fresh GUID; nothing here
        /// deletes it.
        /// </summary>
        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "velmerio-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// The \b keeps "/Type /Pages" out of the count, because s is a word character, so a 5-page
        /// file gives 5 and not 6.
        /// </summary>
        public static int PdfPages(string path) =>
            Regex.Matches(Encoding.ASCII.GetString(File.ReadAllBytes(path)), @"/Type /Page\b").Count;
    }

    public class CoreTests
    {
        /// <summary>
        /// The probe points used below are (80,120), inside the navy block at x 60 to 180 and y 100
        /// to 160, and (200,300), in plain white.
        /// </summary>
        static Bitmap Sample(int w = 240, int h = 320)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 0, 0, 40, 40);          // marks the top-left corner
                g.FillRectangle(Brushes.Navy, 60, 100, 120, 60);
            }
            return bmp;
        }

        [Fact]
        public void Selftest_writes_both_pdfs_with_five_pages_and_estimates_every_level()
        {
            var dir = Cli.TempDir();
            // The selftest must write t.pdf and t.small.pdf beside it. Its output must hold
            // exactly two "5 page(s), structure OK" lines and a size estimate for each of the
            // three quality levels.
            int rc = Cli.Run(out var output, "selftest", "--out", Path.Combine(dir, "t.pdf"), "--log", dir);
            Assert.Equal(0, rc);
            Assert.Equal(5, Cli.PdfPages(Path.Combine(dir, "t.pdf")));
            Assert.Equal(5, Cli.PdfPages(Path.Combine(dir, "t.small.pdf")));
            Assert.Equal(2, Regex.Matches(output, "5 page\\(s\\), structure OK").Count);
            foreach (var q in new[] { "Original", "Balanced", "Small" }) Assert.Contains("selftest size " + q + ": estimate", output);
        }

        [Fact]
        public void Cli_usage_log_folder_and_verbose()
        {
            // With no arguments, with --help and with an unknown command the CLI exits 1; a failed
            // status request exits 2.
            Assert.Equal(1, Cli.Run(out var usage));
            Assert.Contains("velmerio-cli scan", usage);
            Assert.Equal(1, Cli.Run(out _, "--help"));
            Assert.Equal(1, Cli.Run(out _, "frobnicate"));

            var dir = Cli.TempDir();
            // Nothing listens on loopback port 1: the status request fails at once, logged at debug level.
            Assert.Equal(2, Cli.Run(out var quiet, "status", "http://127.0.0.1:1/eSCL", "--log", dir));
            // Without --verbose no debug line reaches the console. The log file in the --log
            // folder still records the ScannerStatus request, and the console names that file.
            Assert.DoesNotContain(" DBG ", quiet);
            var logFile = Directory.GetFiles(dir, "*.log").Single();
            Assert.Contains("log: " + logFile, quiet);
            Assert.Contains("ScannerStatus", File.ReadAllText(logFile));
            Assert.Equal(2, Cli.Run(out var verbose, "status", "http://127.0.0.1:1/eSCL", "--verbose", "--log", dir));
            Assert.Contains(" DBG escl: GET http://127.0.0.1:1/eSCL/ScannerStatus", verbose);
        }

        /// <summary>
        /// Color and Gray come back as JPEG with 3 components, so grey is stored as three equal-ish
        /// channels. BlackWhite comes back as PNG, for which JpegInfo reports 0 components.
        /// </summary>
        [Theory]
        [InlineData(ColorMode.Color, PageFormat.Jpeg, 3)]
        [InlineData(ColorMode.Gray, PageFormat.Jpeg, 3)]
        [InlineData(ColorMode.BlackWhite, PageFormat.Png, 0)]
        public void FromBitmap_encodes_each_colour_mode(ColorMode mode, PageFormat format, int jpegComponents)
        {
            using (var bmp = Sample())
            {
                var p = Imaging.FromBitmap(bmp, mode, 0f, new ScanSettings { Dpi = 150 }, "test");
                Assert.Equal(format, p.Format);
                Assert.Equal(150f, p.Dpi);                   // not reported: the requested resolution
                Assert.Equal(new[] { 240, 320 }, new[] { p.Width, p.Height });
                Imaging.JpegInfo(p.Data, out var w, out var h, out var comps);
                Assert.Equal(jpegComponents, comps);
                using (var back = Imaging.Decode(p.Data))
                {
                    var c = back.GetPixel(80, 120);              // inside the navy block
                    // Navy is (0,0,128); the loose bounds leave room for JPEG loss. The grey check
                    // only asks the channels to agree within 8.
                    if (mode == ColorMode.Color) Assert.True(c.B > 80 && c.R < 60);
                    if (mode == ColorMode.Gray) Assert.True(Math.Abs(c.R - c.B) < 8 && Math.Abs(c.G - c.B) < 8);
                    if (mode == ColorMode.BlackWhite)
                    {
                        Assert.Equal(PixelFormat.Format1bppIndexed, back.PixelFormat);
                        Assert.Equal(0, back.GetPixel(80, 120).R);
                        Assert.Equal(255, back.GetPixel(200, 300).R);
                    }
                }
            }
        }

        [Fact]
        public void FromJpeg_keeps_a_colour_jpeg_and_reduces_it_for_grey_and_bw()
        {
            byte[] jpeg;
            using (var bmp = Sample()) jpeg = Imaging.FromBitmap(bmp, ColorMode.Color, 200f, new ScanSettings(), "t").Data;
            // A colour JPEG is kept as the very same array, and only the reported 300 dpi is taken
            // into the page. Grey is re-encoded so that its channels agree, and black-and-white
            // becomes PNG.
            var kept = Imaging.FromJpeg(jpeg, ColorMode.Color, 300f, new ScanSettings(), "eSCL");
            Assert.Same(jpeg, kept.Data);
            Assert.Equal(300f, kept.Dpi);
            var grey = Imaging.FromJpeg(jpeg, ColorMode.Gray, 300f, new ScanSettings(), "eSCL");
            using (var g = Imaging.Decode(grey.Data)) { var c = g.GetPixel(80, 120); Assert.True(Math.Abs(c.R - c.B) < 8); }
            Assert.Equal(PageFormat.Png, Imaging.FromJpeg(jpeg, ColorMode.BlackWhite, 300f, new ScanSettings(), "eSCL").Format);
        }

        [Fact]
        public void JpegInfo_reads_the_frame_header_and_gives_zeros_for_other_data()
        {
            byte[] jpeg;
            using (var bmp = Sample(123, 45)) jpeg = Imaging.FromBitmap(bmp, ColorMode.Color, 100f, new ScanSettings(), "t").Data;
            Imaging.JpegInfo(jpeg, out var w, out var h, out var c);
            Assert.Equal(new[] { 123, 45, 3 }, new[] { w, h, c });
            // A buffer that is not a JPEG gives 0 for width, height and components.
            Imaging.JpegInfo(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 0, 0, 0, 0, 0, 0, 0 }, out w, out h, out c);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { w, h, c });
        }

        /// <summary>
        /// Worked with the 240 x 320 sample and its 40 x 40 red square at the origin. Turning by 90
        /// gives 320 x 240 with the square at x 280 to 320 and y 0 to 40. Turning by -90 puts it at
        /// x 0 to 40 and y 200 to 240. Turning by 180 keeps 240 x 320 and moves it to x 200 to 240
        /// and y 280 to 320.
        /// </summary>
        [Theory]
        [InlineData(90, 300, 20)]     // the red top-left corner goes to the top right
        [InlineData(-90, 20, 220)]    // and to the bottom left the other way
        [InlineData(180, 220, 300)]
        public void Rotate_turns_the_page(int degrees, int x, int y)
        {
            using (var bmp = Sample())
            {
                var page = Imaging.FromBitmap(bmp, ColorMode.Color, 150f, new ScanSettings(), "t");
                var r = Imaging.Rotate(page, degrees);
                Assert.Equal(degrees == 180 ? 240 : 320, r.Width);
                Assert.Equal(150f, r.Dpi);
                using (var back = Imaging.Decode(r.Data))
                {
                    var c = back.GetPixel(x, y);
                    Assert.True(c.R > 180 && c.G < 90, "corner at " + x + "," + y + " is " + c);
                }
            }
        }

        static List<ScannedPage> MixedPages()
        {
            var set = new ScanSettings { Dpi = 300 };
            using (var bmp = Sample(1200, 1600))
            using (var g = Graphics.FromImage(bmp))
            {
                // The fixed seed draws the same 4000 grey 3 x 3 dots on every run, so page sizes
                // and estimates are repeatable.
                var rnd = new Random(3);
                for (int i = 0; i < 4000; i++) g.FillRectangle(Brushes.DarkGray, rnd.Next(1200), rnd.Next(1600), 3, 3);
                return new List<ScannedPage> { Imaging.FromBitmap(bmp, ColorMode.Color, 300f, set, "t"), Imaging.FromBitmap(bmp, ColorMode.BlackWhite, 300f, set, "t") };
            }
        }

        [Fact]
        public void Quality_levels_shrink_jpeg_pages_only_and_estimate_matches_the_written_file()
        {
            var pages = MixedPages();
            var original = PdfExport.Build(pages, PdfQuality.Original, null);
            Assert.Same(pages[0].Data, original[0].Data);
            // 1200 px at 300 dpi is 4 inches, which is 288 pt. Original passes the colour JPEG
            // through as the same array.
            Assert.Equal(1200 * 72.0 / 300, original[0].WidthPt, 3);
            var balanced = PdfExport.Build(pages, PdfQuality.Balanced, null);
            var small = PdfExport.Build(pages, PdfQuality.Small, null);
            Assert.True(small[0].Data.Length < balanced[0].Data.Length && balanced[0].Data.Length < pages[0].Data.Length);
            // 1200 px scanned at 300 dpi and capped to 150 dpi gives 1200 x 150 / 300 = 600 px.
            Assert.Equal(600, small[0].PixelWidth);                    // Small caps the resolution at 150 dpi
            Assert.Equal(original[0].WidthPt, small[0].WidthPt, 3);    // the paper size stays
            Assert.Same(pages[1].Data, small[1].Data);                 // 1-bit pages as they are

            var dir = Cli.TempDir();
            // For every quality level the estimate must equal, to the byte, the length of the file
            // PdfWriter.Save writes.
            foreach (PdfQuality q in Enum.GetValues(typeof(PdfQuality)))
            {
                var path = Path.Combine(dir, q + ".pdf");
                PdfWriter.Save(path, PdfExport.Build(pages, q, null), null);
                Assert.Equal(new FileInfo(path).Length, PdfExport.Estimate(pages, q));
            }
        }

        [Fact]
        public void PdfWriter_numbers_objects_and_adds_the_invisible_text_layer()
        {
            var pages = MixedPages();
            // Word box coordinates are in pixels of the 1200 x 1600 page. The word has non-ASCII
            // letters, and its encoding is checked at the end of the test.
            var ocr = new OcrPage { Width = 1200, Height = 1600, Words = { new OcrWord { Text = "Ąžuolas", Left = 100, Top = 100, Right = 400, Bottom = 160 } } };
            var built = PdfExport.Build(pages, PdfQuality.Original, new Dictionary<ScannedPage, OcrPage> { [pages[1]] = ocr });
            Assert.Null(built[0].Ocr);
            var ms = new MemoryStream();
            PdfWriter.Write(ms, built, new byte[] { 1, 2, 3 });
            var bytes = ms.ToArray();
            var text = Encoding.ASCII.GetString(bytes);

            // 3 + 3 per page + 5 font objects + the font program; the font follows the last page triple.
            Assert.Contains("trailer\n<< /Size 16 ", text);
            // Counting through: objects 1 to 3 come first, then 4 to 6 for the first page and 7 to
            // 9 for the second, whose contents are 8 and image 9. The font takes 10 to 14 and its
            // program 15. /Size 16 also counts the free entry 0.
            Assert.Contains("/Resources << /XObject << /Im0 9 0 R >> /Font << /F1 10 0 R >> >>", text);
            Assert.Contains("/FontFile2 15 0 R", text);
            // The xref lines are "xref", "0 16", the free entry 0, then one line per object, so
            // object i sits at index 2 + i. Its first 10 digits are the byte offset, which indexes
            // the ASCII string directly because each byte became one char.
            var xref = text.Substring(text.LastIndexOf("\nxref\n", StringComparison.Ordinal) + 1).Split('\n');
            for (int i = 1; i <= 15; i++)
            {
                long off = long.Parse(xref[2 + i].Substring(0, 10));
                Assert.StartsWith(i + " 0 obj\n", text.Substring((int)off, 12));
            }

            // The second page's contents (object 8) draw the word in render mode 3.
            int at = text.IndexOf("8 0 obj\n", StringComparison.Ordinal);
            int start = text.IndexOf("stream\n", at, StringComparison.Ordinal) + 7;
            int len = int.Parse(Regex.Match(text.Substring(at), @"/Length (\d+)").Groups[1].Value);
            // start + 2 skips the 2-byte zlib header, and len - 6 drops that header and the 4-byte
            // Adler-32 trailer. This leaves raw deflate data for DeflateStream.
            var content = Inflate(bytes.Skip(start + 2).Take(len - 6).ToArray());
            Assert.Contains("BT 3 Tr", content);
            // The word is expected as a hex string of two bytes per character, ending with a
            // space, shown with Tj.
            Assert.Contains("<0104017E0075006F006C006100730020> Tj", content);
        }

        static string Inflate(byte[] raw)
        {
            using (var ds = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (var r = new StreamReader(ds, Encoding.ASCII)) return r.ReadToEnd();
        }

        /// <summary>
        /// The prefix, braces and surrounding spaces are removed and letters lowered; an empty
        /// string gives null.
        /// </summary>
        [Theory]
        [InlineData("urn:uuid:{ABCD-12}", "abcd-12")]
        [InlineData(" ABCD-12 ", "abcd-12")]
        [InlineData("", null)]
        public void NormUuid_gives_one_form(string raw, string expected)
        {
            Assert.Equal(expected, ScanDevice.NormUuid(raw));
        }

        [Fact]
        public void Device_key_is_the_uuid_when_known_else_the_id()
        {
            // The key is the backend name, a colon, then the UUID when one is set, else the Id.
            Assert.Equal("Escl:abcd", new ScanDevice { Backend = BackendKind.Escl, Id = "http://x/eSCL", Uuid = "abcd" }.Key);
            Assert.Equal("Twain:Scanner A", new ScanDevice { Backend = BackendKind.Twain, Id = "Scanner A" }.Key);
        }

        /// <summary>A driver call that blocks (the WIA backend's calls run this way) is left behind once the caller cancels.</summary>
        [Fact]
        public void StaRunner_stops_waiting_for_a_blocked_call_when_cancelled()
        {
            // The token fires after 300 ms while the call would wait up to 10 s, so Run must give
            // up with OperationCanceledException. release.Set then lets the abandoned call finish
            // instead of waiting out its 10 s.
            using (var cts = new System.Threading.CancellationTokenSource(300))
            using (var release = new System.Threading.ManualResetEventSlim())
            {
                Assert.Throws<OperationCanceledException>(() => StaRunner.Run(() => release.Wait(10000), 0, "blocked call", cts.Token));
                release.Set();
            }
        }
    }
}
