/*
 * Runs the eSCL backend and the CLI commands built on it against a Scanner object started inside
 * the test process. Device.Start builds each Scanner from default options plus options specific to
 * the test. The Addr and Root extensions turn the scanner's options into the host:port and /eSCL
 * root strings that assertions compare against. The CLI tests go through Cli.Run and check exit
 * codes and printed lines, while the lower tests call EsclBackend, EsclCaps and EsclStatus
 * directly and read back what the scanner recorded in LastRequest. Each test disposes its Scanner
 * with using, and Pages collects delivered pages so counts and sizes can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using EsclScanner;
using VelmeRio.Core;
using VelmeRio.Core.Escl;
using Xunit;
using ColorMode = VelmeRio.Core.ColorMode;

// These tests reach the stand-in scanner over 10.77.0.2 and mDNS: run them only inside stubs/netns-run.
namespace VelmeRio.Tests
{
    /// <summary>
    /// Starts Scanner instances and forms the address strings that the CLI and the backend accept.
    /// </summary>
    internal static class Device
    {
        /// <summary>
        /// Binding to port 0 makes the OS assign an unused port, which is read from the local
        /// endpoint before the listener is stopped so the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The finally block stops the listener even if reading the endpoint throws, so the
            // port is not left held.
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        /// <summary>The stand-in scanner on a free port with mDNS off; later options override.</summary>
        public static Scanner Start(params string[] options)
        {
            // Caller options are appended after the defaults, so Start("--port", "9095") ends with
            // that port replacing the free one, and "--mdns on" replaces "off".
            var s = new Scanner(Options.Parse(new[] { "--mdns", "off", "--port", FreePort().ToString() }.Concat(options).ToArray()));
            s.Start();
            return s;
        }

        /// <summary>
        /// The host and port as "ip:port", the form passed to --device, --add and probe.
        /// </summary>
        public static string Addr(this Scanner s) => s.O.Ip + ":" + s.O.Port;
        /// <summary>
        /// The eSCL root URL, which the CLI prints as a device id and Probe returns as Id.
        /// </summary>
        public static string Root(this Scanner s) => "http://" + s.Addr() + "/eSCL";
    }

    /// <summary>
    /// A scan sink that keeps every delivered page in arrival order and ignores phase reports.
    /// </summary>
    internal sealed class Pages : IScanSink
    {
        public readonly List<ScannedPage> Got = new List<ScannedPage>();
        public void OnPage(ScannedPage page) => Got.Add(page);
        public void OnPhase(ScanPhase phase, int page, int seconds) { }
    }

    public class EsclTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory for
        /// --log output and the PDFs it writes.
        /// </summary>
        readonly string dir = Cli.TempDir();

        /// <summary>
        /// The defaults are feeder, colour and 100 dpi, and extra arguments come last. Tests that
        /// pass --source, --color or --out again rely on that later value being used.
        /// </summary>
        int Scan(Scanner s, out string output, params string[] extra) =>
            Cli.Run(out output, new[] { "scan", "--backend", "escl", "--device", s.Addr(), "--source", "feeder", "--color", "color",
                "--dpi", "100", "--log", dir }.Concat(extra).ToArray());

        // ---------------------------------------------------------------- the CLI's jobs

        [Theory]
        [InlineData("escl", true, false)]
        [InlineData("escl", false, true)]
        [InlineData("all", false, true)]
        public void List_finds_the_scanner_by_mdns_or_by_probing_an_added_address(string which, bool mdns, bool add)
        {
            // With mDNS off, the scanner can only be found through the address given with --add.
            using (var s = Device.Start("--mdns", mdns ? "on" : "off"))
            {
                var args = new List<string> { "list", which, "--log", dir };
                if (add) args.AddRange(new[] { "--add", s.Addr() });
                Assert.Equal(0, Cli.Run(out var o, args.ToArray()));
                Assert.Contains("eSCL      " + s.O.Name + "  |  id: " + s.Root(), o);
                // Exactly one line starts with "eSCL ", so the device is listed once, not once per
                // way it was found.
                Assert.Single(Regex.Matches(o, "^eSCL ", RegexOptions.Multiline).Cast<Match>());
                // Only the mDNS listing carries the advertised note, printed after the root in
                // brackets.
                if (mdns) Assert.Contains(s.Root() + " [" + s.O.Note + "]", o);
                // With "all" the WIA backend is queried too, and its failure shows up as a warning
                // while the eSCL line still prints.
                if (which == "all") Assert.Contains("WRN wia: device list failed", o);
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 2)]
        public void Probe_prints_the_escl_root_or_exits_2_where_nothing_answers(bool alive, int rc)
        {
            using (var s = Device.Start())
            {
                // For the dead case this takes a fresh free port on the scanner's IP, where
                // nothing listens, and the expected exit code is 2.
                var addr = alive ? s.Addr() : s.O.Ip + ":" + Device.FreePort();
                Assert.Equal(rc, Cli.Run(out var o, "probe", addr, "--log", dir));
                Assert.Equal(alive, o.Contains("eSCL root: " + s.Root()));
            }
        }

        [Fact]
        public void Release_frees_two_foreign_completed_jobs_and_status_shows_them_gone()
        {
            // --completed 2 preloads two finished jobs that the CLI did not create.
            using (var s = Device.Start("--completed", "2"))
            {
                // Counts the job lines in the status output, each indented two spaces and showing
                // state=Completed.
                Func<string, int> jobs = o => Regex.Matches(o, @"^  /eSCL/ScanJobs/\S+ state=Completed", RegexOptions.Multiline).Count;
                Assert.Equal(0, Cli.Run(out var before, "status", s.Root(), "--log", dir));
                Assert.Contains("state=Idle adf=ScannerAdfLoaded", before);
                Assert.Equal(2, jobs(before));
                Assert.Equal(0, Cli.Run(out var rel, "release", s.Root(), "--log", dir));
                Assert.Contains("2 finished job(s) released", rel);
                // The second status call gets host:port instead of the root, so both address forms
                // reach the same device.
                Assert.Equal(0, Cli.Run(out var after, "status", s.Addr(), "--log", dir));
                Assert.Equal(0, jobs(after));
            }
        }

        [Theory]
        [InlineData("feeder", 3)]
        [InlineData("duplex", 6)]
        [InlineData("glass", 1)]
        public void Scan_writes_every_page_the_source_delivers(string source, int pages)
        {
            // With three sheets loaded, feeder gives 3 pages, duplex gives 6 (both sides of each
            // sheet) and glass gives 1.
            using (var s = Device.Start("--sheets", "3"))
            {
                var pdf = Path.Combine(dir, source + ".pdf");
                Assert.Equal(0, Scan(s, out _, "--source", source, "--out", pdf));
                Assert.Equal(pages, Cli.PdfPages(pdf));
            }
        }

        [Fact]
        public void Scan_bw_and_small_quality_give_smaller_files_and_letter_changes_the_page_size()
        {
            // Four scans share this one-sheet scanner, so the later scans rely on --refill
            // restoring the feeder.
            using (var s = Device.Start("--sheets", "1", "--refill"))
            {
                Func<string, string[], string> pdf = (name, extra) => {
                    var path = Path.Combine(dir, name + ".pdf");
                    Assert.Equal(0, Scan(s, out _, new[] { "--out", path }.Concat(extra).ToArray()));
                    return path;
                };
                // The colour PDF size is the baseline: black and white must come in under half of
                // it, and small quality just under it.
                long color = new FileInfo(pdf("color", new string[0])).Length;
                Assert.True(new FileInfo(pdf("bw", new[] { "--color", "bw" })).Length < color / 2);
                Assert.True(new FileInfo(pdf("small", new[] { "--quality", "small" })).Length < color);
                // 612 x 792 points is 8.5 x 11 inches at 72 points per inch, the Letter page.
                Assert.Contains("/MediaBox [0 0 612 792]", File.ReadAllText(pdf("letter", new[] { "--paper", "letter" })));
            }
        }

        [Fact]
        public void Scan_of_an_empty_feeder_fails_with_FeederEmpty()
        {
            using (var s = Device.Start("--sheets", "0"))
            {
                Assert.Equal(2, Scan(s, out var o, "--out", Path.Combine(dir, "empty.pdf")));
                Assert.Contains("ERR cli: FeederEmpty", o);
            }
        }

        [Theory]
        [InlineData(3, "20", 0)]      // the other client's job ends: the scan starts then
        [InlineData(30, "3", 2)]      // it lasts longer than --busy-timeout: Busy
        public void Scan_waits_for_another_clients_job_up_to_the_busy_timeout(int busySec, string timeout, int rc)
        {
            // --processing keeps a foreign job busy for busySec seconds. A 3 s job with a 20 s
            // timeout is outwaited, while a 30 s job with a 3 s timeout gives Busy.
            using (var s = Device.Start("--processing", busySec.ToString()))
            {
                var pdf = Path.Combine(dir, "busy.pdf");
                Assert.Equal(rc, Scan(s, out var o, "--busy-timeout", timeout, "--out", pdf));
                // Three pages without --sheets means the scanner's default feeder load is three
                // sheets.
                if (rc == 0) Assert.Equal(3, Cli.PdfPages(pdf));
                else Assert.Contains("ERR cli: Busy", o);
            }
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void Capabilities_and_status_parse_without_namespace_prefixes()
        {
            // The root declares a default namespace and no element has a prefix, so the parser has
            // to find elements inside that namespace.
            var caps = EsclCaps.Parse("<ScannerCapabilities xmlns='http://schemas.hp.com/imaging/escl/2011/05/03'><Version>2.6</Version>"
                + "<MakeAndModel>M1</MakeAndModel><UUID>urn:uuid:AB</UUID><Platen><PlatenInputCaps><MaxWidth>2550</MaxWidth><MaxHeight>3508</MaxHeight>"
                + "<SettingProfiles><SettingProfile><ColorModes><ColorMode>RGB24</ColorMode><ColorMode>Grayscale8</ColorMode></ColorModes>"
                + "<DocumentFormats><DocumentFormat>application/pdf</DocumentFormat><DocumentFormatExt>image/jpeg</DocumentFormatExt></DocumentFormats>"
                + "<DiscreteResolutions><DiscreteResolution><XResolution>300</XResolution></DiscreteResolution><DiscreteResolution>"
                + "<XResolution>100</XResolution></DiscreteResolution></DiscreteResolutions></SettingProfile></SettingProfiles></PlatenInputCaps></Platen>"
                + "<Adf><AdfSimplexInputCaps><MaxWidth>2500</MaxWidth></AdfSimplexInputCaps></Adf></ScannerCapabilities>");
            Assert.Equal(new[] { "2.6", "M1", "urn:uuid:AB" }, new[] { caps.Version, caps.MakeAndModel, caps.Uuid });
            // The XML lists 300 before 100, yet the result is ascending.
            Assert.Equal(new[] { 100, 300 }, caps.Platen.Resolutions);
            Assert.Equal(new[] { "RGB24", "Grayscale8" }, caps.Platen.ColorModes);
            // The DocumentFormatExt value joins the DocumentFormat values in a single list.
            Assert.Equal(new[] { "application/pdf", "image/jpeg" }, caps.Platen.Formats);
            Assert.Equal(3508, caps.Platen.MaxHeight);
            Assert.Equal(2500, caps.AdfSimplex.MaxWidth);
            // With no duplex ADF caps element, AdfDuplex stays null while AdfSimplex is filled.
            Assert.Null(caps.AdfDuplex);

            var st = EsclStatus.Parse("<ScannerStatus><State>Processing</State><AdfState>ScannerAdfJam</AdfState><Jobs><JobInfo>"
                + "<JobUri>/eSCL/ScanJobs/7</JobUri><JobState>Processing</JobState><Age>5</Age><ImagesCompleted>2</ImagesCompleted>"
                + "<JobStateReasons><JobStateReason>JobScanning</JobStateReason></JobStateReasons></JobInfo></Jobs></ScannerStatus>");
            Assert.Equal("Processing ScannerAdfJam", st.State + " " + st.AdfState);
            // The lookup is given an absolute URL yet finds the job listed with the relative path
            // /eSCL/ScanJobs/7.
            var j = st.Job("http://10.77.0.2:80/eSCL/ScanJobs/7");
            Assert.Equal("/eSCL/ScanJobs/7 state=Processing images=2 age=5s reasons=JobScanning", j.ToString());
            Assert.Null(st.Job("/eSCL/ScanJobs/8"));
        }

        /// <summary>
        /// Row 1: 150 dpi is not offered, so the next higher 300 is used, and gray is missing, so
        /// RGB24 wins over BlackAndWhite1. Row 2: 600 exceeds every offer, so the highest, 300, is
        /// used, and with no RGB24 the first listed mode is taken.
        /// </summary>
        [Theory]
        [InlineData(150, ColorMode.Gray, "RGB24,BlackAndWhite1", 300, "RGB24")]            // next higher dpi; RGB24 preferred
        [InlineData(600, ColorMode.Color, "BlackAndWhite1,Grayscale8", 300, "BlackAndWhite1")] // highest dpi; first mode
        [InlineData(100, ColorMode.Gray, "Grayscale8", 100, "Grayscale8")]
        public void Scan_falls_back_to_the_resolution_and_colour_mode_the_device_offers(int dpi, ColorMode color, string offered, int usedDpi, string usedMode)
        {
            using (var s = Device.Start("--resolutions", "100,300", "--colors", offered))
            {
                var got = new Pages();
                new EsclBackend().Scan(new ScanDevice { Backend = BackendKind.Escl, Id = s.Root() },
                    new ScanSettings { Source = PaperSource.Glass, Color = color, Dpi = dpi }, got, CancellationToken.None);
                // LastRequest holds the settings the scanner received in the job request.
                Assert.Equal(usedDpi + " " + usedMode, s.LastRequest.XRes + " " + s.LastRequest.ColorMode);
                Assert.Equal(usedDpi, got.Got.Single().Dpi);
                // Width scales from 2480 pixels at 300 dpi, so 100 dpi gives 2480 * 100 / 300 =
                // 826 after integer division.
                Assert.Equal(2480 * usedDpi / 300, got.Got.Single().Width);
            }
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, ScanErrorKind.Busy)]
        public void Busy_scanner_is_freed_by_releasing_finished_jobs_of_others_only_when_allowed(bool releaseForeign, ScanErrorKind? error)
        {
            // A device that holds one job at a time: the other client's finished job blocks it.
            using (var s = Device.Start("--job-slots", "1", "--completed", "1"))
            {
                // One job slot plus one finished foreign job means new jobs are refused until that
                // job is gone, with BusyTimeoutSec of 2 bounding the wait.
                var b = new EsclBackend();
                var set = new ScanSettings { Source = PaperSource.Feeder, Dpi = 75, BusyTimeoutSec = 2, ReleaseForeignCompletedJobs = releaseForeign };
                var dev = new ScanDevice { Backend = BackendKind.Escl, Id = s.Root() };
                if (error == null)
                {
                    Assert.Equal(3, b.Scan(dev, set, new Pages(), CancellationToken.None));
                    // After the scan, status lists no jobs, so both the foreign job and the scan's
                    // own job were removed.
                    Assert.Empty(b.GetStatus(s.Root()).Jobs);
                }
                else
                    Assert.Equal(error, Assert.Throws<ScanException>(() => b.Scan(dev, set, new Pages(), CancellationToken.None)).Kind);
            }
        }

        [Theory]
        [InlineData("404", "0")]
        [InlineData("410", "0")]
        [InlineData("503", "0")]      // no 404 at the end: the job listed as Completed ends it
        [InlineData("404", "300")]    // 503 while the next page is being scanned: waited for
        public void Transfer_ends_when_the_job_has_no_more_pages(string endStatus, string delayMs)
        {
            // --end-status picks the HTTP status returned once no page is left, and --scan-delay
            // is in milliseconds.
            using (var s = Device.Start("--sheets", "2", "--end-status", endStatus, "--scan-delay", delayMs))
            {
                var got = new Pages();
                // The returned count and the delivered pages both equal the two sheets, so no page
                // is lost or repeated whichever end signal is used.
                Assert.Equal(2, new EsclBackend().Scan(new ScanDevice { Backend = BackendKind.Escl, Id = s.Root() },
                    new ScanSettings { Source = PaperSource.Feeder, Dpi = 75 }, got, CancellationToken.None));
                Assert.Equal(2, got.Got.Count);
            }
        }

        [Theory]
        [InlineData("http://{0}:{1}", false)]        // device root: /eSCL is appended
        [InlineData("http://{0}:{1}/eSCL/", false)]
        [InlineData("{0}:{1}", false)]
        [InlineData("{0}", true)]                    // bare host: port 9095 comes first
        public void Probe_finds_the_escl_root_from_each_address_form(string form, bool port9095)
        {
            // The bare-host form only works when the scanner listens on 9095, the port the probe
            // tries first.
            using (var s = port9095 ? Device.Start("--port", "9095") : Device.Start())
            {
                // The port argument goes unused by the bare-host form.
                var d = new EsclBackend().Probe(string.Format(form, s.O.Ip, s.O.Port));
                Assert.Equal(s.Root(), d.Id);
                // Probe also fills the UUID, which must equal the one the scanner was configured
                // with.
                Assert.Equal(s.O.Uuid, d.Uuid);
            }
        }
    }
}
