/*
 * Checks Tesseract OCR from end to end. pdftotext pulls the text layer out of the PDFs that the
 * CLI's selftest and scan jobs write, and the tests look for the expected words in it. The
 * availability check runs in a second AppDomain whose base folder is a temporary copy of the build
 * output made of symlinks. In that copy one file is left out or replaced with a non-library, and
 * the test expects the matching reason text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using VelmeRio.Core.Ocr;
using Xunit;

// Searchable PDFs through the real Tesseract placed next to the tests by the build (tesseract50.dll,
// leptonica-1.82.0.dll, tessdata/) and the kernel32 stand-in. The scan test reaches the stand-in
// scanner: run inside stubs/netns-run.
namespace VelmeRio.Tests
{
    /// <summary>Asks TesseractOcr.IsAvailable inside an application domain based in another folder.</summary>
    public sealed class OcrProbe : MarshalByRefObject
    {
        /// <summary>
        /// OcrProbe derives from MarshalByRefObject, so the call runs inside the other domain
        /// through a proxy, and reason is marshalled back.
        /// </summary>
        public bool Available(out string reason) => TesseractOcr.IsAvailable(out reason);
    }

    public class OcrTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string dir = Cli.TempDir();

        static string PdfText(string pdf)
        {
            // "-" makes pdftotext write to standard output. The output is read to the end before
            // WaitForExit, so a full pipe cannot block the child process.
            var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -")
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        [Fact]
        public void Selftest_recognises_the_Lithuanian_sentences_and_writes_them_as_the_pdf_text_layer()
        {
            var pdf = Path.Combine(dir, "st.pdf");
            Assert.Equal(0, Cli.Run(out var o, "selftest", "--out", pdf, "--log", dir));
            Assert.Contains("OCR ready: Tesseract 5", o);
            Assert.Contains("selftest OCR Lithuanian letters OK", o);
            // The text layer is in a sibling file: st.pdf becomes st.ocr.pdf.
            var text = PdfText(Path.ChangeExtension(pdf, ".ocr.pdf"));
            Assert.Contains("SĄSKAITA FAKTŪRA", text);
            Assert.Contains("Šiaulių įmonė užsakė žąsų ir ąžuolinių dėžių", text);
        }

        [Fact]
        public void Scan_with_ocr_puts_the_words_the_scanner_drew_in_the_pdf()
        {
            using (var s = Device.Start("--sheets", "2"))
            {
                var pdf = Path.Combine(dir, "scan.pdf");
                Assert.Equal(0, Cli.Run(out _, "scan", "--backend", "escl", "--device", s.Addr(), "--source", "feeder",
                    "--dpi", "300", "--ocr", "--out", pdf, "--log", dir));
                var text = PdfText(pdf);
                Assert.Contains("page 1 of 2", text);
                Assert.Contains("page 2 of 2", text);
            }
        }

        /// <summary>
        /// POSIX symlink(target, linkpath) from libc. It returns 0 on success.
        /// </summary>
        [DllImport("libc")] static extern int symlink(string target, string link);

        // The program folder as the build lays it out, with one piece removed ("-") or replaced by a
        // file that is not a library ("!"); the check runs in a domain based there (it caches per process).
        [Theory]
        [InlineData("-tesseract50.dll", false, "missing tesseract50.dll next to the program")]
        [InlineData("-leptonica-1.82.0.dll", false, "missing leptonica-1.82.0.dll next to the program")]
        [InlineData("-tessdata/lit.traineddata", false, "missing tessdata\\lit.traineddata")]
        [InlineData("!tesseract50.dll", false, "cannot load the OCR engine (Windows error 193)")]
        [InlineData("", true, "Tesseract 5.")]
        public void Availability_check_names_the_reason(string change, bool ok, string reason)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // tessdata must exist before the tessdata/… links can be made inside it.
            Directory.CreateDirectory(Path.Combine(dir, "tessdata"));
            // Example: for "-tesseract50.dll", Substring(1) equals that name, so it is not linked
            // and nothing is written in its place. For "!tesseract50.dll", a text file is written
            // instead. For "", Substring(0) is "" and matches no name, so every file is linked.
            foreach (var f in new[] { "VelmeRio.Core.dll", "VelmeRio.Core.dll.config", "libkernel32.so", "VelmeRio.Tests.dll",
                                      "tesseract50.dll", "leptonica-1.82.0.dll", "tessdata/lit.traineddata", "tessdata/eng.traineddata" })
                if (change.Substring(Math.Min(1, change.Length)) != f)
                    symlink(Path.GetFullPath(Path.Combine(bin, f)), Path.Combine(dir, f));
                else if (change[0] == '!')
                    File.WriteAllText(Path.Combine(dir, f), "not a library");
            // With ApplicationBase set to dir, assembly loading and BaseDirectory in the new
            // domain resolve in the prepared folder.
            var domain = AppDomain.CreateDomain("ocr-check", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // Loads the test assembly through its link in dir and returns a proxy to an
                // OcrProbe created there.
                var probe = (OcrProbe)domain.CreateInstanceAndUnwrap(typeof(OcrProbe).Assembly.FullName, typeof(OcrProbe).FullName);
                Assert.Equal(ok, probe.Available(out var why));
                // StartsWith allows text after the expected prefix, such as the full version after
                // "Tesseract 5.".
                Assert.StartsWith(reason, why);
            }
            finally { AppDomain.Unload(domain); }
        }
    }
}
