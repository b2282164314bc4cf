/*
 * Drives scanners through the WIA automation COM library: it lists scanner devices and runs scans
 * that deliver one decoded bitmap per Transfer call. Listing goes through StaRunner, while a scan
 * builds its own WiaSession, an STA thread fed by a queue, and sends every COM call through Invoke
 * with a timeout. Scan first connects and sets device and item properties in one bounded call,
 * then loops one bounded Transfer per page. It hands each page to the sink until the feeder
 * reports paper empty, a cancel arrives after at least one page, or, for glass, after the first
 * page. The dev and item COM objects are captured by the lambdas and touched only on the session
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeRio.Core.Wia
{
    /// <summary>
    /// Classic WIA (wiaaut.dll automation), WIA 1.0.
    ///
    ///   1. Enumeration may not be visible in session 0 (a service running as SYSTEM). Some vendor
    ///      WIA drivers only enumerate inside a user session.
    ///   2. Every SDK call comes from one STA thread. A driver that does not return is detected
    ///      with a watchdog and reported as DriverHang; each scan runs on a fresh session.
    /// </summary>
    public class WiaBackend : IScanBackend
    {
        public BackendKind Kind => BackendKind.Wia;

        /// <summary>
        /// Bounds the whole connect-and-configure call, not just Connect: finding the device,
        /// connecting and every property write must finish within this many seconds.
        /// </summary>
        public int ConnectTimeoutSec { get; set; } = 45;
        /// <summary>
        /// Applies to each page's Transfer separately, so a ten-page feeder batch may take up to
        /// ten times this value in total.
        /// </summary>
        public int PageTimeoutSec    { get; set; } = 180;

        // {B96B3CAB-0728-11D3-9D7B-0000F81EF32E} - raw bitmap, one Transfer per page.
        private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        // WIA 1.0 property IDs.
        private const int DPS_DOCUMENT_HANDLING_CAPABILITIES = 3086;
        private const int DPS_DOCUMENT_HANDLING_STATUS       = 3087;
        private const int DPS_DOCUMENT_HANDLING_SELECT       = 3088;
        private const int DPS_PAGES                          = 3096;
        private const int IPS_CUR_INTENT = 6146;
        private const int IPS_XRES       = 6147;
        private const int IPS_YRES       = 6148;
        private const int IPS_XPOS       = 6149;
        private const int IPS_YPOS       = 6150;
        private const int IPS_XEXTENT    = 6151;
        private const int IPS_YEXTENT    = 6152;

        /// <summary>
        /// Bit flags shared by the document handling capabilities, status and select values; duplex
        /// select is FEEDER|DUPLEX = 5.
        /// </summary>
        private const int FEEDER  = 0x00000001;
        private const int FLATBED = 0x00000002;
        private const int DUPLEX  = 0x00000004;

        /// <summary>
        /// Only ColorMode.Color and ColorMode.Gray map to their own intents; every other color mode
        /// falls through to INTENT_TEXT.
        /// </summary>
        private const int INTENT_COLOR = 0x00000001;
        private const int INTENT_GRAY  = 0x00000002;
        private const int INTENT_TEXT  = 0x00000004;

        // wiacon.h
        private static readonly Dictionary<uint, string> Errors = new Dictionary<uint, string>
        {
            { 0x80210001u, "WIA_ERROR_GENERAL_ERROR" },
            { 0x80210002u, "WIA_ERROR_PAPER_JAM" },
            { 0x80210003u, "WIA_ERROR_PAPER_EMPTY" },
            { 0x80210004u, "WIA_ERROR_PAPER_PROBLEM" },
            { 0x80210005u, "WIA_ERROR_OFFLINE" },
            { 0x80210006u, "WIA_ERROR_BUSY" },
            { 0x80210007u, "WIA_ERROR_WARMING_UP" },
            { 0x80210008u, "WIA_ERROR_USER_INTERVENTION" },
            { 0x80210009u, "WIA_ERROR_ITEM_DELETED" },
            { 0x8021000Au, "WIA_ERROR_DEVICE_COMMUNICATION" },
            { 0x8021000Bu, "WIA_ERROR_INVALID_COMMAND" },
            { 0x8021000Cu, "WIA_ERROR_INCORRECT_HARDWARE_SETTING" },
            { 0x8021000Du, "WIA_ERROR_DEVICE_LOCKED" },
            { 0x8021000Eu, "WIA_ERROR_EXCEPTION_IN_DRIVER" },
            { 0x8021000Fu, "WIA_ERROR_INVALID_DRIVER_RESPONSE" },
            { 0x80210015u, "WIA_S_NO_DEVICE_AVAILABLE" },
            { 0x80210016u, "WIA_ERROR_LAMP_OFF" },
            { 0x80210064u, "WIA_ERROR_COVER_OPEN" },
            { 0x80070005u, "E_ACCESSDENIED" },
            { 0x80004005u, "E_FAIL" },
        };

        /// <summary>
        /// Formats an exception as hex HRESULT, known WIA name and message. The unchecked cast
        /// turns a negative HResult such as -2145320957 into 0x80210003, giving "0x80210003
        /// WIA_ERROR_PAPER_EMPTY &lt;message&gt;"; an unlisted code gives just the hex value and
        /// the message.
        /// </summary>
        public static string Describe(Exception ex)
        {
            var hr = unchecked((uint)ex.HResult);
            string name;
            Errors.TryGetValue(hr, out name);
            return "0x" + hr.ToString("X8") + (name != null ? " " + name : "") + " " + ex.Message.Trim();
        }

        private static dynamic NewDeviceManager()
        {
            // GetTypeFromProgID returns null rather than throwing when the ProgID is not
            // registered, so a missing library becomes NotSupported instead of a generic COM
            // failure.
            var t = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (t == null)
                throw new ScanException(ScanErrorKind.NotSupported, "WIA Automation (wiaaut.dll) is not registered");
            return Activator.CreateInstance(t);
        }

        // ----------------------------------------------------------------- enumeration

        public List<ScanDevice> ListDevices()
        {
            // All COM access for the listing stays inside the lambda handed to StaRunner.Run, and
            // a new DeviceManager is created on every call.
            return StaRunner.Run(() =>
            {
                var list = new List<ScanDevice>();
                dynamic dm = NewDeviceManager();
                foreach (dynamic info in dm.DeviceInfos)
                {
                    int type = (int)info.Type;
                    string id = (string)info.DeviceID;
                    // Props reduces the COM property collection to name/value strings, silently
                    // dropping any property whose value cannot be read.
                    Dictionary<string, string> props = Props(info.Properties);
                    string name;
                    props.TryGetValue("Name", out name);
                    string port;
                    props.TryGetValue("Port", out port);
                    // Every WIA device, scanner or not, is logged at debug level with all its
                    // readable properties.
                    Log.D("wia", "device " + id + " type=" + type + " | " +
                                string.Join(" | ", System.Linq.Enumerable.Select(props,
                                    kv => kv.Key + "=" + kv.Value)));
                    // Type 1 = scanner.
                    if (type == 1)
                        list.Add(new ScanDevice {
                            Backend = BackendKind.Wia, Id = id,
                            Name = name ?? id,
                            Detail = string.IsNullOrEmpty(port) ? null : port });
                }
                Log.I("wia", list.Count + " WIA scanner(s): " + string.Join("; ",
                    System.Linq.Enumerable.Select(list, d => d.Name)));
                // The session 0 check only adds a warning; the list, even if empty, is still
                // returned normally.
                if (System.Diagnostics.Process.GetCurrentProcess().SessionId == 0)
                    Log.W("wia", "running in session 0 (service/SYSTEM): some vendor WIA drivers " +
                                  "only enumerate in a user session");
                return list;
            }, 60, "WIA enumerate");
        }

        // ---------------------------------------------------------------- one-off session

        /// <summary>Runs all WIA work on one STA thread and waits with a watchdog.</summary>
        private sealed class WiaSession
        {
            /// <summary>
            /// Work posted by Invoke runs in arrival order on the single session thread.
            /// </summary>
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
            private Thread _thread;

            public void Start()
            {
                // The thread drains the queue until Stop calls CompleteAdding and the remaining
                // actions have run, then exits.
                _thread = new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) a(); });
                _thread.IsBackground = true;
                _thread.Name = "WIA session";
                // The apartment state must be set before Start; the COM objects created here live
                // in this STA.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }

            /// <summary>Throws DriverHang when the driver does not return within the timeout.</summary>
            public void Invoke(Action work, int timeoutSec, string what)
            {
                Exception error = null;
                var done = new ManualResetEventSlim(false);
                // The wrapper catches every exception so the session thread keeps running; the
                // error is passed back through the closure, and done is set in finally on every
                // path.
                _queue.Add(() => { try { work(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                // On timeout the work keeps running on the session thread; Invoke only stops
                // waiting, so any later Invoke on this session queues behind the blocked call.
                if (!done.Wait(TimeSpan.FromSeconds(timeoutSec)))
                {
                    Log.E("wia", what + " did not return within " + timeoutSec +
                                 " s - the WIA driver appears to be hung");
                    throw new ScanException(ScanErrorKind.DriverHang,
                        what + " did not return within " + timeoutSec + " s");
                }
                if (error != null)
                {
                    // ScanException is passed through unchanged so kinds chosen inside the work,
                    // such as FeederEmpty or PaperJam, reach the caller.
                    if (error is ScanException) throw error;
                    // Anything else becomes Failed with the label, e.g. "WIA connect/configure:
                    // 0x8021000A WIA_ERROR_DEVICE_COMMUNICATION ..."; COM errors get the HRESULT
                    // text from Describe.
                    throw new ScanException(ScanErrorKind.Failed,
                        what + ": " + (error is COMException ? Describe(error) : error.Message), error);
                }
            }

            /// <summary>
            /// After CompleteAdding, further Invoke calls would throw from Add; the thread is a
            /// background thread, so one still blocked in a driver does not keep the process alive.
            /// </summary>
            public void Stop() { _queue.CompleteAdding(); }
        }

        // ---------------------------------------------------------------- scan

        public int Scan(ScanDevice device, ScanSettings s, IScanSink sink, CancellationToken ct)
        {
            Log.I("wia", "scan on " + device.Name + " (" + device.Id + ") | " + s);
            // WIA has no driver-dialog bridge here: the setting is logged and the scan goes on.
            if (s.ShowDriverUi)
                Log.W("wia", "driver dialog is not used with WIA; scanning with the settings " +
                              "chosen here");
            // The Connecting phase is reported before the session thread exists; page numbers
            // start at 1 in later phases.
            sink.OnPhase(ScanPhase.Connecting, 0, 0);

            // Declared outside the lambdas so the configure call and each page's transfer share
            // the same device and item objects.
            dynamic dev = null, item = null;
            var session = new WiaSession();
            session.Start();
            int pages = 0;
            try
            {
                // ---- connect and configure, bounded by the connect timeout
                session.Invoke(() =>
                {
                    dynamic dm = NewDeviceManager();
                    dynamic info = null;
                    // The loop does not stop at a match, so if several entries had this id the
                    // last one would win.
                    foreach (dynamic d in dm.DeviceInfos)
                        if ((string)d.DeviceID == device.Id) info = d;
                    // A device that was listed earlier but is no longer enumerated is reported as
                    // Offline, not Failed.
                    if (info == null)
                        throw new ScanException(ScanErrorKind.Offline, "WIA device not found: " + device.Id);

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    dev = info.Connect();
                    Log.I("wia", "connected in " + sw.ElapsedMilliseconds + " ms");
                    DumpProps("device", dev.Properties);

                    // A driver that rejects one property does not abort the whole scan.
                    int handling = (s.Source == PaperSource.Glass) ? 2
                                 : (s.Source == PaperSource.Duplex ? 5 : 1);
                    // The capabilities are only logged; the handling value is written even if the
                    // device does not advertise that source.
                    dynamic docCaps = FindProp(dev.Properties, DPS_DOCUMENT_HANDLING_CAPABILITIES);
                    if (docCaps != null)
                        Log.I("wia", "document handling capabilities = " +
                            FlagText((int)docCaps.Value));
                    else if (s.Source != PaperSource.Glass)
                        Log.W("wia", "device reports no document handling capabilities (no feeder?)");

                    // Glass selects 2 (FLATBED), Duplex selects 5 (FEEDER|DUPLEX), and any other
                    // source selects 1 (FEEDER).
                    SetProp(dev.Properties, DPS_DOCUMENT_HANDLING_SELECT, handling, "DOCUMENT_HANDLING_SELECT");
                    // PAGES is set to 1 so each Transfer returns a single page; the feeder loop
                    // below calls Transfer again for the next one.
                    SetProp(dev.Properties, DPS_PAGES, 1, "PAGES");

                    // Only the first item is kept; the loop still walks the whole collection.
                    foreach (dynamic it in dev.Items)
                        if (item == null) item = it;
                    if (item == null)
                        throw new ScanException(ScanErrorKind.Failed, "device has no scan item");
                    DumpProps("item", item.Properties);

                    int intent = (s.Color == ColorMode.Color) ? INTENT_COLOR
                               : (s.Color == ColorMode.Gray ? INTENT_GRAY : INTENT_TEXT);
                    SetProp(item.Properties, IPS_CUR_INTENT, intent, "CUR_INTENT");
                    SetProp(item.Properties, IPS_XRES, s.Dpi, "XRES");
                    SetProp(item.Properties, IPS_YRES, s.Dpi, "YRES");
                    // The scan area starts at the top-left corner; the extents below set its size
                    // in pixels.
                    SetProp(item.Properties, IPS_XPOS, 0, "XPOS");
                    SetProp(item.Properties, IPS_YPOS, 0, "YPOS");
                    double inW, inH;
                    s.PaperInches(out inW, out inH);
                    // Extent is inches times dpi, e.g. 8.5 in at 300 dpi gives 2550 pixels; a
                    // paper size of zero inches asks for int.MaxValue, which SetExtent turns into
                    // the range maximum or leaves unset.
                    SetExtent(item.Properties, IPS_XEXTENT, inW > 0 ? (int)(inW * s.Dpi) : int.MaxValue, "XEXTENT");
                    SetExtent(item.Properties, IPS_YEXTENT, inH > 0 ? (int)(inH * s.Dpi) : int.MaxValue, "YEXTENT");
                }, ConnectTimeoutSec, "WIA connect/configure");

                // ---- one Transfer per page; the driver reports PAPER_EMPTY at the end
                do
                {
                    // Cancellation is checked only between pages. After at least one page the loop
                    // ends normally and the count is returned; before the first page it throws
                    // Canceled.
                    if (ct.IsCancellationRequested)
                    {
                        if (pages > 0) break;
                        throw new ScanException(ScanErrorKind.Canceled, "canceled");
                    }
                    sink.OnPhase(pages == 0 ? ScanPhase.Scanning : ScanPhase.WaitingForNextPage,
                                 pages + 1, 0);

                    Bitmap bmp = null; bool end = false;
                    session.Invoke(() =>
                    {
                        // Feeder status is read only for non-glass sources and is only logged.
                        if (s.Source != PaperSource.Glass)
                        {
                            dynamic st = FindProp(dev.Properties, DPS_DOCUMENT_HANDLING_STATUS);
                            if (st != null)
                                Log.D("wia", "document handling status = " + FlagText((int)st.Value));
                        }
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            // Transfer blocks until the page is scanned, which is why it runs
                            // under the per-page timeout; its FileData holds the encoded image
                            // bytes handed to Imaging.Decode.
                            dynamic image = item.Transfer(FormatBmp);
                            byte[] data = (byte[])image.FileData.BinaryData;
                            Log.I("wia", "page " + (pages + 1) + ": " + (int)image.Width + "x" + (int)image.Height +
                                         " " + (int)image.PixelDepth + " bpp, " + data.Length + " B, " +
                                         sw.ElapsedMilliseconds + " ms");
                            bmp = Imaging.Decode(data);
                        }
                        catch (COMException ce)
                        {
                            uint hr = unchecked((uint)ce.HResult);
                            Log.I("wia", "Transfer -> " + Describe(ce) + " after " + sw.ElapsedMilliseconds + " ms");
                            // Paper empty on the first page means the feeder was empty from the
                            // start and throws FeederEmpty; on a later page it marks the end and
                            // returns normally, so Invoke does not throw.
                            if (hr == 0x80210003u /*PAPER_EMPTY*/)
                            {
                                if (pages == 0)
                                    throw new ScanException(ScanErrorKind.FeederEmpty, Describe(ce));
                                end = true; return;
                            }
                            if (hr == 0x80210002u /*PAPER_JAM*/)
                                throw new ScanException(ScanErrorKind.PaperJam, Describe(ce));
                            // BUSY and WARMING_UP map to Busy.
                            if (hr == 0x80210006u || hr == 0x80210007u)
                                throw new ScanException(ScanErrorKind.Busy, Describe(ce));
                            // OFFLINE, DEVICE_COMMUNICATION and NO_DEVICE_AVAILABLE map to
                            // Offline.
                            if (hr == 0x80210005u || hr == 0x8021000Au || hr == 0x80210015u)
                                throw new ScanException(ScanErrorKind.Offline, Describe(ce));
                            // Every other HRESULT becomes Failed with the COM exception kept as
                            // the inner exception; Invoke passes it through unchanged.
                            throw new ScanException(ScanErrorKind.Failed, Describe(ce), ce);
                        }
                    }, PageTimeoutSec, "WIA transfer page " + (pages + 1));

                    // Must come before the using block, because bmp is still null when the feeder
                    // ran empty.
                    if (end) break;
                    using (bmp)
                    {
                        // The bitmap's own resolution is used only when it is above 1 and not
                        // within 0.5 of 96; for example 300 is kept, while 96 or 0 falls back to
                        // s.Dpi.
                        float dpi = (bmp.HorizontalResolution > 1f &&
                                     Math.Abs(bmp.HorizontalResolution - 96f) > .5f)
                                     ? bmp.HorizontalResolution : s.Dpi;
                        // The using block disposes the bitmap once OnPage returns, and the page
                        // count rises only after the sink has accepted the page.
                        sink.OnPage(Imaging.FromBitmap(bmp, s.Color, dpi, s, "WIA"));
                        pages++;
                    }
                } while (s.Source != PaperSource.Glass);
                Log.I("wia", "scan finished: " + pages + " page(s)");
            }
            finally
            {
                // Runs on success and on every exception, including DriverHang and FeederEmpty, so
                // each scan's session is closed to new work.
                session.Stop();
            }
            return pages;
        }

        // ------------------------------------------------------ property helpers (STA only)

        private static Dictionary<string, string> Props(dynamic props)
        {
            // Duplicate property names overwrite earlier entries; properties that fail to read are
            // skipped without logging.
            var d = new Dictionary<string, string>();
            foreach (dynamic p in props)
            {
                try { d[(string)p.Name] = Convert.ToString(p.Value); } catch { }
            }
            return d;
        }

        /// <summary>
        /// Linear scan returning the first property with a matching id, or null so callers can
        /// treat the property as absent.
        /// </summary>
        private static object FindProp(dynamic props, int id)
        {
            foreach (dynamic p in props)
                if ((int)p.PropertyID == id) return p;
            return null;
        }

        /// <summary>
        /// Builds one line per property: id, name, value ("?" if unreadable), range or list details
        /// when the subtype can be read, and "(ro)" for read-only; a property whose id, name or
        /// read-only flag cannot be read is left out.
        /// </summary>
        private static void DumpProps(string what, dynamic props)
        {
            var sb = new System.Text.StringBuilder();
            foreach (dynamic p in props)
            {
                try
                {
                    string val; try { val = Convert.ToString(p.Value); } catch { val = "?"; }
                    string range = "";
                    try
                    {
                        int sub = (int)p.SubType;
                        if (sub == 1) // range
                            range = " range[" + p.SubTypeMin + ".." + p.SubTypeMax +
                                    " step " + p.SubTypeStep + "]";
                        else if (sub == 2) // list
                        {
                            var vals = new List<string>();
                            foreach (dynamic v in p.SubTypeValues) vals.Add(Convert.ToString(v));
                            range = " list[" + string.Join(",", vals) + "]";
                        }
                        else if (sub == 3) range = " flags";
                    }
                    catch { }
                    sb.AppendLine((int)p.PropertyID + " " + (string)p.Name + " = " + val + range +
                                  ((bool)p.IsReadOnly ? " (ro)" : ""));
                }
                catch { }
            }
            Log.Block(LogLevel.Debug, "wia", what + " properties:", sb.ToString().TrimEnd(), 6000);
        }

        /// <summary>
        /// Failures are logged as warnings and never thrown. The value is read back after writing,
        /// so any adjustment made by the driver shows in the log.
        /// </summary>
        private static void SetProp(dynamic props, int id, int value, string name)
        {
            dynamic p = FindProp(props, id);
            if (p == null) { Log.D("wia", "set " + name + "(" + id + "): property not present"); return; }
            try
            {
                p.Value = value;
                Log.I("wia", "set " + name + " = " + value + " -> now " + Convert.ToString(p.Value));
            }
            catch (Exception ex)
            {
                Log.W("wia", "set " + name + " = " + value + " failed: " + Describe(ex));
            }
        }

        /// <summary>
        /// Extents: a ranged property is clamped to its declared max instead of failing;
        /// a value still at int.MaxValue leaves the driver's default alone.
        /// </summary>
        private static void SetExtent(dynamic props, int id, int value, string name)
        {
            // A missing extent property is skipped silently, unlike SetProp, which logs it.
            dynamic p = FindProp(props, id);
            if (p == null) return;
            try
            {
                // For a ranged property, e.g. 11 in at 300 dpi = 3300 against a maximum of 2550,
                // 2550 is written; int.MaxValue is also clamped to the maximum and so does get
                // written.
                if ((int)p.SubType == 1)
                    value = Math.Min(value, (int)p.SubTypeMax);
            }
            catch { }
            // Only when the property has no readable range does int.MaxValue survive to this point
            // and the write is skipped.
            if (value == int.MaxValue) return; // caller wanted "max": leave the default alone
            SetProp(props, id, value, name);
        }

        /// <summary>
        /// Renders a flag value with the names of its set bits, e.g. 5 gives "5
        /// [FEED/FEEDER,DUPLEX]" and 0 gives "0 []"; bit 8 has no named constant and is tested
        /// directly.
        /// </summary>
        private static string FlagText(int v)
        {
            var names = new List<string>();
            if ((v & FEEDER) != 0) names.Add("FEED/FEEDER");
            if ((v & FLATBED) != 0) names.Add("FLATBED/FLAT_READY");
            if ((v & DUPLEX) != 0) names.Add("DUPLEX");
            if ((v & 8) != 0) names.Add("AUTO_SOURCE/FRONT_FIRST");
            return v + " [" + string.Join(",", names) + "]";
        }
    }
}
