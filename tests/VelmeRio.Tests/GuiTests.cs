/*
 * Checks the desktop program's settings store, the serialized forms of profiles and device
 * records, the mail fallback, the string tables, and MainForm's page operations. Tests that touch
 * settings first point the static AppSettings.FilePath at a new temp file, so Load and Save never
 * reach the user's file. MainForm's private members are reached by reflection: Call invokes a
 * non-public instance method by name, and PagesOf reads the live _pages list. Page makes white
 * pages of a chosen width so their order shows in the widths. The window tests force the form's
 * handle and pump Application.DoEvents while background work finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelmeRio.Core;
using Xunit;
using ColorMode = VelmeRio.Core.ColorMode;

// The desktop program's own classes. The window test needs a display: run under xvfb-run (the
// README test command does); it never shows the window and reaches no network.
namespace VelmeRio.Tests
{
    public class GuiTests
    {
        /// <summary>Every test works on its own settings file, never the user's.</summary>
        static string UseTempSettings()
        {
            // FilePath is static, so the redirect stays in force for later code until another test
            // sets it again.
            string dir = Cli.TempDir();
            AppSettings.FilePath = Path.Combine(dir, "settings.txt");
            return dir;
        }

        /// <summary>
        /// The default name holds a pipe and a backslash, so serializing has to escape these
        /// characters for the fields to come back intact.
        /// </summary>
        static ScanDevice Escl(string uuid = "d61a9583-8fb6", string id = "http://10.77.0.2:9095/eSCL") =>
            new ScanDevice { Backend = BackendKind.Escl, Id = id, Uuid = uuid, Name = "Stand-in | \\ scanner", Detail = "10.77.0.2", Location = "2 aukštas" };

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            UseTempSettings();
            // The name holds a pipe, an equals sign, a backslash and a newline, the characters
            // that a line-based key=value format with pipe-separated fields has to escape.
            var profile = new ScanProfile { Name = "Sąskaitos | a=b \\ c\nd" };
            profile.TakeFrom(new ScanSettings { Source = PaperSource.Duplex, Color = ColorMode.BlackWhite, Dpi = 300, Paper = PaperSize.Legal }, Escl());
            var cfg = AppSettings.Load();
            cfg.Set("Profile.1", profile.Serialize());
            cfg.Set("Dpi", 600);
            cfg.Set("Ocr", true);
            cfg.EsclAddresses = new List<string> { "http://10.77.0.2:9095/eSCL", "10.77.0.9" };
            cfg.Save();

            var again = AppSettings.Load();
            // The profile text stored under Profile.1 comes back identical after Save and a fresh
            // Load.
            Assert.Equal(profile.Serialize(), again.Get("Profile.1", null));
            Assert.Equal(600, again.GetInt("Dpi", 0));
            Assert.True(again.GetBool("Ocr", false));
            Assert.Equal(new[] { "http://10.77.0.2:9095/eSCL", "10.77.0.9" }, again.EsclAddresses);
            // A key that is not in the file returns the default passed in.
            Assert.Equal("x", again.Get("Missing", "x"));
        }

        /// <summary>
        /// A non-numeric or empty Dpi falls back to the default 7, "Ocr=0" reads as false, and
        /// "Ocr=yes" yields true, the same as the default passed.
        /// </summary>
        [Theory]
        [InlineData("Dpi=abc", 7, true)]
        [InlineData("Dpi=", 7, true)]
        [InlineData("Dpi=300", 300, true)]
        [InlineData("Ocr=0", 7, false)]
        [InlineData("Ocr=yes", 7, true)]
        public void HandEditedValuesFallBackToDefaults(string line, int dpi, bool ocr)
        {
            UseTempSettings();
            // A line without '=' comes first, so Load has to skip it and still read the line after
            // it.
            File.WriteAllText(AppSettings.FilePath, "garbage line\n" + line + "\n", Encoding.UTF8);
            var cfg = AppSettings.Load();
            Assert.Equal(dpi, cfg.GetInt("Dpi", 7));
            Assert.Equal(ocr, cfg.GetBool("Ocr", true));
        }

        [Fact]
        public void ProfileRoundTripsWithItsDevice()
        {
            var p = new ScanProfile { Name = "Stiklas | \\ spalvotai", DriverUi = true };
            p.TakeFrom(new ScanSettings { Source = PaperSource.Glass, Color = ColorMode.Color, Dpi = 600, Paper = PaperSize.Max, ShowDriverUi = true }, Escl());
            // Parsing the serialized text and serializing it again must give the same text.
            var q = ScanProfile.Parse(p.Serialize());
            Assert.Equal(p.Serialize(), q.Serialize());
            Assert.Equal("Stiklas | \\ spalvotai", q.Name);
            Assert.True(q.HasDevice);
            Assert.Equal(Escl().Key, q.DeviceKey);

            // The stub stands for the remembered device until discovery sees it.
            var stub = q.DeviceStub();
            // The stub is marked Pending and carries the remembered Key and Id.
            Assert.True(stub.Pending);
            Assert.Equal(Escl().Key, stub.Key);
            Assert.Equal(Escl().Id, stub.Id);

            // Taking settings without a device unbinds the profile.
            q.TakeFrom(new ScanSettings(), null);
            Assert.False(ScanProfile.Parse(q.Serialize()).HasDevice);
        }

        /// <summary>
        /// The rows have: no fields, a name only, an empty name, an unknown source, a numeric
        /// source, 0 dpi, an unknown paper size, and one field fewer than the eleven of a full
        /// line.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Dokumentai")]
        [InlineData("|Feeder|Gray|200|A4|0|Escl||||")]
        [InlineData("Docs|Tray|Gray|200|A4|0|Escl||||")]
        [InlineData("Docs|1|Gray|200|A4|0|Escl||||")]
        [InlineData("Docs|Feeder|Gray|0|A4|0|Escl||||")]
        [InlineData("Docs|Feeder|Gray|200|A5|0|Escl||||")]
        [InlineData("Docs|Feeder|Gray|200|A4|0|Escl|||")]
        public void UnreadableProfilesAreNull(string text)
        {
            Assert.Null(ScanProfile.Parse(text));
        }

        /// <summary>
        /// Each row holds the expected result, the current settings, the device the profile is
        /// bound to, and the current device. The profile itself is always Feeder, Gray at 200 dpi.
        /// </summary>
        public static IEnumerable<object[]> MatchRows()
        {
            var s = new ScanSettings { Source = PaperSource.Feeder, Color = ColorMode.Gray, Dpi = 200 };
            yield return new object[] { true, s, null, Escl("other") };                                   // unbound: any device
            yield return new object[] { true, s, Escl(), Escl() };                                        // same Key
            yield return new object[] { true, s, Escl(), Escl("new-uuid") };                               // same Id
            yield return new object[] { true, s, Escl(), Escl(id: "http://10.77.0.5/eSCL") };             // moved, same UUID
            // A different UUID and a different Id together mean a different device.
            yield return new object[] { false, s, Escl(), Escl("other", "http://10.77.0.5/eSCL") };
            // A profile bound to a device does not match when there is no current device.
            yield return new object[] { false, s, Escl(), null };
            // These rows differ only in dpi, source or paper, and any of them prevents a match
            // even for an unbound profile.
            yield return new object[] { false, new ScanSettings { Source = PaperSource.Feeder, Color = ColorMode.Gray, Dpi = 300 }, null, null };
            yield return new object[] { false, new ScanSettings { Source = PaperSource.Duplex, Color = ColorMode.Gray, Dpi = 200 }, null, null };
            yield return new object[] { false, new ScanSettings { Source = PaperSource.Feeder, Color = ColorMode.Gray, Dpi = 200, Paper = PaperSize.Letter }, null, null };
        }

        [Theory]
        [MemberData(nameof(MatchRows))]
        public void ProfileMatchesItsSettingsAndDevice(bool expected, ScanSettings now, ScanDevice bound, ScanDevice current)
        {
            var p = new ScanProfile { Name = "Dokumentai" };
            p.TakeFrom(new ScanSettings { Source = PaperSource.Feeder, Color = ColorMode.Gray, Dpi = 200 }, bound);
            Assert.Equal(expected, p.Matches(now, current));
        }

        [Fact]
        public void RememberedDeviceComesBackPending()
        {
            var d = Escl();
            // A record read back from text is Pending until discovery sees the device again.
            var r = DeviceRecord.Parse(DeviceRecord.Serialize(d));
            Assert.True(r.Pending);
            Assert.Equal(new object[] { d.Backend, d.Id, d.Uuid, d.Name, d.Detail, d.Location, d.Key },
                         new object[] { r.Backend, r.Id, r.Uuid, r.Name, r.Detail, r.Location, r.Key });
            Assert.Null(DeviceRecord.Parse(""));
            // Text with too few fields gives null.
            Assert.Null(DeviceRecord.Parse("Scanner|http://x"));
        }

        /// <summary>The older "Device" setting held only ScanDevice.Key; the device rebuilt from it must
        /// have that same Key, because discovery results are matched to it by Key.</summary>
        [Theory]
        [InlineData(BackendKind.Escl, "d61a9583-8fb6", "http://10.77.0.2:9095/eSCL")]
        [InlineData(BackendKind.Escl, null, "http://10.77.0.2:9095/eSCL")]
        [InlineData(BackendKind.Twain, null, "Stand-in TWAIN Scanner")]
        [InlineData(BackendKind.Wia, null, "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0001")]
        public void LegacyKeyGivesTheSameDevice(BackendKind backend, string uuid, string id)
        {
            var d = new ScanDevice { Backend = backend, Uuid = uuid, Id = id };
            // Only the Key goes in, so the rebuilt record must produce the same Key for discovery
            // to match it. Id is checked only for being set.
            var r = DeviceRecord.FromLegacyKey(d.Key);
            Assert.Equal(d.Key, r.Key);
            Assert.True(r.Pending);
            Assert.Equal(uuid, r.Uuid);
            Assert.NotNull(r.Id);
        }

        /// <summary>
        /// The rows are empty, null, a known backend with nothing after the colon, and an unknown
        /// backend name.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("Escl:")]
        [InlineData("Sane:abc")]
        public void UnreadableLegacyKeyIsNull(string key)
        {
            Assert.Null(DeviceRecord.FromLegacyKey(key));
        }

        /// <summary>Without MAPI and Outlook (as under Mono) the mail is an unsent .eml draft beside the PDF.</summary>
        [Fact]
        public void MailFallsBackToEmlDraftWithThePdf()
        {
            // The draft is written next to the PDF, with the same name and an .eml extension.
            string pdf = Path.Combine(Cli.TempDir(), "Skenavimas_2026-12-13_174737.pdf");
            byte[] bytes = Encoding.ASCII.GetBytes("%PDF-1.4\n" + new string('x', 300) + "\n%%EOF\n");
            File.WriteAllBytes(pdf, bytes);

            // IntPtr.Zero passes no owner window.
            Assert.Equal(MailComposer.Method.Eml, MailComposer.Compose(pdf, "Skenuoti dokumentai 2026-12-13", IntPtr.Zero));

            string eml = File.ReadAllText(Path.ChangeExtension(pdf, ".eml"));
            Assert.Contains("X-Unsent: 1\r\n", eml);
            // The non-ASCII subject has to appear as a MIME encoded word using UTF-8 and base64.
            Assert.Contains("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Skenuoti dokumentai 2026-12-13")) + "?=", eml);
            // The boundary is taken from the Content-Type header and used to split the body, and
            // the one part mentioning application/pdf is the attachment.
            string boundary = eml.Split(new[] { "boundary=\"" }, StringSplitOptions.None)[1].Split('"')[0];
            string part = eml.Split(new[] { "--" + boundary }, StringSplitOptions.None).Single(p => p.Contains("application/pdf"));
            Assert.Contains("filename=\"Skenavimas_2026-12-13_174737.pdf\"", part);
            // The attachment body after its blank line has to decode back to exactly the bytes
            // written.
            Assert.Equal(bytes, Convert.FromBase64String(part.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None)[1].Trim()));
        }

        [Fact]
        public void EveryBuiltKeyHasBothTexts()
        {
            // Keys are built from every ScanErrorKind name and every lowercased PdfQuality name.
            // Strings.Get returning the key itself would mean the text is missing.
            var keys = Enum.GetNames(typeof(ScanErrorKind)).Select(k => "err_" + k)
                .Concat(Enum.GetNames(typeof(PdfQuality)).SelectMany(q => new[] { "q_" + q.ToLowerInvariant(), "q_short_" + q.ToLowerInvariant() }));
            // Strings.English is global, so the finally block restores it for the tests that run
            // afterwards.
            bool was = Strings.English;
            try
            {
                foreach (string k in keys)
                    foreach (bool en in new[] { false, true })
                    {
                        Strings.English = en;
                        Assert.NotEqual(k, Strings.Get(k));
                    }
            }
            finally { Strings.English = was; }
        }

        // ------------------------------------------------------------------ the window's page operations

        static object Call(MainForm f, string method, params object[] args) =>
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, args);

        /// <summary>
        /// This returns the form's own list, so the later assertions see each change the form
        /// makes.
        /// </summary>
        static List<ScannedPage> PagesOf(MainForm f) =>
            (List<ScannedPage>)typeof(MainForm).GetField("_pages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);

        /// <summary>
        /// The height is fixed at 300 and the width varies, so page order shows in Width and a
        /// rotation shows as swapped sides.
        /// </summary>
        static ScannedPage Page(int width)
        {
            using (var bmp = new Bitmap(width, 300))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                // The page is built as gray at 100 dpi with settings of 100 dpi.
                return Imaging.FromBitmap(bmp, ColorMode.Gray, 100f, new ScanSettings { Dpi = 100 }, "test");
            }
        }

        /// <summary>The OCR check can end before the window has its handle; its result must still reach the window.</summary>
        [Fact]
        public void OcrCheckReachesAWindowWhoseHandleComesLater()
        {
            UseTempSettings();
            using (var f = new MainForm())
            {
                // The sleep lets the OCR check finish before the handle exists, which is the order
                // under test.
                System.Threading.Thread.Sleep(3000);
                // Reading Handle creates the window handle without showing the window.
                var unused = f.Handle;
                var ready = typeof(MainForm).GetField("_ocrReady", BindingFlags.Instance | BindingFlags.NonPublic);
                // Messages are pumped for up to 20 seconds so a result queued for the window gets
                // delivered.
                for (var t0 = DateTime.UtcNow; !(bool)ready.GetValue(f) && DateTime.UtcNow - t0 < TimeSpan.FromSeconds(20); ) Application.DoEvents();
                Assert.True((bool)ready.GetValue(f));
            }
        }

        /// <summary>Pages as the scan brings them, then select, move, rotate, remove, and the PDF of what is left.</summary>
        [Fact]
        public void PageOperationsShapeTheSavedPdf()
        {
            string dir = UseTempSettings();
            using (var f = new MainForm())
            {
                // The handle is forced so that window operations work without a visible form.
                var unused = f.Handle;
                foreach (int w in new[] { 200, 210, 220 }) f.AddPage(Page(w));
                var pages = PagesOf(f);

                // The index is zero-based, so 1 selects the 210-wide page.
                Call(f, "SelectOnly", 1);
                Call(f, "MoveSelected", -1);                                  // 210 200 220
                Assert.Equal(new[] { 210, 200, 220 }, pages.Select(p => p.Width));
                Call(f, "MoveSelected", -1);                                  // already first: stays
                Assert.Equal(new[] { 210, 200, 220 }, pages.Select(p => p.Width));

                // A 90-degree turn swaps the sides, so the 210x300 page becomes 300x210.
                Call(f, "RotateSelected", 90);
                Assert.Equal(new[] { 300, 200, 220 }, pages.Select(p => p.Width));
                Assert.Equal(210, pages[0].Height);

                // Index 2 is the 220-wide page, and removing it leaves two pages with the
                // selection moved to index 1, the new last page.
                Call(f, "SelectOnly", 2);
                Call(f, "RemoveSelected");
                Assert.Equal(new[] { 300, 200 }, pages.Select(p => p.Width));
                Assert.Equal(new[] { 1 }, (List<int>)Call(f, "Selected"));  // the removed place, clamped to the end

                string pdf = Path.Combine(dir, "out.pdf");
                // The export returns a task, and messages are pumped instead of blocking on Result
                // so that any continuation posted to the UI thread can run.
                var export = (Task<bool>)Call(f, "ExportPdf", pdf);
                while (!export.IsCompleted) Application.DoEvents();
                Assert.True(export.Result);
                Assert.Equal(2, Cli.PdfPages(pdf));

                // ClearPages empties the same list object that PagesOf returned.
                Call(f, "ClearPages", false);
                Assert.Empty(pages);
            }
        }
    }
}
