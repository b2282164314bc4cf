/*
 * Runs a TWAIN scanner session on its own STA thread. That thread hosts a hidden form, a WinForms
 * message loop and a 500 ms timer, while the calling thread polls for completion and raises a
 * driver-hang error when a TWAIN call stays on the stack too long. TwainBackend.Run builds that
 * thread and posts a start delegate to the session. ListDevices and Scan supply delegates that
 * open the DSM, enumerate or open a source, negotiate capabilities and enable it. After Enable
 * returns, window messages through PreFilterMessage, and for TWAIN 2 sources the registered
 * callback, feed HandleEvent, which runs TransferAll to pull native DIBs and hand pages to the
 * sink. Finish walks the TWAIN state back down, frees the unmanaged buffers and exits the loop, so
 * Run returns and the caller reads Pages and Error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VelmeRio.Core;

namespace VelmeRio.Core.Twain
{
    // =====================================================================
    //  TWAIN backend
    //
    //  The driver runs inside our address space and its GUI expects the
    //  thread which called DS_Entry to be a message pump, with a real window
    //  passed as its parent.
    //
    //  So the whole session runs on a dedicated STA thread, the same thread
    //  that owns the window and that runs Application.Run(). The caller just
    //  waits for it; the CancellationToken is polled by a WinForms timer on
    //  the same thread and closes the session through the state-appropriate
    //  DG_CONTROL messages (MSG_DISABLEDS -> MSG_CLOSEDS -> MSG_CLOSEDSM) so
    //  the driver is never left half-open.
    // =====================================================================
    public class TwainBackend : IScanBackend
    {
        /// <summary>
        /// How long a single TWAIN call may stay on the stack before the
        /// driver is reported as hung.
        /// </summary>
        public int CallHangSec { get; set; } = 150;
        /// <summary>Longest the source may sit between MSG_ENABLEDS and MSG_XFERREADY.</summary>
        public int NoImageTimeoutSec { get; set; } = 240;

        public BackendKind Kind { get { return BackendKind.Twain; } }

        public List<ScanDevice> ListDevices()
        {
            Dsm.Load();
            var found = new List<ScanDevice>();
            // The list is filled on the STA thread and read only after Run returns, which waits
            // until that thread has finished. Listing has a 60 s overall limit, no sink and a
            // token that never cancels.
            Run(s =>
            {
                s.OpenDsm();
                foreach (var id in s.EnumSources())
                    found.Add(new ScanDevice { Backend = BackendKind.Twain, Id = id.ProductName,
                                               Name = id.ProductName, Detail = id.Manufacturer });
                // Finish is what ends the message loop here; without it Application.Run would not
                // return and the 60 s limit would throw DriverHang.
                s.Finish();
            }, 60, "TWAIN list", null, CancellationToken.None);
            Log.I("twain", found.Count + " TWAIN source(s): "
                  + string.Join("; ", found.ConvertAll(d => d.Name).ToArray()));
            return found;
        }

        /// <summary>
        /// Returns the number of pages handed to the sink, or throws when none arrived or the
        /// session recorded an error.
        /// </summary>
        public int Scan(ScanDevice device, ScanSettings settings, IScanSink sink, CancellationToken ct)
        {
            Dsm.Load();
            Log.I("twain", "scan on '" + device.Id + "' | " + settings);
            sink.OnPhase(ScanPhase.Connecting, 0, 0);

            // Captured so Pages and Error can be read on this thread once the STA thread has
            // exited.
            TwainSession session = null;
            Run(s =>
            {
                session = s;
                s.Settings = settings;
                s.Sink = sink;
                s.NoImageTimeoutSec = NoImageTimeoutSec;
                s.OpenDsm();
                // Sources are matched on ProductName, the same value ListDevices stored as the
                // device Id. When two sources share a name, the first one wins. An identity with a
                // null ProductName is treated as not found.
                var src = s.EnumSources().FirstOrDefault(i => i.ProductName == device.Id);
                if (src.ProductName == null)
                    throw new ScanException(ScanErrorKind.Offline, "TWAIN source not found: " + device.Id);
                s.OpenSource(src);
                s.Negotiate();
                s.Enable();   // returns; the message filter drives from here on
            }, 0, "TWAIN scan", sink, ct);

            // Run has returned without throwing, so the loop ended through Finish. A recorded
            // Error wins over a page count. For example, closing the driver dialog without
            // scanning sets a Canceled error that is rethrown here. Zero pages with no error
            // becomes Canceled if the token fired, otherwise NoPages.
            int pages = session == null ? 0 : session.Pages;
            if (session != null && session.Error != null)
                throw session.Error;
            if (pages == 0)
                throw new ScanException(ct.IsCancellationRequested ? ScanErrorKind.Canceled
                                                                   : ScanErrorKind.NoPages,
                                        "no image was transferred");
            Log.I("twain", "scan finished: " + pages + " page(s)");
            return pages;
        }

        // ------------------------------------------------------------------

        private void Run(Action<TwainSession> start, int overallSec, string what,
                         IScanSink sink, CancellationToken ct)
        {
            // session and startError are written on the STA thread and read by the polling loop
            // below. done is set in the thread's finally, so the wait ends even if the thread
            // throws.
            TwainSession session = null;
            Exception startError = null;
            var done = new ManualResetEventSlim(false);
            var th = new Thread(() =>
            {
                try
                {
                    // The ApplicationContext has no main form, and the host form is never shown.
                    // Its handle is the parent window given to the DSM and the driver UI, and
                    // BeginInvoke on it posts work to this thread.
                    using (var ctx = new ApplicationContext())
                    using (var host = new Form())
                    {
                        host.ShowInTaskbar = false;
                        host.Text = "BELSAVEL Scan TWAIN";
                        host.StartPosition = FormStartPosition.CenterScreen;
                        // Reading Handle creates the window immediately, so the HWND exists before
                        // the session and BeginInvoke below need it.
                        var hwnd = host.Handle;   // force handle creation now

                        session = new TwainSession(hwnd, ctx);
                        // Each message the loop dispatches on this thread passes through
                        // PreFilterMessage first, which is how TWAIN events reach the session.
                        Application.AddMessageFilter(session);
                        var timer = new System.Windows.Forms.Timer();
                        timer.Interval = 500;
                        // The timer fires on this same thread, so Tick's cancellation and no-image
                        // checks run between messages, serialised with every other TWAIN call.
                        timer.Tick += (_, __) => session.Tick(ct);
                        timer.Start();

                        // The start delegate is queued and runs only once Application.Run is
                        // pumping. The driver UI opened by Enable therefore finds a live message
                        // loop. A start failure finishes the session at once so the loop exits.
                        host.BeginInvoke(new Action(() =>
                        {
                            try { start(session); }
                            catch (Exception ex)
                            {
                                startError = ex;
                                // Error keeps the failure only when it is a ScanException;
                                // startError keeps every kind and is what Run rethrows.
                                session.Error = ex as ScanException;
                                session.Finish();
                            }
                        }));

                        // Blocks until Finish calls ExitThread on the context.
                        Application.Run(ctx);
                        timer.Stop();
                        Application.RemoveMessageFilter(session);
                    }
                }
                catch (Exception ex) { if (startError == null) startError = ex; }
                finally { done.Set(); }
            }) { IsBackground = true, Name = what };
            // TWAIN driver UIs need a single-threaded apartment on the thread that calls DS_Entry.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();

            // Poll instead of wait-forever. If the TWAIN call that is in
            // flight has been busy for too long, the driver is hung and will
            // never return. We cannot interrupt it from here, but we can say why.
            var watch = Stopwatch.StartNew();
            // Checks every 500 ms instead of waiting indefinitely, so a hung driver call can be
            // reported.
            while (!done.Wait(500))
            {
                var s = session;
                // WatchCall is false for calls that may block legitimately while the driver dialog
                // waits for the user, so those never count as a hang.
                if (s != null && s.InCall && s.WatchCall)
                {
                    double spent = s.CallSeconds;
                    // With the default CallHangSec of 150, a call that has been in the driver for
                    // 151 s throws DriverHang. The STA thread stays inside that call; as a
                    // background thread it does not keep the process alive.
                    if (spent > CallHangSec)
                    {
                        Log.E("twain", s.CurrentCall + " has not returned for " + (int)spent
                              + " s - the TWAIN driver is hung inside this call. Close BELSAVEL Scan before using this scanner again (the driver keeps the device busy).");
                        throw new ScanException(ScanErrorKind.DriverHang,
                            s.CurrentCall + " blocked for " + (int)spent + " s");
                    }
                }
                // Only listing passes a positive limit (60 s). A scan passes 0, which disables
                // this check.
                if (overallSec > 0 && watch.Elapsed.TotalSeconds > overallSec)
                    throw new ScanException(ScanErrorKind.DriverHang,
                                           what + " did not finish within " + overallSec + " s");
            }

            if (startError != null)
            {
                // ScanException and OperationCanceledException propagate unchanged. Anything else
                // is wrapped as Failed with the run's label in front, for example "TWAIN list:
                // ...".
                if (startError is ScanException || startError is OperationCanceledException)
                    throw startError;
                throw new ScanException(ScanErrorKind.Failed, what + ": " + startError.Message, startError);
            }
        }
    }

    // =====================================================================
    //  The TWAIN session itself. Everything below runs on the STA thread.
    // =====================================================================
    internal sealed class TwainSession : IMessageFilter
    {
        // TWAIN data groups, data argument types and messages
        private const uint DgControl = 1;
        private const uint DgImage = 2;
        private const ushort DatCapability = 1;
        private const ushort DatEvent = 2;
        private const ushort DatIdentity = 3;
        private const ushort DatParent = 4;
        private const ushort DatPendingXfers = 5;
        private const ushort DatStatus = 8;
        private const ushort DatUserInterface = 9;
        private const ushort DatCallback2 = 18;
        private const ushort DatImageInfo = 0x0101;
        private const ushort DatImageNativeXfer = 0x0104;
        private const ushort MsgGet = 1;
        private const ushort MsgGetFirst = 4;
        private const ushort MsgGetNext = 5;
        private const ushort MsgSet = 6;
        private const ushort MsgReset = 7;
        private const ushort MsgOpenDsm = 0x0301;
        private const ushort MsgCloseDsm = 0x0302;
        private const ushort MsgOpenDs = 0x0401;
        private const ushort MsgCloseDs = 0x0402;
        private const ushort MsgDisableDs = 0x0501;
        private const ushort MsgEnableDs = 0x0502;
        private const ushort MsgProcessEvent = 0x0601;
        private const ushort MsgEndXfer = 0x0701;
        private const ushort MsgRegisterCallback = 0x0902;
        private const ushort MsgNull = 0;
        private const ushort MsgXferReady = 0x0101;
        private const ushort MsgCloseDsReq = 0x0102;
        private const ushort MsgCloseDsOk = 0x0103;

        // return and condition codes
        private const ushort RcSuccess = 0;
        private const ushort RcFailure = 1;
        private const ushort RcCheckStatus = 2;
        private const ushort RcCancel = 3;
        private const ushort RcDsEvent = 4;
        private const ushort RcXferDone = 6;
        private const ushort CcPaperJam = 20;
        private const ushort CcCheckDeviceOnline = 23;
        private const ushort CcNoMedia = 29;

        // capabilities, item types and values
        private const ushort CapXferCount = 0x0001;
        private const ushort IcapPixelType = 0x0101;
        private const ushort IcapUnits = 0x0102;
        private const ushort IcapXferMech = 0x0103;
        private const ushort CapFeederEnabled = 0x1002;
        private const ushort CapFeederLoaded = 0x1003;
        private const ushort CapAutoFeed = 0x1007;
        private const ushort CapIndicators = 0x100B;
        private const ushort CapUiControllable = 0x100E;
        private const ushort CapDuplex = 0x1012;
        private const ushort CapDuplexEnabled = 0x1013;
        private const ushort IcapXResolution = 0x1118;
        private const ushort IcapYResolution = 0x1119;
        private const ushort IcapSupportedSizes = 0x1122;
        private const ushort TyInt16 = 1;
        private const ushort TyUint16 = 4;
        private const ushort TyBool = 6;
        private const ushort TyFix32 = 7;
        private const ushort ConOneValue = 5;
        private const ushort XferNative = 0;
        private const ushort UnitInches = 0;
        private const ushort PixelBw = 0;
        private const ushort PixelGray = 1;
        private const ushort PixelRgb = 2;
        private const ushort SizeNone = 0;
        private const ushort SizeA4 = 1;
        private const ushort SizeUsLetter = 3;
        private const ushort SizeUsLegal = 4;
        /// <summary>
        /// DG_CONTROL | DG_IMAGE (1 | 2). The three Df flags mark TWAIN 2 support by the DSM, the
        /// application and the source respectively.
        /// </summary>
        private const uint DgControlAndImage = 3;
        private const uint DfDsm2 = 0x10000000;
        private const uint DfApp2 = 0x20000000;
        private const uint DfDs2 = 0x40000000;

        // TWAIN states
        private const int StateDsmLoaded = 2;
        private const int StateDsmOpen = 3;
        private const int StateSourceOpen = 4;
        private const int StateEnabled = 5;
        private const int StateXferReady = 6;
        private const int StateTransferring = 7;

        private readonly IntPtr _hwnd;
        private readonly ApplicationContext _ctx;
        /// <summary>
        /// Captured in the constructor, so the session must be constructed on the thread that runs
        /// its message loop.
        /// </summary>
        private readonly Thread _thread;   // the STA thread the session lives on
        /// <summary>
        /// The six buffers below are allocated in OpenDsm and freed together in Finish. The DSM and
        /// source receive their addresses, so they stay fixed for the whole session.
        /// </summary>
        private IntPtr _app;            // TW_IDENTITY (ours)
        private IntPtr _src;            // TW_IDENTITY (the source)
        private IntPtr _hwndBuf;        // 1 x HWND
        private IntPtr _ui;             // TW_USERINTERFACE
        private IntPtr _msgBuf;         // WINMSG
        private IntPtr _evtBuf;         // TW_EVENT
        private bool _showUi;
        private bool _finished;
        private bool _inTransfer;
        /// <summary>
        /// Set by Tick. TransferAll reads it to discard pending transfers after a cancel.
        /// </summary>
        private volatile bool _cancel;
        private DateTime _enabledAt;
        private DsmEntryProc _callbackKeepAlive;   // must not be GC'd while the driver holds the pointer

        /// <summary>
        /// Set by Scan before OpenDsm. Error and Pages are read by Scan after the thread has ended.
        /// </summary>
        public ScanSettings Settings;
        public IScanSink Sink;
        public int Pages;
        public ScanException Error;

        private int _state = 1;   // TWAIN state: 3 DSM open, 4 source open, 5 enabled, 6 xfer ready, 7 transferring

        // Liveness instrumentation. Every TWAIN call records itself here so a
        // watchdog on the calling thread can report when the driver stops
        // returning.
        private volatile bool _inCall;
        /// <summary>
        /// Written by Call on the STA thread and read by the watchdog on the caller's thread.
        /// Interlocked keeps the 64-bit value whole on 32-bit processes.
        /// </summary>
        private long _callStartTicks;
        public int NoImageTimeoutSec = 240;
        public volatile bool WatchCall = true;
        public volatile string CurrentCall = "";
        public bool InCall { get { return _inCall; } }
        /// <summary>
        /// Ticks are 100 ns units, so dividing by 1e7 gives seconds. For example, a difference of
        /// 1,505,000,000 ticks is 150.5 s. The value only means something while InCall is true,
        /// which Run checks first.
        /// </summary>
        public double CallSeconds { get { return (DateTime.UtcNow.Ticks - Interlocked.Read(ref _callStartTicks)) / 1e7; } }

        public TwainSession(IntPtr hwnd, ApplicationContext ctx)
        {
            _hwnd = hwnd;
            _ctx = ctx;
            _thread = Thread.CurrentThread;
        }

        // --- DSM entry wrapper with triplet logging ---
        private ushort Call(IntPtr dest, uint dg, ushort dat, ushort msg, IntPtr data,
                            bool log = true, bool watch = true)
        {
            // The call name, the watch flag and the start time are recorded before entering the
            // DSM, so the watchdog sees them during the call. _inCall is cleared in finally even
            // if the entry point throws.
            string what = Tw.Triplet(dg, dat, msg);
            CurrentCall = what;
            WatchCall = watch;
            Interlocked.Exchange(ref _callStartTicks, DateTime.UtcNow.Ticks);
            _inCall = true;
            var sw = Stopwatch.StartNew();
            ushort rc;
            try { rc = Dsm.Entry(_app, dest, dg, dat, msg, data); }
            finally { _inCall = false; }
            // Callers pass log false for capability calls, which log their own result line, and
            // for message processing, which would otherwise log every window message. On Failure
            // or CheckStatus the condition code is fetched with a separate, unrecorded status
            // call.
            if (log)
            {
                string extra = (rc == RcFailure || rc == RcCheckStatus)
                               ? " " + Tw.Cc(Status(dest)) : "";
                Log.D("twain", what + " -> " + Tw.Rc(rc) + extra
                               + " (" + sw.ElapsedMilliseconds + " ms, state " + _state + ")");
            }
            return rc;
        }

        /// <summary>
        /// Returns the condition code of the last failing call. A zero dest asks the DSM; _src asks
        /// the source. The status call's own return code is ignored, and the zero-initialised
        /// structure is read back regardless.
        /// </summary>
        private ushort Status(IntPtr dest)
        {
            var p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_STATUS)));
            try
            {
                Marshal.StructureToPtr(new TW_STATUS(), p, false);
                Dsm.Entry(_app, dest, DgControl, DatStatus, MsgGet, p);
                return ((TW_STATUS)Marshal.PtrToStructure(p, typeof(TW_STATUS))).ConditionCode;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // --- open / close ---
        public void OpenDsm()
        {
            // The DSM fills in Id on MSG_OPENDSM, and the result is read back as agreed below.
            // With a newer DSM the app claims protocol 2.4 with the DF_APP2 flag; otherwise it
            // claims 1.9 without it.
            var id = new TW_IDENTITY
            {
                Id = 0,
                Version = new TW_VERSION { MajorNum = 0, MinorNum = 1, Language = 13, Country = 1, Info = "BELSAVEL Scan " + Log.AppVersion },
                ProtocolMajor = Dsm.IsNew ? (ushort)2 : (ushort)1,
                ProtocolMinor = Dsm.IsNew ? (ushort)4 : (ushort)9,
                SupportedGroups = DgControlAndImage | (Dsm.IsNew ? DfApp2 : 0u),
                Manufacturer  = "IT Soldedex",
                ProductFamily = "BELSAVEL Scan",
                ProductName   = "BELSAVEL Scan"
            };
            _app = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_IDENTITY)));
            Marshal.StructureToPtr(id, _app, false);
            // Reserved here but filled only by OpenSource.
            _src = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_IDENTITY)));
            _hwndBuf = Marshal.AllocHGlobal(IntPtr.Size);
            // DAT_PARENT takes a pointer to the HWND, not the HWND itself.
            Marshal.WriteIntPtr(_hwndBuf, _hwnd);
            _msgBuf  = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINMSG)));
            _evtBuf  = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_EVENT)));
            _ui      = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_USERINTERFACE)));

            // A zero destination addresses the DSM rather than a source.
            ushort rc = Call(IntPtr.Zero, DgControl, DatParent, MsgOpenDsm, _hwndBuf);
            if (rc != RcSuccess) throw new ScanException(ScanErrorKind.Failed, "MSG_OPENDSM failed: " + Tw.Rc(rc));
            _state = StateDsmOpen;
            var agreed = (TW_IDENTITY)Marshal.PtrToStructure(_app, typeof(TW_IDENTITY));
            Log.I("twain", "DSM open, app id " + agreed.Id + ((agreed.SupportedGroups & DfDsm2) != 0 ? ", TWAIN 2 DSM" : ""));
        }

        /// <summary>
        /// One buffer serves the whole walk: MSG_GETFIRST, then MSG_GETNEXT until any non-success
        /// code. Each identity is copied out before the next call overwrites the buffer. If the
        /// first call fails, the list is empty.
        /// </summary>
        public List<TW_IDENTITY> EnumSources()
        {
            var list = new List<TW_IDENTITY>();
            var buf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_IDENTITY)));
            try
            {
                Marshal.StructureToPtr(new TW_IDENTITY(), buf, false);
                ushort rc = Call(IntPtr.Zero, DgControl, DatIdentity, MsgGetFirst, buf);
                while (rc == RcSuccess)
                {
                    var id = (TW_IDENTITY)Marshal.PtrToStructure(buf, typeof(TW_IDENTITY));
                    Log.I("twain", "source: " + id);
                    list.Add(id);
                    rc = Call(IntPtr.Zero, DgControl, DatIdentity, MsgGetNext, buf);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return list;
        }

        public void OpenSource(TW_IDENTITY id)
        {
            // The identity as enumerated is written into the session's source buffer; MSG_OPENDS
            // then completes it, and it is read back as full.
            Marshal.StructureToPtr(id, _src, false);
            ushort rc = Call(IntPtr.Zero, DgControl, DatIdentity, MsgOpenDs, _src);
            if (rc != RcSuccess)
            {
                // The condition code is taken from the DSM, since no source is open. "Check device
                // online" maps to Offline.
                ushort cc = Status(IntPtr.Zero);
                throw new ScanException(cc == CcCheckDeviceOnline ? ScanErrorKind.Offline : ScanErrorKind.Failed,
                                        "MSG_OPENDS failed: " + Tw.Rc(rc) + " " + Tw.Cc(cc));
            }
            _state = StateSourceOpen;
            var full = (TW_IDENTITY)Marshal.PtrToStructure(_src, typeof(TW_IDENTITY));
            Log.I("twain", "source open: " + full);
            // Callbacks are registered only when both the DSM (as reported back after opening) and
            // the source advertise TWAIN 2. Otherwise events arrive only through PreFilterMessage.
            bool advertisesCallbacks = (((TW_IDENTITY)Marshal.PtrToStructure(_app, typeof(TW_IDENTITY))).SupportedGroups & DfDsm2) != 0
                                    && (full.SupportedGroups & DfDs2) != 0;

            if (advertisesCallbacks)
            {
                _callbackKeepAlive = new DsmEntryProc(OnCallback);
                var cb = new TW_CALLBACK2
                {
                    CallBackProc = Marshal.GetFunctionPointerForDelegate(_callbackKeepAlive)
                };
                // The TW_CALLBACK2 buffer is freed right after registration; the function pointer
                // inside stays usable as long as _callbackKeepAlive holds the delegate. The return
                // code is only logged, so a failed registration leaves the message-filter path in
                // charge.
                var p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_CALLBACK2)));
                Marshal.StructureToPtr(cb, p, false);
                ushort cbrc = Call(_src, DgControl, DatCallback2, MsgRegisterCallback, p);
                Marshal.FreeHGlobal(p);
                Log.I("twain", "callback registration: " + Tw.Rc(cbrc));
            }
        }

        /// <summary>
        /// DS_Entry callback for sources that notify through it. It may be
        /// invoked on any thread, so the event is handed to the STA thread.
        /// </summary>
        private ushort OnCallback(IntPtr origin, IntPtr dest, uint dg, ushort dat, ushort msg, IntPtr data)
        {
            Log.D("twain", "callback: " + Tw.EventName(msg));
            try
            {
                // BeginInvoke queues HandleEvent onto the STA thread and returns at once, so the
                // driver's thread is never blocked. If the host form cannot be found, the event is
                // dropped. Success is returned in every case.
                var c = Control.FromHandle(_hwnd);
                if (c != null)
                    c.BeginInvoke(new Action(() => HandleEvent(msg)));
            }
            catch (Exception ex) { Log.W("twain", "callback dispatch failed: " + ex.Message); }
            return RcSuccess;
        }

        // --- negotiation ---
        public void Negotiate()
        {
            var s = Settings;
            // This flag decides both how much is negotiated here and whether Enable and event
            // processing are watched for hangs.
            _showUi = s.ShowDriverUi;

            // These reads only log the source's values; nothing below depends on them.
            LogCap(CapUiControllable, "CAP_UICONTROLLABLE");
            LogCap(CapFeederLoaded,   "CAP_FEEDERLOADED");
            LogCap(CapDuplex,         "CAP_DUPLEX");

            // Native transfer is required because TransferAll only uses DAT_IMAGENATIVEXFER.
            SetCap(IcapXferMech, TyUint16, XferNative, "ICAP_XFERMECH", "NATIVE");

            if (_showUi)
            {
                // Colour, resolution and source are the driver panel's job.
                Log.I("twain", "driver dialog requested: colour, resolution and source are chosen in the driver's own window");
                // With the dialog, only the progress indicators are set and the remaining settings
                // are left to the driver.
                SetCap(CapIndicators, TyBool, 1, "CAP_INDICATORS", "true");
                return;
            }

            ushort pix = s.Color == ColorMode.Color ? PixelRgb
                       : s.Color == ColorMode.Gray  ? PixelGray
                       : PixelBw;
            SetCap(IcapUnits, TyUint16, UnitInches, "ICAP_UNITS", "INCHES");
            // Only a rejected B&W request retries as gray. A rejected Color or Gray request is
            // just logged, and negotiation continues.
            if (!SetCap(IcapPixelType, TyUint16, pix, "ICAP_PIXELTYPE", s.Color.ToString())
                && pix == PixelBw)
            {
                // Drivers without a B&W mode deliver gray instead.
                SetCap(IcapPixelType, TyUint16, PixelGray, "ICAP_PIXELTYPE", "Gray (fallback, thresholded here)");
            }
            SetCap(IcapXResolution, TyFix32, Tw.ToFix32(s.Dpi), "ICAP_XRESOLUTION", s.Dpi.ToString());
            SetCap(IcapYResolution, TyFix32, Tw.ToFix32(s.Dpi), "ICAP_YRESOLUTION", s.Dpi.ToString());
            // Every source other than Glass enables the feeder, including Duplex, which
            // additionally enables duplex below.
            bool feeder = s.Source != PaperSource.Glass;
            SetCap(CapFeederEnabled, TyBool, feeder ? 1u : 0u, "CAP_FEEDERENABLED", feeder.ToString());
            if (feeder) SetCap(CapAutoFeed, TyBool, 1, "CAP_AUTOFEED", "true");
            SetCap(CapDuplexEnabled, TyBool, s.Source == PaperSource.Duplex ? 1u : 0u,
                   "CAP_DUPLEXENABLED", (s.Source == PaperSource.Duplex).ToString());
            // Max maps to TWSS_NONE; any paper size not listed falls back to A4.
            ushort paper = s.Paper == PaperSize.Letter ? SizeUsLetter
                         : s.Paper == PaperSize.Legal ? SizeUsLegal
                         : s.Paper == PaperSize.Max ? SizeNone
                         : SizeA4;
            SetCap(IcapSupportedSizes, TyUint16, paper, "ICAP_SUPPORTEDSIZES", s.Paper.ToString());
            // 0xFFFF written into an Int16 container reads as -1, which asks the source for all
            // available pages.
            SetCap(CapXferCount, TyInt16, 0xFFFFu, "CAP_XFERCOUNT", "-1 (all)");
            // Session 0 is the non-interactive services session, so progress windows are turned
            // off there even when allowed.
            bool progress = s.AllowProgressUi && Process.GetCurrentProcess().SessionId != 0;
            SetCap(CapIndicators, TyBool, progress ? 1u : 0u, "CAP_INDICATORS", progress.ToString());
        }

        /// <summary>Sets a capability as a TW_ONEVALUE container.</summary>
        private bool SetCap(ushort cap, ushort type, uint value, string name, string shown)
        {
            // The container goes in moveable global memory because TW_CAPABILITY carries a handle,
            // not a pointer. It is locked only while being written, and both allocations are freed
            // in finally once the call returns.
            IntPtr h = Native.GlobalAlloc(Native.GMEM_MOVEABLE | Native.GMEM_ZEROINIT, (UIntPtr)(uint)Marshal.SizeOf(typeof(TW_ONEVALUE)));
            IntPtr p = Native.GlobalLock(h);
            Marshal.StructureToPtr(new TW_ONEVALUE { ItemType = type, Item = value }, p, false);
            Native.GlobalUnlock(h);
            IntPtr cp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_CAPABILITY)));
            Marshal.StructureToPtr(new TW_CAPABILITY { Cap = cap, ConType = ConOneValue, hContainer = h }, cp, false);
            try
            {
                ushort rc = Call(_src, DgControl, DatCapability, MsgSet, cp, false);
                string v;
                switch (rc)
                {
                    case RcSuccess: v = "ok"; break;
                    case RcCheckStatus: v = "accepted with changes (CHECKSTATUS)"; break;
                    default: v = Tw.Rc(rc) + " " + Tw.Cc(Status(_src)); break;
                }
                Log.I("twain", "set " + name + " = " + shown + " -> " + v);
                // CheckStatus means the source took a different value than requested; this still
                // counts as accepted.
                return rc == RcSuccess || rc == RcCheckStatus;
            }
            finally { Native.GlobalFree(h); Marshal.FreeHGlobal(cp); }
        }

        private void LogCap(ushort cap, string name)
        {
            var cp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_CAPABILITY)));
            try
            {
                Marshal.StructureToPtr(new TW_CAPABILITY { Cap = cap }, cp, false);
                // On success the source allocates the container. This method reads it, unlocks it
                // and frees it; on failure there is nothing to free.
                ushort rc = Call(_src, DgControl, DatCapability, MsgGet, cp, false);
                var c = (TW_CAPABILITY)Marshal.PtrToStructure(cp, typeof(TW_CAPABILITY));
                if (rc != RcSuccess || c.hContainer == IntPtr.Zero)
                {
                    Log.D("twain", name + ": " + Tw.Rc(rc) + " " + Tw.Cc(Status(_src)));
                    return;
                }
                IntPtr p = Native.GlobalLock(c.hContainer);
                string v;
                // Only single-value containers are decoded; other container types log just their
                // type number.
                if (c.ConType == ConOneValue)
                {
                    var ov = (TW_ONEVALUE)Marshal.PtrToStructure(p, typeof(TW_ONEVALUE));
                    v = ov.Item.ToString();
                }
                else v = "(container type " + c.ConType + ")";
                Native.GlobalUnlock(c.hContainer);
                Native.GlobalFree(c.hContainer);
                Log.I("twain", name + " = " + v);
            }
            finally { Marshal.FreeHGlobal(cp); }
        }

        // --- enable ---
        public void Enable()
        {
            // The dialog is modeless and parented to the host form, so it runs on this thread's
            // message loop.
            Marshal.StructureToPtr(new TW_USERINTERFACE { ShowUI = (ushort)(_showUi ? 1 : 0), ModalUI = 0, hParent = _hwnd }, _ui, false);
            ushort rc = Call(_src, DgControl, DatUserInterface, MsgEnableDs, _ui,
                             true, !_showUi);   // with the dialog the source legitimately sits here until the user acts - not a hang
            if (rc == RcCheckStatus)
                Log.W("twain", "source could not honour ShowUI=" + _showUi + " and enabled anyway");
            else if (rc != RcSuccess)
            {
                ushort cc = Status(_src);
                ScanErrorKind kind = ScanErrorKind.Failed;
                // Condition codes are mapped to specific kinds; any other failure is Failed.
                if (cc == CcNoMedia) kind = ScanErrorKind.FeederEmpty;
                else if (cc == CcCheckDeviceOnline) kind = ScanErrorKind.Offline;
                else if (cc == CcPaperJam) kind = ScanErrorKind.PaperJam;
                throw new ScanException(kind, "MSG_ENABLEDS failed: " + Tw.Rc(rc) + " " + Tw.Cc(cc));
            }
            _state = StateEnabled;
            // Starts the clock for Tick's no-image timeout.
            _enabledAt = DateTime.UtcNow;
            Sink?.OnPhase(ScanPhase.Scanning, 1, 0);
            Log.I("twain", "source enabled (" + (_showUi ? "driver dialog" : "no dialog")
                  + "); waiting for MSG_XFERREADY");
        }

        // --- message pump integration ---
        /// <summary>
        /// Called for every Windows message that WinForms dispatches on this
        /// thread. TWAIN is offered the message first and it is swallowed if
        /// the source claims it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (Thread.CurrentThread != _thread) return false;   // Mono calls every thread's message filters from every thread's loop
            // Messages are offered to the source only while it is enabled and the session is open.
            // They are not offered during TransferAll, so no event processing or second transfer
            // starts inside it.
            if (_state < StateEnabled || _finished || _inTransfer) return false;
            Marshal.StructureToPtr(new WINMSG
            {
                hwnd = m.HWnd, message = (uint)m.Msg, wParam = m.WParam, lParam = m.LParam
            }, _msgBuf, false);
            Marshal.StructureToPtr(new TW_EVENT { pEvent = _msgBuf, TWMessage = MsgNull }, _evtBuf, false);
            // Any result other than DSEVENT means the message is not the source's, and returning
            // false lets WinForms dispatch it normally.
            if (Call(_src, DgControl, DatEvent, MsgProcessEvent, _evtBuf, false, !_showUi) != RcDsEvent)
                return false;
            var ev = (TW_EVENT)Marshal.PtrToStructure(_evtBuf, typeof(TW_EVENT));
            // A source event may carry MSG_NULL; the message is still swallowed, but nothing is
            // handled.
            if (ev.TWMessage != MsgNull)
                HandleEvent(ev.TWMessage);
            return true;
        }

        private void HandleEvent(ushort msg)
        {
            // Events queued from the callback can arrive after Finish; they are ignored here.
            if (_finished) return;
            Log.I("twain", "event " + Tw.EventName(msg) + " (state " + _state + ")");
            if (msg == MsgXferReady)
            {
                // A MSG_XFERREADY that arrives while a transfer is already running, or outside
                // state 5, is ignored.
                if (_state == StateEnabled && !_inTransfer)
                    TransferAll();
                return;
            }
            if (msg != MsgCloseDsReq && msg != MsgCloseDsOk)
                return;
            // MSG_CLOSEDSREQ / MSG_CLOSEDSOK: the driver's dialog closed. If we
            // were waiting on it with nothing scanned, that is a cancel.
            if (Pages == 0 && Error == null)
                Error = new ScanException(ScanErrorKind.Canceled, "driver dialog closed without scanning");
            Finish();
        }

        // --- transfer ---
        private void TransferAll()
        {
            // One pass of the loop handles one image: state 6 for ready, 7 during the native
            // transfer, then back to 6 or 5 depending on the pending count.
            _inTransfer = true;
            _state = StateXferReady;
            try
            {
                short remaining;
                do
                {
                    Sink?.OnPhase(Pages == 0 ? ScanPhase.Scanning : ScanPhase.WaitingForNextPage, Pages + 1, 0);
                    LogImageInfo();

                    // The handle slot is zeroed first, so a failed transfer reads back zero and
                    // skips the page branch.
                    IntPtr hp = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(hp, IntPtr.Zero);
                    _state = StateTransferring;
                    ushort rc = Call(_src, DgImage, DatImageNativeXfer, MsgGet, hp);
                    IntPtr hDib = Marshal.ReadIntPtr(hp);
                    Marshal.FreeHGlobal(hp);
                    ushort cc = 0;
                    // Only XFERDONE with a non-zero handle counts as a page. The application owns
                    // that DIB and frees it in finally even if conversion or the sink throws.
                    // Pages rises only after OnPage returns.
                    if (rc == RcXferDone && hDib != IntPtr.Zero)
                    {
                        try
                        {
                            float dpi;
                            using (var bmp = DibToBitmap(hDib, out dpi))
                            {
                                Log.I("twain", "page " + (Pages + 1) + ": " + bmp.Width + "x" + bmp.Height + " "
                                      + bmp.PixelFormat + " " + dpi + " dpi");
                                if (Sink != null)
                                    Sink.OnPage(Imaging.FromBitmap(bmp, Settings.Color, dpi, Settings, "TWAIN"));
                            }
                            Pages++;
                        }
                        finally { Native.GlobalFree(hDib); }
                    }
                    else if (rc == RcCancel)
                    {
                        Log.I("twain", "transfer canceled by the source/user");
                    }
                    else
                    {
                        cc = Status(_src);
                        Log.W("twain", "native transfer failed: " + Tw.Rc(rc) + " " + Tw.Cc(cc));
                    }

                    IntPtr pend = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_PENDINGXFERS)));
                    Marshal.StructureToPtr(new TW_PENDINGXFERS(), pend, false);
                    // MSG_ENDXFER follows every attempt, successful or not; it ends the transfer
                    // and reports how many remain.
                    Call(_src, DgControl, DatPendingXfers, MsgEndXfer, pend);
                    // Count is read as a signed 16-bit value, so 0xFFFF becomes -1 (unknown). For
                    // example, a three-sheet feeder reports 2, then 1, then 0, and the loop ends.
                    remaining = (short)((TW_PENDINGXFERS)Marshal.PtrToStructure(pend, typeof(TW_PENDINGXFERS))).Count;
                    Log.I("twain", "pending transfers: " + remaining + (remaining == -1 ? " (unknown, more may follow)" : ""));
                    // After a cancel or a hard failure, MSG_RESET discards the remaining
                    // transfers, and remaining is forced to 0 to leave the loop.
                    if ((_cancel || rc == RcFailure) && remaining != 0)
                    {
                        Call(_src, DgControl, DatPendingXfers, MsgReset, pend);
                        remaining = 0;
                    }
                    Marshal.FreeHGlobal(pend);
                    _state = remaining == 0 ? StateEnabled : StateXferReady;
                    // An error is recorded only when nothing was scanned, so a failure after some
                    // pages still returns those pages. A source cancel records nothing; Scan then
                    // reports Canceled or NoPages.
                    if (rc == RcFailure && Pages == 0 && Error == null)
                        Error = new ScanException(cc == CcNoMedia ? ScanErrorKind.FeederEmpty
                                                  : cc == CcPaperJam ? ScanErrorKind.PaperJam
                                                  : ScanErrorKind.Failed,
                                                  "native transfer failed: " + Tw.Cc(cc));
                }
                while (remaining != 0);
            }
            finally { _inTransfer = false; }
            // The session ends after one batch; the source is not left enabled for another
            // MSG_XFERREADY.
            Finish();
        }

        private void LogImageInfo()
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TW_IMAGEINFO)));
            try
            {
                // The array is preallocated so the marshaller has something to copy into the
                // structure. A failed query just skips the log line, since the info is diagnostic
                // only.
                Marshal.StructureToPtr(new TW_IMAGEINFO { BitsPerSample = new short[8] }, p, false);
                if (Call(_src, DgImage, DatImageInfo, MsgGet, p) != RcSuccess) return;
                var ii = (TW_IMAGEINFO)Marshal.PtrToStructure(p, typeof(TW_IMAGEINFO));
                Log.I("twain", string.Format("image info: {0}x{1} px, {2} bpp, pixel type {3}, {4:0} dpi, compression {5}",
                                             ii.ImageWidth, ii.ImageLength, ii.BitsPerPixel, ii.PixelType, Tw.Fix32(ii.XResolution), ii.Compression));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // --- DIB -> bitmap ---
        private static Bitmap DibToBitmap(IntPtr hDib, out float dpi)
        {
            IntPtr p = Native.GlobalLock(hDib);
            try
            {
                // Turns a packed DIB (header, palette, pixels) into an in-memory BMP file by
                // prefixing the 14-byte file header. Palette entries: biClrUsed, or 2^bits for 8
                // bpp and below when it is 0 (8 bpp gives 256 entries, 1024 bytes). BI_BITFIELDS
                // adds three 4-byte masks.
                var bih = (BITMAPINFOHEADER)Marshal.PtrToStructure(p, typeof(BITMAPINFOHEADER));
                int colors = (int)bih.biClrUsed;
                if (colors == 0 && bih.biBitCount <= 8) colors = 1 << bih.biBitCount;
                if (bih.biCompression == 3 /*BI_BITFIELDS*/) colors += 3;
                // Rows are padded to 4 bytes. For example, 2550 px at 24 bits is 61200 bits;
                // (61200 + 31) / 32 = 1913, and 1913 × 4 = 7652 bytes.
                int stride = (((int)bih.biWidth * (int)bih.biBitCount) + 31) / 32 * 4;
                // Height may be negative for top-down DIBs, hence Abs. The computed length is
                // clamped to the block's actual size when that size is known.
                int size = bih.biSizeImage != 0 ? (int)bih.biSizeImage : stride * Math.Abs(bih.biHeight);
                int len = (int)bih.biSize + colors * 4 + size;
                long total = (long)Native.GlobalSize(hDib).ToUInt64();
                if (total > 0 && len > total) len = (int)total;

                byte[] file = new byte[14 + len];
                file[0] = (byte)'B'; file[1] = (byte)'M';
                BitConverter.GetBytes(file.Length).CopyTo(file, 2);
                // Offset 2 holds the file size, and offset 10 holds the pixel-data offset: 14 +
                // header + palette. For example, 14 + 40 + 1024 = 1078 for 8-bit gray. Bytes 6 to
                // 9 stay zero from the new array.
                BitConverter.GetBytes(14 + (int)bih.biSize + colors * 4).CopyTo(file, 10);
                Marshal.Copy(p, file, 14, len);
                // Pels per meter times 0.0254 gives dots per inch. For example, 11811 × 0.0254 ≈
                // 299.999, which rounds to 300. A DIB without resolution yields 0.
                dpi = bih.biXPelsPerMeter > 0 ? (float)Math.Round(bih.biXPelsPerMeter * 0.0254) : 0;
                return new Bitmap(new System.IO.MemoryStream(file));
            }
            finally { Native.GlobalUnlock(hDib); }
        }

        // --- cancel / teardown ---
        /// <summary>Called from the cancellation poll timer, on this thread.</summary>
        public void Tick(CancellationToken ct)
        {
            // Cancellation is acted on once. It finishes at once only in state 5 with no transfer
            // running; during a transfer, _cancel makes TransferAll discard the pending pages
            // instead. A cancel after some pages records no error.
            if (_finished) return;
            if (ct.IsCancellationRequested && !_cancel)
            {
                _cancel = true;
                Log.I("twain", "cancel requested (state " + _state + ")");
                if (_state == StateEnabled && !_inTransfer)
                {
                    if (Pages == 0) Error = new ScanException(ScanErrorKind.Canceled, "canceled");
                    Finish();
                    return;
                }
            }
            // The no-image timeout applies only without the driver dialog and before any page.
            // With the default of 240 s, a source still silent 241 s after Enable ends with
            // DriverHang.
            if (_state == StateEnabled && !_showUi && !_inTransfer
                && Pages == 0 && NoImageTimeoutSec > 0
                && (DateTime.UtcNow - _enabledAt).TotalSeconds > NoImageTimeoutSec)
            {
                Log.E("twain", "source enabled " + NoImageTimeoutSec + " s ago but never signalled MSG_XFERREADY");
                Error = new ScanException(ScanErrorKind.DriverHang, "no MSG_XFERREADY within " + NoImageTimeoutSec + " s");
                Finish();
            }
        }

        public void Finish()
        {
            // Finish is reached from several paths (start failure, events, Tick, TransferAll), so
            // it runs only once.
            if (_finished) return;
            _finished = true;
            try
            {
                // Each step lowers _state so the next test also passes: from state 5 this
                // disables, closes the source, then closes the DSM. From state 3 only the DSM is
                // closed.
                if (_state >= StateEnabled)
                {
                    Call(_src, DgControl, DatUserInterface, MsgDisableDs, _ui);
                    _state = StateSourceOpen;
                }
                if (_state >= StateSourceOpen)
                {
                    Call(IntPtr.Zero, DgControl, DatIdentity, MsgCloseDs, _src);
                    _state = StateDsmOpen;
                }
                if (_state >= StateDsmOpen)
                {
                    Call(IntPtr.Zero, DgControl, DatParent, MsgCloseDsm, _hwndBuf);
                    _state = StateDsmLoaded;
                }
            }
            catch (Exception ex) { Log.W("twain", "close sequence: " + ex.Message); }
            finally
            {
                Log.D("twain", "session closed");
                // The buffers are freed even if the close sequence threw. PreFilterMessage returns
                // early once _finished is set, so they are not touched again. Buffers never
                // allocated are still zero, which FreeHGlobal ignores.
                foreach (var buf in new[] { _app, _src, _hwndBuf, _msgBuf, _evtBuf, _ui }) Marshal.FreeHGlobal(buf);
                _ctx.MainForm = Control.FromHandle(_hwnd) as Form;   // Mono posts WM_QUIT to this form's thread, else to the first UI thread's
                // Ends Application.Run(ctx) in Run's thread, which lets the done event fire and
                // the caller continue.
                _ctx.ExitThread();
            }
        }
    }
}
