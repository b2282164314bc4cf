/*
 * Finds eSCL scanners and runs scan jobs on them over HTTP. ListDevices merges mDNS results (one
 * entry per UUID, or per IP when there is no UUID) with hand-given addresses, which Probe resolves
 * by trying candidate base URLs. Scan reads capabilities and status, following a moved device once
 * through Relocate when capabilities are unreachable. It then builds a ScanSettings XML body and
 * hands it to CreateJob, which retries while the scanner is busy. Transfer pulls NextDocument
 * until the job ends, and Release DELETEs the job in a finally block. The static OwnJobs ledger is
 * shared by every instance and records, per base URL, the paths of jobs this process created, so
 * busy handling can tell its own finished jobs from other clients' jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace VelmeRio.Core.Escl {

    /// <summary>
    /// Network scanning over eSCL (the AirScan / Mopria protocol every modern multifunction offers).
    /// One device can answer on several interfaces (Ethernet, Wi-Fi) with the same identity; services are
    /// grouped by UUID and one address is kept per device.
    ///
    /// Jobs are always DELETEd after the transfer, and when the machine says busy we look at
    /// ScannerStatus.Jobs and release finished ones.
    /// </summary>
    public class EsclBackend : IScanBackend {
        public BackendKind Kind { get { return BackendKind.Escl; } }

        /// <summary>IP addresses or eSCL base URLs to probe even if mDNS misses them (subnet/VLAN cases).</summary>
        public List<string> ManualAddresses { get; } = new List<string>();
        /// <summary>
        /// Length of each mDNS browse window, in milliseconds. Both ListDevices and Relocate use
        /// it, so lowering it speeds them up but can miss slow responders.
        /// </summary>
        public int MdnsTimeoutMs { get; set; } = 2500;
        /// <summary>
        /// Base URLs of eSCL services known to be reachable; preferred when a device answers on several addresses.
        /// </summary>
        public HashSet<string> PreferredUrls { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the discovered devices first, then the manual ones that are not already covered.
        /// If mDNS throws, the error is logged and the manual addresses are still probed.
        /// </summary>
        public List<ScanDevice> ListDevices() {
            var list = new List<ScanDevice>();
            try {
                // Grouping key is the normalized UUID TXT value, falling back to the IP. A device
                // seen over both Ethernet and Wi-Fi with the same UUID therefore becomes a single
                // group; two UUID-less services on different IPs stay separate.
                foreach (var grp in Mdns.Browse(MdnsTimeoutMs).GroupBy(delegate(MdnsService s) {
                    string u; s.Txt.TryGetValue("UUID", out u); return ScanDevice.NormUuid(u) ?? s.Ip; })) {
                    // Preferred URLs sort first, then plain http before https. OrderBy/ThenBy are
                    // stable, so remaining ties keep browse order and First takes the earliest.
                    var svc = grp.OrderBy(delegate(MdnsService x) { return PreferredUrls.Contains(x.Url) ? 0 : 1; }) // reachable first
                                 .ThenBy(delegate(MdnsService x) { return x.Tls ? 1 : 0; })                       // http before https
                                 .First();
                    string uuid, ty, note;
                    svc.Txt.TryGetValue("UUID", out uuid);
                    svc.Txt.TryGetValue("ty", out ty);
                    svc.Txt.TryGetValue("note", out note);
                    // Name comes from the ty TXT record, else the part of the instance name before
                    // the first dot: an instance "Office MFP._uscan._tcp.local" gives "Office
                    // MFP".
                    var d = new ScanDevice {
                        Backend  = BackendKind.Escl,
                        Id       = svc.Url,
                        Uuid     = ScanDevice.NormUuid(uuid),
                        Name     = string.IsNullOrEmpty(ty) ? svc.Instance.Split('.')[0] : ty,
                        Detail   = svc.Ip + (svc.Tls ? " https" : ""),
                        Location = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
                    };
                    // Only logged. The other addresses of the group are dropped, and Id keeps the
                    // chosen URL.
                    if (grp.Count() > 1) {
                        Log.I("escl", d.Name + " answers on " + string.Join(", ", grp.Select(delegate(MdnsService x) { return x.Url; }).ToArray())
                            + " - using " + d.Id);
                    }
                    list.Add(d);
                }
            } catch (Exception e) { Log.W("escl", "mDNS discovery failed: " + e.Message); }
            // Iterates a ToList copy, so the loop runs over a snapshot of the addresses.
            foreach (var addr in ManualAddresses.ToList()) {
                // A manual address whose host is the host of a discovered service URL is
                // skipped, so mDNS results win over hand-given addresses for the same host.
                if (list.Any(delegate(ScanDevice r) { return string.Equals(HostOf(r.Id), HostOf(addr), StringComparison.OrdinalIgnoreCase); })) continue;
                var d = Probe(addr);
                // A probed device is dropped when its UUID matches one already listed. A device
                // without a UUID is always added.
                if (d != null && !list.Any(delegate(ScanDevice r) { return r.Uuid != null && r.Uuid == d.Uuid; })) list.Add(d);
            }
            Log.I("escl", list.Count + " eSCL scanner(s): " + string.Join("; ", list.Select(delegate(ScanDevice r) { return r.Name + " " + r.Id + (r.Location != null ? " [" + r.Location + "]" : ""); }).ToArray()));
            return list;
        }

        /// <summary>
        /// Looks for a device by its cached identity (Uuid) on the network, possibly at a different
        /// address, and follows it. Returns false when its UUID is not on the network at all.
        /// </summary>
        public bool Relocate(ScanDevice d) {
            // Matching is by UUID only, so a device that never had one cannot be followed.
            if (string.IsNullOrEmpty(d.Uuid)) return false;
            Log.I("escl", "looking for " + d.Name + " (uuid " + d.Uuid + ") on the network...");
            // TLS services are ordered last, so when the UUID appears on both http and https, the
            // http URL wins.
            foreach (var svc in Mdns.Browse(MdnsTimeoutMs).OrderBy(delegate(MdnsService x) { return x.Tls ? 1 : 0; })) {
                string uuid; svc.Txt.TryGetValue("UUID", out uuid);
                // d.Uuid was stored through NormUuid, so both sides are compared in the same
                // normalized form.
                if (ScanDevice.NormUuid(uuid) != d.Uuid) continue;
                Log.I("escl", "found it at " + svc.Url + " (was " + d.Id + ")");
                d.Id = svc.Url;                 // it pins the scanner - whose IP may have changed - to its new address
                d.Detail = svc.Ip;
                // Cleared because the device now has a fresh address that answered mDNS.
                d.Unreachable = false;
                return true;
            }
            Log.W("escl", "uuid " + d.Uuid + " not found");
            return false;
        }

        static string HostOf(string addr) { Uri u; return Uri.TryCreate(addr, UriKind.Absolute, out u) ? u.Host : addr.Split(':')[0]; }

        /// <summary>
        /// Resolve one address we were given by hand (an IP, host[:port], or a full eSCL base URL) into a
        /// ScanDevice. Tries plain http on 9095, the plain /eSCL path, 8080, then https on the default port,
        /// 9096 and 443. Returns null when nothing answers.
        /// </summary>
        public ScanDevice Probe(string addr) {
            // Null and whitespace-only input both become empty and return null.
            addr = (addr ?? "").Trim();
            if (addr.Length == 0) return null;
            var bases = new List<string>();
            if (addr.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                bases.Add(addr.TrimEnd('/'));
                if (!addr.TrimEnd('/').EndsWith("/eSCL", StringComparison.OrdinalIgnoreCase)) bases.Add(addr.TrimEnd('/') + "/eSCL");
            } else {
                var host = addr;
                if (host.Contains(":")) bases.Add("http://" + host + "/eSCL");                  // explicit port: trust it
                else {
                    // List order is the probe order, and the first base that returns valid
                    // capabilities wins. A bare host can cost up to six 4-second attempts.
                    bases.Add("http://" + host + ":9095/eSCL");
                    bases.Add("http://" + host + "/eSCL");
                    bases.Add("http://" + host + ":8080/eSCL");
                    bases.Add("https://" + host + "/eSCL");
                    bases.Add("https://" + host + ":9096/eSCL");
                    bases.Add("https://" + host + ":443/eSCL");
                }
            }
            foreach (var b in bases) {
                // Only the capabilities document is fetched. No job or status request is made
                // while probing.
                var r = EsclHttp.Send("GET", b + "/ScannerCapabilities", null, 4000, false);
                // A 200 alone is not enough. The body must mention ScannerCapabilities, so an
                // unrelated web page served on the port is not taken for a scanner.
                if (r.Status == 200 && r.Text.IndexOf("ScannerCapabilities", StringComparison.OrdinalIgnoreCase) >= 0) {
                    try {
                        // A parse error is caught and logged, and the loop moves on to the next
                        // candidate base.
                        var caps = EsclCaps.Parse(r.Text);
                        Log.I("escl", "probe " + addr + ": found " + caps.MakeAndModel + " at " + b + " (eSCL " + caps.Version + ", serial " + caps.SerialNumber + ")");
                        // Id is the base URL that answered, and Detail is its host part.
                        return new ScanDevice { Backend = BackendKind.Escl, Id = b, Uuid = ScanDevice.NormUuid(caps.Uuid), Name = caps.MakeAndModel ?? "eSCL", Detail = HostOf(b) };
                    } catch (Exception e) { Log.W("escl", "probe " + b + ": bad capabilities XML: " + e.Message); }
                }
            }
            Log.W("escl", "probe " + addr + ": no eSCL endpoint answered (" + string.Join(", ", bases) + ")");
            return null;
        }

        // ---------------------------------------------------------------- capabilities / status

        public EsclCaps GetCaps(string baseUrl) {
            // Uses a 10-second timeout. A non-200 result becomes a ScanException through Fail, and
            // a connection error (Status -1) maps to Offline, which is what lets Scan try
            // Relocate.
            var r = EsclHttp.Send("GET", baseUrl + "/ScannerCapabilities", null, 10000, true);
            if (r.Status != 200) throw Fail(r, "ScannerCapabilities");
            var caps = EsclCaps.Parse(r.Text);
            Log.I("escl", string.Format("{0} serial={1} eSCL {2} uuid={3}", caps.MakeAndModel, caps.SerialNumber, caps.Version, caps.Uuid));
            if (caps.Platen      != null) Log.I("escl", "  platen: "       + caps.Platen);
            if (caps.AdfSimplex  != null) Log.I("escl", "  ADF simplex: "  + caps.AdfSimplex);
            if (caps.AdfDuplex   != null) Log.I("escl", "  ADF duplex: "   + caps.AdfDuplex);
            return caps;
        }

        public EsclStatus GetStatus(string baseUrl, bool quiet = false) {
            // quiet suppresses both the status log line and, through the inverted last argument,
            // the HTTP call's own flag. Transfer and Release use quiet mode when polling.
            var r = EsclHttp.Send("GET", baseUrl + "/ScannerStatus", null, 8000, !quiet);
            if (r.Status != 200) throw Fail(r, "ScannerStatus");
            var st = EsclStatus.Parse(r.Text);
            if (!quiet) Log.I("escl", "status: " + st);
            return st;
        }

        /// <summary>Best-effort: status or null on any failure (used for diagnostics only).</summary>
        public EsclStatus TryStatus(string baseUrl, int timeoutMs = 3000) {
            // Never throws on HTTP or parse failure; both give null. The base URL is trimmed here
            // because callers may pass it with a trailing slash.
            var r = EsclHttp.Send("GET", baseUrl.TrimEnd('/') + "/ScannerStatus", null, timeoutMs, false);
            if (r.Status != 200) return null;
            try { return EsclStatus.Parse(r.Text); } catch { return null; }
        }

        /// <summary>
        /// Deletes the Completed jobs listed in ScannerStatus. Our own completed jobs are always deleted;
        /// completed jobs of OTHER clients only when asked. Uris added to the given set are never released twice.
        /// </summary>
        public int ReleaseCompletedJobs(string baseUrl, EsclStatus st, bool includeForeign, HashSet<string> own, HashSet<string> skip = null) {
            int released = 0;
            // Only jobs in state Completed are considered. Processing and Pending jobs are never
            // deleted here.
            foreach (var j in st.Jobs.Where(delegate(EsclJobInfo j) { return "Completed".Equals(j.State, StringComparison.OrdinalIgnoreCase); })) {
                // Ownership means exact membership in the caller's set, which CreateJob fills with
                // job paths (for example "/eSCL/ScanJobs/7").
                bool mine = own != null && own.Contains(j.Uri);
                if (!mine && !includeForeign) continue;
                // skip.Add returns false for a URI already present, so within one CreateJob call a
                // job is DELETEd at most once across retries.
                if (skip != null && !skip.Add(j.Uri)) continue;
                // The DELETE result is only logged. The job counts as released whatever status
                // comes back.
                var r = EsclHttp.Send("DELETE", Absolute(baseUrl, j.Uri), null, 10000, false);
                Log.I("escl", "released finished job " + j.Uri + (mine ? " (ours)" : " (another client's)") + " -> HTTP " + r.Status);
                released++;
            }
            return released;
        }

        // ---------------------------------------------------------------- scan

        public int Scan(ScanDevice device, ScanSettings s, IScanSink sink, CancellationToken ct) {
            // The trailing slash is removed so that appending "/ScannerCapabilities" and similar
            // paths gives exactly one slash.
            var baseUrl = device.Id.TrimEnd('/');
            Log.I("escl", "scan on " + device.Name + " " + baseUrl + " | " + s);
            sink.OnPhase(ScanPhase.Connecting, 0, 0);

            EsclCaps caps;
            try { caps = GetCaps(baseUrl); }
            catch (ScanException ex) when (ex.Kind == ScanErrorKind.Offline && Relocate(device)) { // printer moved: follow it once
                baseUrl = device.Id.TrimEnd('/'); caps = GetCaps(baseUrl);
            }
            var status = GetStatus(baseUrl);
            // A Down scanner is reported as Offline before any job is created.
            if ("Down".Equals(status.State, StringComparison.OrdinalIgnoreCase))
                throw new ScanException(ScanErrorKind.Offline, "scanner state Down", null);

            // Pick the source. eSCL input sources are Platen (flatbed) and Feeder (ADF); two-sided ADF
            // scanning is Feeder with Duplex=true.
            EsclInputCaps input; string source; bool duplex = false;
            switch (s.Source) {
                case PaperSource.Feeder:
                    input = caps.AdfSimplex; source = "Feeder"; break;
                case PaperSource.Duplex:
                    // Duplex falls back to the simplex ADF input when no duplex capability exists.
                    // In that case duplex stays false and the scan is one-sided.
                    input = caps.AdfDuplex ?? caps.AdfSimplex; source = "Feeder";
                    duplex = caps.AdfDuplex != null;
                    break;
                default:
                    input = caps.Platen; source = "Platen"; break;
            }
            if (input == null) throw new ScanException(ScanErrorKind.NotSupported, "scanner has no " + s.Source + " input", null);
            if (s.Source == PaperSource.Duplex && !duplex) Log.W("escl", "no ADF duplex capability - scanning single-sided");
            // Feeder jobs are refused early when the status already reports an empty ADF or any
            // AdfState containing "Jam". A null AdfState passes both checks.
            if (source == "Feeder") {
                if ("ScannerAdfEmpty".Equals(status.AdfState, StringComparison.OrdinalIgnoreCase))
                    throw new ScanException(ScanErrorKind.FeederEmpty, "AdfState=ScannerAdfEmpty", null);
                if ((status.AdfState ?? "").IndexOf("Jam", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new ScanException(ScanErrorKind.PaperJam, "AdfState=" + status.AdfState, null);
            }

            string mode = s.Color == ColorMode.Color ? "RGB24" : "Grayscale8";
            // Falls back when the wanted mode is not offered. Color wanted but only
            // ["Grayscale8","BlackAndWhite1"] offered gives Grayscale8 (the first entry), while
            // grayscale wanted with ["RGB24"] gives RGB24. An empty list keeps the request.
            if (input.ColorModes.Count > 0 && !input.ColorModes.Contains(mode)) {
                var fallback = input.ColorModes.Contains("RGB24") ? "RGB24" : input.ColorModes[0];
                Log.W("escl", mode + " not offered; using " + fallback);
                mode = fallback;
            }
            int dpi = PickDpi(input.Resolutions, s.Dpi);
            // JPEG is used when it is offered or when the list is empty; otherwise the first
            // offered format is requested.
            string format = input.Formats.Count == 0 || input.Formats.Contains("image/jpeg") ? "image/jpeg" : input.Formats[0];
            if (format != "image/jpeg") Log.W("escl", "image/jpeg not offered; requesting " + format);

            double w, h; s.PaperInches(out w, out h);
            // Paper size is converted to three-hundredths of an inch: 8.27 × 11.69 in gives 2481 ×
            // 3507. A zero size means the input's maximum. Either value is then capped by
            // MaxWidth/MaxHeight in the same unit, so a 2550 limit keeps 2481.
            int pw = w > 0 ? (int)Math.Round(w * 300) : input.MaxWidth;
            int ph = h > 0 ? (int)Math.Round(h * 300) : input.MaxHeight;
            if (input.MaxWidth > 0) pw = Math.Min(pw, input.MaxWidth);
            if (input.MaxHeight > 0) ph = Math.Min(ph, input.MaxHeight);

            // Version defaults to "2.0" when the capabilities carry none. The Duplex element is
            // written only for Feeder, and the same dpi is used for X and Y.
            var xml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<scan:ScanSettings xmlns:scan=\"http://schemas.hp.com/imaging/escl/2011/05/03\" xmlns:pwg=\"http://www.pwg.org/schemas/2010/12/sm\">" +
                "<pwg:Version>" + (string.IsNullOrEmpty(caps.Version) ? "2.0" : caps.Version) + "</pwg:Version>" +
                "<scan:Intent>" + (s.Color == ColorMode.Color ? "TextAndGraphic" : "Document") + "</scan:Intent>" +
                "<pwg:ScanRegions><pwg:ScanRegion>" +
                "<pwg:ContentRegionUnits>escl:ThreeHundredthsOfInches</pwg:ContentRegionUnits>" +
                "<pwg:XOffset>0</pwg:XOffset><pwg:YOffset>0</pwg:YOffset>" +
                "<pwg:Width>" + pw + "</pwg:Width><pwg:Height>" + ph + "</pwg:Height>" +
                "</pwg:ScanRegion></pwg:ScanRegions>" +
                "<pwg:InputSource>" + source + "</pwg:InputSource>" +
                (source == "Feeder" ? "<scan:Duplex>" + (duplex ? "true" : "false") + "</scan:Duplex>" : "") +
                "<scan:ColorMode>" + mode + "</scan:ColorMode>" +
                "<scan:XResolution>" + dpi + "</scan:XResolution>" +
                "<scan:YResolution>" + dpi + "</scan:YResolution>" +
                "<pwg:DocumentFormat>" + format + "</pwg:DocumentFormat>" +
                "<scan:DocumentFormatExt>" + format + "</scan:DocumentFormatExt>" +
                "</scan:ScanSettings>";

            // The job must be created before the try block: once it exists, every path out of the
            // try releases it.
            string jobUrl = CreateJob(baseUrl, xml, s, sink, ct);
            int pages = 0; bool released = false;
            try {
                pages = Transfer(baseUrl, jobUrl, dpi, s, sink, ct);
                sink.OnPhase(ScanPhase.Finishing, pages, 0);
                // Set before the call so the finally block does not DELETE a second time if
                // Release itself throws.
                released = true;
                Release(baseUrl, jobUrl);
            } finally {
                // On cancellation or any failure the job is still released. A release error is
                // only logged, so the original exception keeps propagating.
                if (!released) { try { Release(baseUrl, jobUrl); } catch (Exception e) { Log.W("escl", "release after error: " + e.Message); } }
            }
            // Checked after the job is released. A feeder job with no pages is reported as
            // FeederEmpty; a platen job with none is reported as NotSupported.
            if (pages == 0) throw new ScanException(source == "Feeder" ? ScanErrorKind.FeederEmpty : ScanErrorKind.NotSupported, "job ended without documents", null);
            Log.I("escl", "scan finished: " + pages + " page(s)");
            return pages;
        }

        // client-side ledger of job uris this process created, per base url
        static readonly Dictionary<string, HashSet<string>> OwnJobs = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns the set for a base URL, creating it on first use. The lock is taken here as well
        /// as by callers that already hold it, which is allowed because Monitor locks are
        /// reentrant.
        /// </summary>
        HashSet<string> Own(string baseUrl) { lock (OwnJobs) { HashSet<string> s; if (!OwnJobs.TryGetValue(baseUrl, out s)) OwnJobs[baseUrl] = s = new HashSet<string>(StringComparer.OrdinalIgnoreCase); return s; } }

        /// <summary>
        /// Loops until a job is created, a non-retryable answer arrives, the busy timeout passes or
        /// the token is canceled.
        /// </summary>
        string CreateJob(string baseUrl, string xml, ScanSettings s, IScanSink sink, CancellationToken ct) {
            var sw = Stopwatch.StartNew();
            int attempts = 0;
            // Local to this call, so jobs released during one job creation are not DELETEd again
            // on later retries.
            var skipReleased = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HttpResult r;
            while (true) {
                ct.ThrowIfCancellationRequested();
                attempts++;
                // Each POST may take up to 20 seconds. The last argument is true only on the first
                // attempt.
                r = EsclHttp.Send("POST", baseUrl + "/ScanJobs", xml, 20000, attempts == 1);
                if (r.Status == 201 && !string.IsNullOrEmpty(r.Location)) {
                    var url = Absolute(baseUrl, r.Location);
                    lock (OwnJobs) Own(baseUrl).Add(new Uri(url).AbsolutePath);
                    Log.I("escl", "job created: " + url + (attempts > 1 ? " (after " + attempts + " attempts, " + sw.Elapsed.TotalSeconds.ToString("0") + " s busy)" : ""));
                    return url;
                }
                // Only 503 (busy) and -1 (connection error) are retried. Any other status leaves
                // the loop for the 409 and Fail handling below.
                if (r.Status != 503 && r.Status != -1) break;

                var waited = (int)sw.Elapsed.TotalSeconds;
                Log.W("escl", "POST ScanJobs -> " + (r.Status == 503 ? "503 busy" : r.Error) + " (attempt " + attempts + ", " + waited + " s)");
                sink.OnPhase(ScanPhase.ScannerBusy, 0, waited);
                try {
                    var st = GetStatus(baseUrl);
                    // When finished jobs were freed, the loop waits 1 second and retries
                    // immediately, skipping both the busy-timeout check and the 2-second pause.
                    int rel = ReleaseCompletedJobs(baseUrl, st, s.ReleaseForeignCompletedJobs, Own(baseUrl), skipReleased);
                    if (rel > 0) { Log.I("escl", "released " + rel + " finished job(s); retrying"); Thread.Sleep(1000); continue; }
                    // An active Processing or Pending job is only logged; it is never touched.
                    var active = st.Jobs.FirstOrDefault(delegate(EsclJobInfo j) { return j.State == "Processing" || j.State == "Pending"; });
                    if (active != null) Log.I("escl", "scanner is busy with an active job: " + active);
                } catch (Exception e) { Log.D("escl", "status check failed: " + e.Message); }

                // The timeout is measured from the first attempt, so with BusyTimeoutSec = 60 the
                // call gives up on the first busy answer after one minute.
                if (sw.Elapsed.TotalSeconds > s.BusyTimeoutSec)
                    throw new ScanException(ScanErrorKind.Busy, "scanner stayed busy (503) for " + waited + " s", null);
                // Waits 2 seconds in 100 ms slices so a cancel is noticed quickly; the next loop
                // pass then throws through ThrowIfCancellationRequested.
                for (int i = 0; i < 20 && !ct.IsCancellationRequested; i++) Thread.Sleep(100);
            }
            if (r.Status == 409) throw new ScanException(ScanErrorKind.NotSupported, "scanner rejected the settings (409): " + r.Text, null);
            throw Fail(r, "POST ScanJobs");
        }

        /// <summary>
        /// Returns the page count when the scanner signals the end. It throws on cancel, on
        /// repeated connection errors, on 180 seconds without a document, or on any unexpected
        /// status.
        /// </summary>
        int Transfer(string baseUrl, string jobUrl, int dpi, ScanSettings s, IScanSink sink, CancellationToken ct) {
            int pages = 0, errors = 0;
            var sw = Stopwatch.StartNew();
            // The registration only logs. The token is not passed to the HTTP call, so a cancel
            // takes effect when the current request returns.
            using (var reg = ct.Register(delegate { Log.I("escl", "cancel requested"); })) {
                while (true) {
                    if (ct.IsCancellationRequested) throw new ScanException(ScanErrorKind.Canceled, "canceled by user", null);
                    // Reports the page number being waited for and the seconds since the last
                    // document, or since the start.
                    sink.OnPhase(pages == 0 ? ScanPhase.Scanning : ScanPhase.WaitingForNextPage, pages + 1, (int)sw.Elapsed.TotalSeconds);

                    var r = EsclHttp.Send("GET", jobUrl + "/NextDocument", null, 120000, false);
                    if (r.Status == 200) {
                        // A received document resets both the consecutive-error count and the
                        // 180-second idle clock.
                        errors = 0; sw.Restart();
                        pages += HandleDocument(r, dpi, s, sink, pages);
                        continue;
                    }
                    // Both 404 and 410 from NextDocument mean no more documents.
                    if (r.Status == 404 || r.Status == 410) { Log.I("escl", "NextDocument -> " + r.Status + ": no more documents (" + pages + " page(s))"); break; }
                    if (r.Status == 503 || r.Status == -1) {
                        // If the job already left Processing/Pending the scan is over.
                        EsclJobInfo me = null;
                        // Status failures are ignored, leaving the job shown as "not listed",
                        // which does not end the scan.
                        try { me = GetStatus(baseUrl, true).Job(jobUrl); } catch { }
                        Log.I("escl", "NextDocument -> " + (r.Status == 503 ? "503" : r.Error) + "; job: " + (me != null ? me.ToString() : "not listed"));
                        // A listed job in any state other than Processing or Pending (Completed,
                        // for example) ends the transfer normally.
                        if (me != null && me.State != null && me.State != "Processing" && me.State != "Pending") {
                            Log.I("escl", "job is " + me.State + " - treating as end of scan"); break;
                        }
                        // Only -1 results are counted, and a 503 neither adds to nor resets the
                        // count. Error counts 1 to 3 retry; the fourth consecutive one throws.
                        if (r.Status == -1 && ++errors > 3) throw new ScanException(ScanErrorKind.Failed, "NextDocument failed repeatedly: " + r.Error, null);
                        if (sw.Elapsed.TotalSeconds > 180) throw new ScanException(ScanErrorKind.Failed, "no document for 180 s; job " + me, null);
                        Thread.Sleep(1500);
                        continue;
                    }
                    // Any other status, such as 500, fails the scan; the caller's finally still
                    // releases the job.
                    throw Fail(r, "NextDocument");
                }
            }
            return pages;
        }

        int HandleDocument(HttpResult r, int dpi, ScanSettings s, IScanSink sink, int pagesBefore) {
            // ContentType defaults to "" in HttpResult, so lowering it is safe when the header is
            // missing.
            string ct = r.ContentType.ToLowerInvariant();
            Log.I("escl", "document " + (pagesBefore + 1) + ": " + r.ContentType + ", " + r.Body.Length + " B, " + r.Ms + " ms");
            // JPEG is recognised either by content type or by the FF D8 start-of-image bytes, so a
            // mislabeled JPEG body is still accepted.
            if (ct.Contains("jpeg") || ct.Contains("jpg") || (r.Body.Length > 3 && r.Body[0] == 0xFF && r.Body[1] == 0xD8)) {
                sink.OnPage(Imaging.FromJpeg(r.Body, s.Color, dpi, s, "eSCL"));
                return 1;
            }
            if (ct.Contains("png") || ct.Contains("tiff") || ct.Contains("bmp")) {
                // The decoded bitmap is disposed after FromBitmap converts it into a page.
                using (var bmp = Imaging.Decode(r.Body)) sink.OnPage(Imaging.FromBitmap(bmp, s.Color, dpi, s, "eSCL"));
                return 1;
            }
            // Any other payload, PDF for example, is written to the log directory (or the temp
            // directory) under a name stamped with local time to the second. Then NotSupported is
            // thrown.
            var dump = Path.Combine(Log.Directory ?? Path.GetTempPath(), "escl-document-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + (ct.Contains("pdf") ? ".pdf" : ".bin"));
            File.WriteAllBytes(dump, r.Body);
            throw new ScanException(ScanErrorKind.NotSupported, "scanner sent " + r.ContentType + " (saved to " + dump + ")", null);
        }

        /// <summary>
        /// Tries the DELETE twice, 1.5 seconds apart. 404 and 410 count as success because the job
        /// is already gone. Returns false only after both attempts fail.
        /// </summary>
        bool Release(string baseUrl, string jobUrl) {
            for (int i = 0; i < 2; i++) {
                var r = EsclHttp.Send("DELETE", jobUrl, null, 10000, false);
                if (r.Status == 200 || r.Status == 204 || r.Status == 404 || r.Status == 410) {
                    // The status lookup only adds the job's state to the log line; its failure is
                    // ignored.
                    string state = "(not listed)"; try { state = GetStatus(baseUrl, true).Job(jobUrl)?.State ?? state; } catch { }
                    Log.I("escl", "job released (DELETE -> " + r.Status + "; scanner lists it as " + state + ")");
                    return true;
                }
                Log.W("escl", "release job: DELETE -> " + (r.Status < 0 ? r.Error : "HTTP " + r.Status) + (i == 0 ? ", retrying" : ""));
                if (i == 0) Thread.Sleep(1500);
            }
            Log.W("escl", "job not released; the scanner frees it by itself within ~120 s");
            return false;
        }

        // ---------------------------------------------------------------- helpers

        static int PickDpi(List<int> supported, int wanted) {
            // With no list, the requested dpi is sent unchanged.
            if (supported == null || supported.Count == 0) return wanted;
            if (supported.Contains(wanted)) return wanted;
            // Picks the smallest offered value at or above the request, or the maximum when none
            // is high enough. With {150, 300, 600}, a request of 400 gives 600 and 1200 gives 600.
            var pick = supported.Where(delegate(int v) { return v >= wanted; }).DefaultIfEmpty(supported.Max()).Min();
            Log.W("escl", wanted + " dpi not offered; using " + pick);
            return pick;
        }

        static string Absolute(string baseUrl, string location) {
            Uri ab;
            if (Uri.TryCreate(location, UriKind.Absolute, out ab) && !ab.IsFile) return ab.ToString(); // Mono reads "/path" as file:///path
            return new Uri(new Uri(baseUrl), location).ToString();
        }

        static ScanException Fail(HttpResult r, string what) {
            // A connection error (Status -1) becomes Offline with the transport message. An HTTP
            // error becomes Failed with its status and a trimmed body.
            return new ScanException(r.Status == -1 ? ScanErrorKind.Offline : ScanErrorKind.Failed,
                what + " -> " + (r.Status == -1 ? r.Error : "HTTP " + r.Status + " " + Trim(r.Text)), null);
        }

        /// <summary>
        /// Caps body text in messages at 300 characters plus "..."; null becomes "".
        /// </summary>
        static string Trim(string s) { return s == null ? "" : (s.Length > 300 ? s.Substring(0, 300) + "..." : s); }
    }
}
