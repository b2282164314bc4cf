// STAND-IN for a network scanner that speaks eSCL (AirScan/Mopria) over HTTP and announces itself
// by mDNS/DNS-SD as _uscan._tcp.local. No such device exists here; this program does the device's
// part for velmerio-cli, the desktop program and the tests. Every answer is computed from the
// request and the start options: capabilities from the configured modes and resolutions, pages
// drawn at the requested region, resolution and colour mode showing their number and the job's
// settings as text. Run it only inside stubs/netns-run (its mDNS answers go to the asker only).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace EsclScanner
{
    public class Options
    {
        public int Port = 9095;
        public string Ip = "10.77.0.2";            // address put in the mDNS A record
        public int Sheets = 3;                      // sheets in the feeder; 0 = ScannerAdfEmpty
        public bool Refill;                         // put the stack back after each feeder job
        public int ForeignCompleted;                // completed jobs of another client listed at start
        public int ForeignProcessingSec;            // another client's job still processing for N s at start
        public bool Mdns = true;
        public string Name = "VelmeRio Stand-in eSCL Scanner";
        public string Uuid;                         // default: derived from Name
        public string Note = "Stand-in, netns 10.77.0.0/24";
        public int[] Resolutions = { 75, 100, 150, 200, 300, 600 };
        public string[] ColorModes = { "RGB24", "Grayscale8", "BlackAndWhite1" };
        public int JobSlots;                        // >0: 503 while this many jobs are listed (not DELETEd)
        public int EndStatus = 404;                 // NextDocument answer once the job has no more pages
        public int ScanDelayMs;                     // per page: NextDocument answers 503 for this long

        public static Options Parse(string[] a)
        {
            var o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i], v = i + 1 < a.Length ? a[i + 1] : null;
                switch (k)
                {
                    case "--port": o.Port = int.Parse(v); i++; break;
                    case "--ip": o.Ip = v; i++; break;
                    case "--sheets": o.Sheets = int.Parse(v); i++; break;
                    case "--refill": o.Refill = true; break;
                    case "--completed": o.ForeignCompleted = int.Parse(v); i++; break;
                    case "--processing": o.ForeignProcessingSec = int.Parse(v); i++; break;
                    case "--mdns": o.Mdns = v != "off"; i++; break;
                    case "--name": o.Name = v; i++; break;
                    case "--uuid": o.Uuid = v; i++; break;
                    case "--note": o.Note = v; i++; break;
                    case "--resolutions": o.Resolutions = v.Split(',').Select(int.Parse).ToArray(); i++; break;
                    case "--colors": o.ColorModes = v.Split(','); i++; break;
                    case "--job-slots": o.JobSlots = int.Parse(v); i++; break;
                    case "--end-status": o.EndStatus = int.Parse(v); i++; break;
                    case "--scan-delay": o.ScanDelayMs = int.Parse(v); i++; break;
                    default: throw new ArgumentException("unknown option " + k);
                }
            }
            if (o.Uuid == null)
                using (var md5 = MD5.Create()) o.Uuid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(o.Name))).ToString();
            return o;
        }
    }

    /// <summary>What one POST ScanJobs asked for.</summary>
    public class JobRequest
    {
        public string Source, ColorMode, Format; public bool Duplex;
        public int XRes, YRes, X, Y, Width, Height;   // region in 1/300 inch
        public override string ToString() { return Source + (Duplex ? " duplex" : "") + ", " + ColorMode + ", " + XRes + "x" + YRes + " dpi, region " + Width + "x" + Height + "+" + X + "+" + Y + " /300in"; }
    }

    class Job
    {
        public string Id; public bool Foreign; public DateTime Created = DateTime.UtcNow;
        public JobRequest Req; public int Pages, Sent; public string State = "Processing";
        public DateTime ProcessingUntil, NextReady;
    }

    public class Scanner : IDisposable
    {
        public readonly Options O;
        readonly HttpListener http = new HttpListener();
        readonly List<Job> jobs = new List<Job>();
        UdpClient mdns; volatile bool closed;
        int sheets, counter;
        public JobRequest LastRequest;                // what the last accepted job asked for (tests read it)

        public Scanner(Options o) { O = o; sheets = o.Sheets; }

        static readonly XNamespace Scan = "http://schemas.hp.com/imaging/escl/2011/05/03", Pwg = "http://www.pwg.org/schemas/2010/12/sm";

        public void Start()
        {
            for (int i = 0; i < O.ForeignCompleted; i++) jobs.Add(new Job { Id = NewId(), Foreign = true, State = "Completed", Created = DateTime.UtcNow.AddSeconds(-60 - i) });
            if (O.ForeignProcessingSec > 0) jobs.Add(new Job { Id = NewId(), Foreign = true, ProcessingUntil = DateTime.UtcNow.AddSeconds(O.ForeignProcessingSec) });
            http.Prefixes.Add("http://*:" + O.Port + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            if (O.Mdns) StartMdns();
            Console.WriteLine("escl-scanner: http://" + O.Ip + ":" + O.Port + "/eSCL  uuid " + O.Uuid + ", " + O.Sheets + " sheet(s), mDNS " + (O.Mdns ? "on" : "off"));
        }

        public void Dispose() { closed = true; try { http.Close(); } catch { } try { mdns?.Close(); } catch { } }

        string NewId() { return "job-" + Interlocked.Increment(ref counter); }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { try { Handle(c); } catch (Exception e) { Console.WriteLine("escl-scanner: " + e.Message); try { c.Response.Abort(); } catch { } } });
            }
        }

        void Handle(HttpListenerContext c)
        {
            string m = c.Request.HttpMethod, p = c.Request.Url.AbsolutePath.TrimEnd('/');
            int code; byte[] body = new byte[0]; string type = "text/xml";
            lock (jobs)
            {
                Tick();
                var job = jobs.FirstOrDefault(j => p == "/eSCL/ScanJobs/" + j.Id || p == "/eSCL/ScanJobs/" + j.Id + "/NextDocument");
                if (m == "GET" && p == "/eSCL/ScannerCapabilities") { code = 200; body = Xml(Capabilities()); }
                else if (m == "GET" && p == "/eSCL/ScannerStatus") { code = 200; body = Xml(Status()); }
                else if (m == "POST" && p == "/eSCL/ScanJobs")
                {
                    string text; using (var r = new StreamReader(c.Request.InputStream)) text = r.ReadToEnd();
                    code = CreateJob(text, out job);
                    if (code == 201) c.Response.AddHeader("Location", "http://" + c.Request.Url.Authority + "/eSCL/ScanJobs/" + job.Id);
                }
                else if (m == "GET" && job != null && p.EndsWith("/NextDocument"))
                {
                    if (job.Foreign) code = 404;
                    else if (job.Sent >= job.Pages) { job.State = "Completed"; code = O.EndStatus; }
                    else if (DateTime.UtcNow < job.NextReady) code = 503;
                    else
                    {
                        code = 200; type = "image/jpeg";
                        body = Page(job, ++job.Sent);
                        job.NextReady = DateTime.UtcNow.AddMilliseconds(O.ScanDelayMs);
                    }
                }
                else if (m == "DELETE" && job != null) { jobs.Remove(job); code = 200; }
                else code = 404;
            }
            Console.WriteLine("escl-scanner: " + m + " " + p + " -> " + code + (body.Length > 0 ? " (" + body.Length + " B)" : ""));
            c.Response.StatusCode = code;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        /// <summary>The other client's processing job ends when its time is up.</summary>
        void Tick()
        {
            foreach (var j in jobs) if (j.Foreign && j.State == "Processing" && DateTime.UtcNow >= j.ProcessingUntil) j.State = "Completed";
        }

        int CreateJob(string text, out Job job)
        {
            job = null;
            if (jobs.Any(j => j.State == "Processing") || O.JobSlots > 0 && jobs.Count >= O.JobSlots) return 503;
            JobRequest q;
            try
            {
                var d = XDocument.Parse(text);
                Func<string, string> v = n => d.Descendants().Where(e => e.Name.LocalName == n).Select(e => e.Value.Trim()).FirstOrDefault();
                Func<string, int> n2 = n => { int x; int.TryParse(v(n), out x); return x; };
                q = new JobRequest { Source = v("InputSource") ?? "Platen", Duplex = v("Duplex") == "true", ColorMode = v("ColorMode") ?? "RGB24",
                    Format = v("DocumentFormatExt") ?? v("DocumentFormat") ?? "image/jpeg", XRes = n2("XResolution"), YRes = n2("YResolution"),
                    X = n2("XOffset"), Y = n2("YOffset"), Width = n2("Width"), Height = n2("Height") };
                string units = v("ContentRegionUnits");
                if (units != null && units != "escl:ThreeHundredthsOfInches") return 409;
            }
            catch (Exception) { return 400; }
            int maxH = q.Source == "Feeder" ? 4200 : 3508;
            if (q.Source != "Platen" && q.Source != "Feeder" || q.Format != "image/jpeg" || q.XRes != q.YRes
                || !O.Resolutions.Contains(q.XRes) || !O.ColorModes.Contains(q.ColorMode)
                || q.Width <= 0 || q.Height <= 0 || q.X + q.Width > 2550 || q.Y + q.Height > maxH) return 409;
            job = new Job { Id = NewId(), Req = q };
            if (q.Source == "Platen") job.Pages = 1;
            else { job.Pages = sheets * (q.Duplex ? 2 : 1); if (!O.Refill) sheets = 0; }
            jobs.Add(job);
            LastRequest = q;
            return 201;
        }

        // ------------------------------------------------------------------ XML documents

        static byte[] Xml(XElement e) { return Encoding.UTF8.GetBytes(new XDeclaration("1.0", "UTF-8", null) + "\n" + e); }

        XElement Capabilities()
        {
            // Each input lists image/jpeg as its only document format, and CreateJob refuses any
            // other format with 409. A real eSCL device lists every format it can deliver,
            // commonly application/pdf as well.
            Func<string, int, XElement> input = (name, maxH) => new XElement(Scan + name,
                new XElement(Scan + "MinWidth", 16), new XElement(Scan + "MaxWidth", 2550),
                new XElement(Scan + "MinHeight", 16), new XElement(Scan + "MaxHeight", maxH),
                new XElement(Scan + "MaxScanRegions", 1),
                new XElement(Scan + "SettingProfiles", new XElement(Scan + "SettingProfile",
                    new XElement(Scan + "ColorModes", O.ColorModes.Select(m => new XElement(Scan + "ColorMode", m))),
                    new XElement(Scan + "DocumentFormats", new XElement(Pwg + "DocumentFormat", "image/jpeg"), new XElement(Scan + "DocumentFormatExt", "image/jpeg")),
                    new XElement(Scan + "SupportedResolutions", new XElement(Scan + "DiscreteResolutions",
                        O.Resolutions.Select(r => new XElement(Scan + "DiscreteResolution", new XElement(Scan + "XResolution", r), new XElement(Scan + "YResolution", r))))))));
            return new XElement(Scan + "ScannerCapabilities", new XAttribute(XNamespace.Xmlns + "scan", Scan), new XAttribute(XNamespace.Xmlns + "pwg", Pwg),
                new XElement(Pwg + "Version", "2.63"), new XElement(Pwg + "MakeAndModel", O.Name),
                new XElement(Pwg + "SerialNumber", O.Uuid.Replace("-", "").Substring(0, 12).ToUpperInvariant()),
                new XElement(Scan + "UUID", O.Uuid), new XElement(Scan + "AdminURI", "http://" + O.Ip + ":" + O.Port + "/"),
                new XElement(Scan + "Platen", input("PlatenInputCaps", 3508)),
                new XElement(Scan + "Adf", input("AdfSimplexInputCaps", 4200), input("AdfDuplexInputCaps", 4200),
                    new XElement(Scan + "FeederCapacity", 50), new XElement(Scan + "AdfOptions", new XElement(Scan + "AdfOption", "Duplex"))));
        }

        XElement Status()
        {
            return new XElement(Scan + "ScannerStatus", new XAttribute(XNamespace.Xmlns + "scan", Scan), new XAttribute(XNamespace.Xmlns + "pwg", Pwg),
                new XElement(Pwg + "Version", "2.63"),
                new XElement(Pwg + "State", jobs.Any(j => j.State == "Processing") ? "Processing" : "Idle"),
                new XElement(Scan + "AdfState", sheets > 0 ? "ScannerAdfLoaded" : "ScannerAdfEmpty"),
                new XElement(Scan + "Jobs", jobs.Select(j => new XElement(Scan + "JobInfo",
                    new XElement(Pwg + "JobUri", "/eSCL/ScanJobs/" + j.Id), new XElement(Pwg + "JobUuid", j.Id),
                    new XElement(Scan + "Age", (int)(DateTime.UtcNow - j.Created).TotalSeconds),
                    new XElement(Pwg + "ImagesCompleted", j.Sent), new XElement(Pwg + "ImagesToTransfer", j.Pages - j.Sent),
                    new XElement(Pwg + "JobState", j.State),
                    new XElement(Pwg + "JobStateReasons", new XElement(Pwg + "JobStateReason",
                        j.State == "Processing" ? "JobScanning" : "JobCompletedSuccessfully"))))));
        }

        // ------------------------------------------------------------------ page images

        /// <summary>Page n of the job as a JPEG: region and resolution give the pixel size, the
        ///  colour mode the colours; the page number is drawn big, the settings as text.</summary>
        byte[] Page(Job job, int n)
        {
            var q = job.Req;
            int w = Math.Max(1, q.Width * q.XRes / 300), h = Math.Max(1, q.Height * q.YRes / 300);
            Func<Color, Color> col = c => {
                if (q.ColorMode == "RGB24") return c;
                int l = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                if (q.ColorMode == "BlackAndWhite1") l = l < 160 ? 0 : 255;
                return Color.FromArgb(l, l, l);
            };
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                bmp.SetResolution(q.XRes, q.YRes);
                using (var g = Graphics.FromImage(bmp))
                using (var big = new Font(FontFamily.GenericSansSerif, Math.Min(w, h) * 0.4f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var small = new Font(FontFamily.GenericSansSerif, q.YRes * 0.14f, GraphicsUnit.Pixel))
                using (var ink = new SolidBrush(col(Color.Black)))
                using (var blue = new SolidBrush(col(Color.FromArgb(20, 60, 170))))
                using (var band = new SolidBrush(col(Color.FromArgb(255, 215, 120))))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(band, 0, 0, w, q.YRes * 0.9f);
                    string side = q.Duplex ? ((n % 2 == 1) ? "front" : "back") + " of sheet " + (n + 1) / 2 : "";
                    var lines = new[] { O.Name, "Job " + job.Id + "  page " + n + " of " + job.Pages + "  " + side,
                        "Source " + q.Source + (q.Source == "Feeder" ? " Duplex " + q.Duplex.ToString().ToLowerInvariant() : ""),
                        "ColorMode " + q.ColorMode + "  Resolution " + q.XRes + "x" + q.YRes + " dpi",
                        "Region " + q.Width + "x" + q.Height + " at " + q.X + "," + q.Y + " (1/300 in), " + w + "x" + h + " px" };
                    for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], small, ink, q.XRes * 0.3f, q.YRes * (0.1f + 0.18f * i + (i > 0 ? 0.5f : 0)));
                    var sz = g.MeasureString(n.ToString(), big);
                    g.DrawString(n.ToString(), big, blue, (w - sz.Width) / 2, (h - sz.Height) / 2);
                }
                var enc = ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
                using (var ep = new EncoderParameters(1))
                using (var ms = new MemoryStream())
                {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    bmp.Save(ms, enc, ep);
                    return ms.ToArray();
                }
            }
        }

        // ------------------------------------------------------------------ mDNS responder

        void StartMdns()
        {
            mdns = new UdpClient { ExclusiveAddressUse = false };
            mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                        try { mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), ua.Address); } catch (Exception e) { Console.WriteLine("escl-scanner: mDNS join on " + ua.Address + ": " + e.Message); }
            new Thread(delegate () {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0); byte[] d;
                    try { d = mdns.Receive(ref from); } catch (Exception) { if (closed) return; continue; }
                    try
                    {
                        var answer = Answer(d);
                        if (answer == null) continue;
                        // A standard mDNS responder multicasts its answers to the group unless the
                        // question set the unicast-response bit or came from a port other than
                        // 5353. Here every answer goes straight back to the sender's address and
                        // port, whatever the query asked.
                        mdns.Send(answer, answer.Length, from);   // unicast to the asker only
                        Console.WriteLine("escl-scanner: mDNS answer to " + from);
                    }
                    catch (Exception e) { Console.WriteLine("escl-scanner: mDNS: " + e.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        const string ServiceType = "_uscan._tcp.local";

        /// <summary>The DNS-SD answer to a query asking for _uscan._tcp.local PTR (or ANY): PTR, then
        ///  SRV, TXT and A as additional records; null when the query asks for nothing of ours.</summary>
        public byte[] Answer(byte[] q)
        {
            if (q.Length < 12 || (q[2] & 0x80) != 0) return null;      // a response, not a query
            int qd = (q[4] << 8) | q[5], p = 12; bool ours = false;
            for (int i = 0; i < qd; i++)
            {
                var name = new StringBuilder();
                // A compression pointer ends the name here without being followed, so a compressed
                // question name keeps only the labels before the pointer and will not match; a
                // standard mDNS responder follows the pointer. The question class, including its
                // unicast-response bit, is skipped unread by the p += 4 below.
                while (q[p] != 0) { if ((q[p] & 0xC0) == 0xC0) { p++; break; } name.Append(Encoding.UTF8.GetString(q, p + 1, q[p])).Append('.'); p += q[p] + 1; }
                p++;
                int type = (q[p] << 8) | q[p + 1]; p += 4;
                if (name.ToString().TrimEnd('.').Equals(ServiceType, StringComparison.OrdinalIgnoreCase) && (type == 12 || type == 255)) ours = true;
            }
            // The answer section of the query is never read. So the records are sent even when the
            // asker already lists them as known answers, where a standard responder would leave
            // them out.
            if (!ours) return null;
            string instance = O.Name + "." + ServiceType, host = "escl-standin.local";
            var b = new List<byte> { q[0], q[1], 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 3 };
            var known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Record(b, known, ServiceType, 12, 0x0001, 4500, r => Name(r, known, instance));
            Record(b, known, instance, 33, 0x8001, 120, r => { r.AddRange(new byte[] { 0, 0, 0, 0, (byte)(O.Port >> 8), (byte)O.Port }); Name(r, known, host); });
            Record(b, known, instance, 16, 0x8001, 4500, r => {
                foreach (var kv in new[] { "txtvers=1", "ty=" + O.Name, "rs=eSCL", "UUID=" + O.Uuid, "note=" + O.Note, "pdl=image/jpeg",
                                           "cs=" + string.Join(",", O.ColorModes.Select(m => m == "RGB24" ? "color" : m == "Grayscale8" ? "grayscale" : "binary")), "is=platen,adf", "duplex=T" })
                { var t = Encoding.UTF8.GetBytes(kv); r.Add((byte)t.Length); r.AddRange(t); }
            });
            // The A record carries the configured --ip value rather than an address read from the
            // network interfaces. A real responder gives the address it actually has, so here the
            // answer is right only while --ip matches the interface the HTTP listener is reached
            // on.
            Record(b, known, host, 1, 0x8001, 120, r => r.AddRange(IPAddress.Parse(O.Ip).GetAddressBytes()));
            return b.ToArray();
        }

        static void Record(List<byte> b, Dictionary<string, int> known, string name, int type, int cls, int ttl, Action<List<byte>> rdata)
        {
            Name(b, known, name);
            b.AddRange(new[] { (byte)(type >> 8), (byte)type, (byte)(cls >> 8), (byte)cls, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, (byte)0, (byte)0 });
            int len = b.Count;
            rdata(b);                                            // written in place so names inside can point back
            int n = b.Count - len;
            b[len - 2] = (byte)(n >> 8); b[len - 1] = (byte)n;
        }

        /// <summary>A name with compression: the longest suffix already written becomes a pointer.</summary>
        static void Name(List<byte> b, Dictionary<string, int> known, string name)
        {
            var labels = name.Split('.');
            for (int i = 0; i < labels.Length; i++)
            {
                string suffix = string.Join(".", labels, i, labels.Length - i);
                int at;
                if (known.TryGetValue(suffix, out at)) { b.Add((byte)(0xC0 | at >> 8)); b.Add((byte)at); return; }
                if (b.Count < 0x3FFF) known[suffix] = b.Count;
                var t = Encoding.UTF8.GetBytes(labels[i]); b.Add((byte)t.Length); b.AddRange(t);
            }
            b.Add(0);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Contains("--help") || args.Contains("-h"))
            {
                Console.WriteLine("escl-scanner [--port 9095] [--ip 10.77.0.2] [--sheets 3] [--refill] [--completed N] [--processing SEC]\n" +
                                  "             [--mdns on|off] [--name TEXT] [--uuid UUID] [--note TEXT] [--resolutions 75,150,300]\n" +
                                  "             [--colors RGB24,Grayscale8,BlackAndWhite1] [--job-slots N] [--end-status 404|410|503] [--scan-delay MS]");
                return 1;
            }
            using (var s = new Scanner(Options.Parse(args)))
            {
                s.Start();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
