/*
 * The main window of a desktop scanning tool. It discovers scanners, keeps named setting profiles,
 * runs scans on background tasks and collects the returned pages as selectable tiles. Those pages
 * can be rotated, reordered, removed and exported as a PDF (optionally with OCR text), as image
 * files or as an e-mail attachment. Three flags coordinate the work: _busy blocks new actions
 * while a scan, discovery or export runs; _applying silences change handlers while code fills
 * controls; _loading keeps settings from being saved until the window is shown. Log lines from any
 * thread go into a concurrent queue that a UI timer drains, and scan results reach the window only
 * through BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelmeRio.Core;
using VelmeRio.Core.Ocr;
using VelmeRio.Ui;

namespace VelmeRio
{
    /// <summary>
    /// Single window that owns every control, the scanned pages and the per-page OCR cache; all
    /// mutation of that state happens on the UI thread.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Forwards to Theme.S; every size and margin in this form goes through it rather than
        /// through WinForms auto-scaling, which is switched off in the constructor.
        /// </summary>
        static int S(int v) { return Theme.S(v); }
        private readonly ScanService _svc = new ScanService();
        /// <summary>
        /// Loaded during field initialisation, before the constructor body runs, so the constructor
        /// can read the saved language and theme before building any control.
        /// </summary>
        private readonly AppSettings _cfg = AppSettings.Load();
        /// <summary>
        /// Parallel to _tiles: tile i always shows page i. AddPage appends to both, and every edit
        /// that moves or replaces pages restores the pairing through RebuildTiles.
        /// </summary>
        private readonly List<ScannedPage> _pages = new List<ScannedPage>();
        /// <summary>
        /// Selection lives in each tile's Selected flag; Selected() turns those flags into indices
        /// into _pages.
        /// </summary>
        private readonly List<PageTile> _tiles = new List<PageTile>();
        /// <summary>
        /// The list order is both the chip order on screen and the Ctrl+1 to Ctrl+9 shortcut order.
        /// </summary>
        private readonly List<ScanProfile> _profiles = new List<ScanProfile>();
        /// <summary>
        /// Filled from any thread by the Log.Line handler and drained only by FlushLog on the UI
        /// timer, so the text box is never touched off the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<System.Tuple<LogLevel, string>> _logQueue = new ConcurrentQueue<System.Tuple<LogLevel, string>>();
        private readonly System.Windows.Forms.Timer _logTimer = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// Drives the periodic device status check; its tick handler decides whether a poll
        /// actually runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Restyle paints every control in this list with the surface colour and every control in
        /// the next list with the window background colour.
        /// </summary>
        private readonly List<Control> _onSurface = new List<Control>();   // sit on a card
        private readonly List<Control> _onBg = new List<Control>();        // paint over the window background
        private TableLayoutPanel _root; private Panel _brand; private Panel _statusBar;
        private IconButton _btnTheme, _btnLog; private Chip _chipLang; private Notice _notice;
        private Card _scanCard; private Panel _scanBody;
        private FlowLayoutPanel _profileRow, _devRow, _setLeft, _setRight; private IconButton _btnAddProfile;
        private IconButton _btnRefresh, _btnAddIp, _btnDriver, _btnScan, _btnStop;
        private ThemedCombo _cbDevice, _cbDpi, _cbPaper;
        private Badge _devBadge;
        private Chip[] _srcChips, _colChips;
        private SplitContainer _split;
        private Card _pagesCard, _logCard;          // the two halves of the lower pair
        private FlowLayoutPanel _pagesFlow; private Label _empty;
        private IconButton _btnRotL, _btnRotR, _btnUp, _btnDown, _btnRemove, _btnClear, _btnSaveImg, _btnSavePdf, _btnMail, _btnSize;
        private IconButton _btnOcr; private PdfQuality _quality;
        /// <summary>
        /// Incremented by each new size estimate; background estimate work compares its own copy
        /// with this field and stops or drops its result once they differ.
        /// </summary>
        private int _estimateVersion;
        /// <summary>
        /// Indexed by the PdfQuality value: Original, Balanced, Small.
        /// </summary>
        private readonly long?[] _sizes = new long?[3];    // Original, Balanced, Small - estimated bytes for the current pages
        private string _estimateKey = "";                  // page identities + count the cached sizes belong to
        /// <summary>
        /// _ocrReady stays false until CheckOcr posts its result; _ocrWhy holds the reason text
        /// shown in the OCR tip when it is unavailable.
        /// </summary>
        private bool _ocrReady; private string _ocrWhy = "";
        private TextBox _txtLog; private IconButton _btnVerbose, _btnCopyLog, _btnSaveLog, _btnOpenLogs, _btnClearLog;
        /// <summary>
        /// Index of the last tile clicked without Shift, used as the fixed end of a Shift range; -1
        /// means no anchor.
        /// </summary>
        private int _anchor = -1;
        /// <summary>
        /// _statusTone takes the values "ok", "review" or "blocking", which the status bar paint
        /// handler maps to a dot colour.
        /// </summary>
        private string _status = "", _statusTone = "ok";
        /// <summary>
        /// Defaults only; LoadCurrentSettings overwrites both from the saved settings before the
        /// window is shown.
        /// </summary>
        private PaperSource _source = PaperSource.Feeder;
        private ColorMode _color = ColorMode.Gray;
        /// <summary>
        /// _loading starts true and is cleared in the Shown handler, so SaveCurrent writes nothing
        /// while the constructor fills controls. _dirty marks pages not yet saved or exported and
        /// drives the close prompt.
        /// </summary>
        private bool _loading = true, _busy, _dirty, _applying;
        /// <summary>
        /// A new source is created for every scan; the Stop button, Escape and closing the window
        /// all cancel the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The profile whose chip is lit, compared by reference, so renaming it keeps it active.
        /// </summary>
        private ScanProfile _active;
        /// <summary>
        /// Placeholder tile shown while scanning; created once on first use and then only added to
        /// or removed from the flow.
        /// </summary>
        private ScanningTile _ghost;
        // Cached per ScannedPage: OCR of each page is independent of its neighbours, so a page keeps
        // its words across select/remove/reorder and across switching the "Searchable text" toggle.
        private readonly Dictionary<ScannedPage, OcrPage> _ocr = new Dictionary<ScannedPage, OcrPage>();
        /// <summary>
        /// Null when nothing is selected or the selected item is not a ScanDevice; every caller
        /// checks for that.
        /// </summary>
        ScanDevice CurrentDevice { get { return _cbDevice.SelectedItem as ScanDevice; } }

        /// <summary>Demo run: paints a fake device and three pages instead of probing the network,
        /// so the interface can be captured reproducibly. Never set outside of startup arguments.</summary>
        public bool Demo { get; set; }

        /// <summary>Demo run, scanning state: adds a <c>Scanning…</c> tile the way the Scan button does and
        /// marks a page as in progress. Only meaningful together with <see cref="Demo" />.</summary>
        public bool DemoScanning { get; set; }

        /// <summary>Three generated pages and a sample device for the demo run.</summary>
        private void AddDemoPages()
        {
            // The demo pages declare 100 DPI to match the resolution set on the bitmaps below.
            ScanSettings demo = new ScanSettings { Dpi = 100 };
            string[] labels = { "Sąskaita faktūra", "Sutartis", "Priedas" };
            for (int i = 0; i < 3; i++)
            {
                // At 100 DPI, 827 by 1169 pixels is 8.27 by 11.69 inches, the size of an A4 sheet.
                using (Bitmap bmp = new Bitmap(827, 1169))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.FillRectangle(Brushes.SeaGreen, 60, 60, 707, 70);
                        g.DrawString(labels[i], new Font("Segoe UI", 28), Brushes.Black, 60, 160);
                        // Draws 22 grey bars as fake text lines. The width is 500 plus (l*37) %
                        // 200, since * and % bind left to right: for l = 6 that is 222 % 200 = 22,
                        // giving a 522-pixel bar.
                        for (int l = 0; l < 22; l++) g.FillRectangle(Brushes.Gainsboro, 60, 250 + l * 36, 500 + l * 37 % 200, 12);
                        bmp.SetResolution(100, 100);
                        // The third page is added as grey and the first two as colour, so the demo
                        // shows both kinds of tile.
                        AddPage(Imaging.FromBitmap(bmp, i == 2 ? ColorMode.Gray : ColorMode.Color, 100f, demo, "demo"));
                    }
                }
            }
            _dirty = false;                 // a demo run must not trigger the unsaved-changes prompt on close
            ScanDevice fake = new ScanDevice { Backend = BackendKind.Escl, Id = "http://192.0.2.10:9095/eSCL", Name = "UTAX_TA P-4026iw MFP", Detail = "192.0.2.10", Location = "2 aukštas" };
            // Inserted while _applying is set, so OnDeviceChanged returns early and neither saves
            // nor polls the sample device.
            _applying = true; _cbDevice.Items.Insert(0, fake); _cbDevice.SelectedItem = fake; _applying = false;
            _devBadge.Set("ok", "check-circle", Strings.Get("badge_free")); _devBadge.Visible = true;
            // The notice carries a folder button pointing at the temp directory, as after a real
            // save.
            Say("ok", "check-circle", Strings.F("saved", "Skenavimas_2026-09-29_1300.pdf"), 0, OpenFolderButton(Path.GetTempPath()));
            if (DemoScanning)
            {
                ShowGhost(Strings.F("page_n", 4) + "…");
                // Marks the second tile as in progress and makes the same ScanBeam call
                // SetBusy(true) makes, so the status bar is shown in its scanning state.
                _tiles[1].Scanning = true; ScanBeam.Subscribe(_statusBar);
                SetStatus(Strings.F("scanning", 4), "review");
            }
        }

        public MainForm()
        {
            // Language and theme are set before BuildUi so the controls are created with the right
            // fonts and colours from the start.
            Strings.English = _cfg.Get("Lang", "") == "en";
            Theme.Set(_cfg.Get("Theme", "dark") != "light");
            Text = "BELSAVEL Scan";
            // A failure to read the executable's icon is ignored and the window keeps the default
            // icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Auto-scaling is off because all sizes already pass through S.
            Font = Theme.Font; AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(S(1180), S(860)); MinimumSize = new Size(S(960), S(640));
            // Lets OnKey see shortcuts before the focused child control does.
            KeyPreview = true;

            BuildUi();
            // Order matters: LoadCurrentSettings looks up the active profile by name in _profiles,
            // so profiles load first; ApplyTexts rebuilds the chips and tiles with localised tips,
            // and Restyle colours the finished tree.
            LoadProfiles(); LoadCurrentSettings(); LoadRememberedDevice(); ApplyTexts(); Restyle();
            // The OCR check posts its result to this window, so it starts once the handle exists.
            HandleCreated += delegate { CheckOcr(); };

            // Replays lines logged before this window existed. Each line's level is guessed from
            // the " DBG " marker so the verbose filter in FlushLog applies to them too.
            foreach (string line in Log.SessionText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                _logQueue.Enqueue(System.Tuple.Create(line.Contains(" DBG ") ? LogLevel.Debug : LogLevel.Info, line));
            // Log.Line can fire on any thread, so the handler only enqueues; FlushLog writes to
            // the text box later on the UI thread.
            Log.Line += delegate(LogLevel lvl, string line) { _logQueue.Enqueue(System.Tuple.Create(lvl, line)); };
            _logTimer.Tick += FlushLog; _logTimer.Start();
            _statusTimer.Tick += delegate
            {
                // Status is polled every 15 s, only while this window is active and nothing is
                // running; a demo run never probes its sample device.
                if (Form.ActiveForm == this && !_busy && !Demo) PollStatus();
            };
            _statusTimer.Start();

            // A second HandleCreated handler: the title bar and scrollbar styling need native
            // handles, which exist only from this point on.
            HandleCreated += delegate { Theme.TitleBar(this); Theme.Scrollbars(_txtLog); Theme.Scrollbars(_pagesFlow); };
            // Layout is restored on Shown because the splitter position depends on the real height
            // of the split container.
            Shown += async delegate
            {
                RestoreLayout();
                _loading = false;
                // A demo run stops here, so it never polls status or runs network discovery.
                if (Demo) { AddDemoPages(); return; }
                PollStatus();
                await RefreshDevices();
            };
            // Keeps the scan card's rows in place when the window width changes the wrapping.
            Resize += delegate { LayoutScanBody(); };
            FormClosing += OnClosing;
            KeyDown += OnKey;
            // Theme changes arrive through this event; the theme button only flips Theme, and the
            // repaint of this window comes from here.
            Theme.Changed += Restyle;
        }

        void BuildUi()
        {
            // Five rows: header, notice, scan card, pages and log split, status bar. Only the
            // fourth row is percent-sized, so it takes all height the auto-sized rows leave.
            _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(S(16), S(10), S(16), S(6)) };
            // Top: brand and actions. Then the notice, the scanning area, the pages and log, and the status bar.
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _onBg.Add(_root);

            // Three columns: brand on the left, a stretching empty middle, and the theme, language
            // and log buttons pinned right.
            TableLayoutPanel head = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, S(10)) };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // The brand panel has no child controls; its icon, title and version are drawn in the
            // Paint handler below.
            _brand = new Panel { Size = new Size(S(300), S(38)), Margin = new Padding(0) };
            _brand.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Icons.Draw(g, "scan", new RectangleF(0, S(7), S(24), S(24)), Theme.Accent, 2f);
                TextRenderer.DrawText(g, "BELSAVEL Scan", Theme.FontTitle, new Point(S(32), S(8)), Theme.Text, TextFormatFlags.NoPadding);
                // The title width is measured so the version text starts S(6) after the title
                // whatever the font.
                int wTitle = TextRenderer.MeasureText("BELSAVEL Scan", Theme.FontTitle).Width;
                TextRenderer.DrawText(g, Log.AppVersion + " · " + (Environment.Is64BitProcess ? "64" : "32") + "-bit", Theme.FontSmall, new Point(S(32) + wTitle + S(6), S(12)), Theme.TextFaint, TextFormatFlags.NoPadding);
            };

            // Theme, language, log
            FlowLayoutPanel help = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            _btnTheme = new IconButton("sun");
            // Flips the theme and saves it at once; the repaint happens through Theme.Changed.
            _btnTheme.Click += delegate { Theme.Set(!Theme.Dark); _cfg.Set("Theme", Theme.Dark ? "dark" : "light"); _cfg.Save(); };
            _chipLang = new Chip("LT");
            _chipLang.Height = S(32); _chipLang.Margin = new Padding(S(4), S(3), S(4), S(3));
            // Toggles the language, saves it and reapplies every text, tip and chip in the new
            // language.
            _chipLang.Click += delegate { Strings.English = !Strings.English; _cfg.Set("Lang", Strings.English ? "en" : "lt"); _cfg.Save(); ApplyTexts(); };
            _btnLog = new IconButton("journal") { Toggle = true };
            // The toggle's new Checked state decides whether the log half is shown.
            _btnLog.Click += delegate { ShowLog(_btnLog.Checked); };
            help.Controls.AddRange(new Control[] { _btnTheme, _chipLang, _btnLog });

            head.Controls.Add(_brand, 0, 0); head.Controls.Add(help, 2, 0);
            _onBg.AddRange(new Control[] { head, help, _brand });

            // Notice strip
            _notice = new Notice { Dock = DockStyle.Fill };

            // Scanning settings - always a card, always visible. Everything that decides WHAT gets scanned
            // and HOW happens here, so there is exactly one place to look; the pages below are the result.
            _scanCard = new Card("") { Dock = DockStyle.Fill };
            // Hidden until PollStatus has an answer for an eSCL device.
            _devBadge = new Badge { Visible = false };
            _scanCard.Badges.Controls.Add(_devBadge);
            _scanBody = new Panel { Dock = DockStyle.Top, Height = S(120) };     // the real height is set by LayoutScanBody below

            // Saved settings combinations. One click fills device + source + colour + DPI + page size; the
            // "+" button keeps the current block under a name.
            _profileRow = new FlowLayoutPanel { WrapContents = true, Margin = new Padding(0) };
            _btnAddProfile = new IconButton("plus") { ButtonHeight = S(30) };
            _btnAddProfile.Click += delegate { AddProfile(); };
            // The plus button must stay last in the row; RebuildProfileChips moves it back to the
            // end after adding chips.
            _profileRow.Controls.Add(_btnAddProfile);

            _devRow = new FlowLayoutPanel { WrapContents = false, Margin = new Padding(0) };
            // Items are drawn by PaintDevice, which adds a backend tag and the device's details.
            _cbDevice = new ThemedCombo { Width = S(600), ItemHeight = S(26), DropDownWidth = S(700), MaxDropDownItems = 14 };
            _cbDevice.ItemPainter = PaintDevice;
            _cbDevice.SelectedIndexChanged += delegate { OnDeviceChanged(); };
            _btnRefresh = new IconButton("refresh");
            _btnRefresh.Click += async delegate { await RefreshDevices(); };
            _btnAddIp = new IconButton("link");
            _btnAddIp.Click += delegate { AddByIp(); };
            _devRow.Controls.AddRange(new Control[] { _cbDevice, _btnRefresh, _btnAddIp });

            // Source, colour and resolution left-aligned; the scan action anchored to the right edge.
            _setLeft = new FlowLayoutPanel { WrapContents = true, Margin = new Padding(0) };
            FlowLayoutPanel setRow = _setLeft;
            // The chip index must equal the PaperSource value, because the click handler casts the
            // index straight to the enum and SetSourceChips compares the two.
            _srcChips = new[] { new Chip("", "platen"), new Chip("", "feeder"), new Chip("", "duplex") };
            for (int i = 0; i < 3; i++)
            {
                // The copy is needed because a for loop variable is shared by all iterations;
                // without it every handler would see the final value 3.
                int src = i;
                _srcChips[i].IconOnly = true; _srcChips[i].Height = S(32); _srcChips[i].Fit();
                _srcChips[i].Click += delegate { SetSource((PaperSource)src); };
            }
            // Same rule as the source chips: index 0, 1, 2 are cast to ColorMode, drawn with the
            // colour, grey and black-and-white swatches.
            _colChips = new[] { new Chip(""), new Chip(""), new Chip("") };
            _colChips[0].Swatch = delegate(Graphics g, Rectangle r) { SwatchColor(g, r); };
            _colChips[1].Swatch = delegate(Graphics g, Rectangle r) { SwatchGray(g, r); };
            _colChips[2].Swatch = delegate(Graphics g, Rectangle r) { SwatchBw(g, r); };
            for (int i = 0; i < 3; i++)
            {
                int col = i;
                _colChips[i].IconOnly = true; _colChips[i].Height = S(32); _colChips[i].Fit();
                _colChips[i].Click += delegate { SetColor((ColorMode)col); };
            }
            // Items are plain ints; Describe turns 200 into "200 DPI" for display.
            _cbDpi = new ThemedCombo { Width = S(100), Describe = delegate(object o) { return o + " DPI"; } };
            // The combo index maps directly into DpiValues; index 2 (200 DPI) is the fallback used
            // wherever a saved value is unknown.
            foreach (int d in DpiValues) _cbDpi.Items.Add(d);
            _cbDpi.SelectedIndexChanged += delegate { OnSettingsChanged(); };
            _cbPaper = new ThemedCombo { Width = S(120) };
            // The index is cast to PaperSize in CurrentSettings, so the order must match that
            // enum. The empty fourth item is filled with the localised "paper_max" text by
            // ApplyTexts.
            _cbPaper.Items.AddRange(new object[] { "A4", "Letter", "Legal", "" });     // descriptions below
            _cbPaper.SelectedIndexChanged += delegate { OnSettingsChanged(); };
            _btnDriver = new IconButton("settings") { Toggle = true };
            // Clicking only re-saves; the toggle's state is read when the scan settings are built.
            _btnDriver.Click += delegate { OnSettingsChanged(); };
            setRow.Controls.AddRange(_srcChips); setRow.Controls.Add(Gap());
            setRow.Controls.AddRange(_colChips); setRow.Controls.Add(Gap());
            setRow.Controls.AddRange(new Control[] { _cbDpi, _cbPaper, _btnDriver });

            _setRight = new FlowLayoutPanel { WrapContents = false, Margin = new Padding(0) };
            FlowLayoutPanel actBar = _setRight;
            _btnScan = new IconButton("scan") { Primary = true, ButtonHeight = S(38) };
            _btnScan.Click += delegate { OnScan(); };
            _btnStop = new IconButton("x") { ButtonHeight = S(38), Enabled = false };
            // Requests cancellation and disables itself; the scan actually ends when the backend
            // notices the token.
            _btnStop.Click += delegate { if (_cts != null) _cts.Cancel(); _btnStop.Enabled = false; };
            actBar.Controls.AddRange(new Control[] { _btnScan, _btnStop });

            // The four rows are placed by LayoutScanBody with SetBounds, not by docking.
            _scanBody.Controls.AddRange(new Control[] { _profileRow, _devRow, setRow, actBar });
            _scanCard.Body.Controls.Add(_scanBody);
            // Placing the two halves needs the card to know its own width
            _scanCard.Body.SizeChanged += delegate { LayoutScanBody(); };
            _onSurface.AddRange(new Control[] { _scanBody, _profileRow, _devRow, setRow, actBar });

            // Pages (left)
            _pagesCard = new Card("") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Each Act call creates a button in the card's action strip with its click handler
            // already wired.
            _btnRotL = Act(_pagesCard, "rotate-ccw", delegate { RotateSelected(-90); });
            _btnRotR = Act(_pagesCard, "rotate-cw", delegate { RotateSelected(90); });
            _btnUp = Act(_pagesCard, "arrow-up", delegate { MoveSelected(-1); });
            _btnDown = Act(_pagesCard, "arrow-down", delegate { MoveSelected(1); });
            _btnRemove = Act(_pagesCard, "x", delegate { RemoveSelected(); });
            // Passing true makes ClearPages ask for confirmation first.
            _btnClear = Act(_pagesCard, "trash", delegate { ClearPages(true); });
            _pagesCard.Actions.Controls.Add(Gap());
            _btnSaveImg = Act(_pagesCard, "image", delegate { SaveImages(); });
            _btnMail = Act(_pagesCard, "mail", delegate { SendEmail(); });
            // If OCR is not available the toggle is forced back off and the reason is shown;
            // otherwise the new state is saved.
            _btnOcr = Act(_pagesCard, "ocr", delegate
            {
                if (!_ocrReady) { _btnOcr.Checked = false; Say("review", "alert", Strings.F("tipx_ocr_off", _ocrWhy), 0); return; }
                _cfg.Set("Ocr", _btnOcr.Checked); _cfg.Save();
            });
            _btnOcr.Toggle = true;
            // Its caption is the size estimate, set later by UpdateSizeWords.
            _btnSize = new IconButton("compress", "…");
            _btnSize.Click += delegate { ShowSizeMenu(); };
            _pagesCard.Actions.Controls.Add(_btnSize);
            _btnSavePdf = new IconButton("save", "PDF") { Primary = true };
            _btnSavePdf.Click += delegate { SavePdf(); };
            _pagesCard.Actions.Controls.Add(_btnSavePdf);

            // Starts hidden; UpdatePagesUi switches between this flow and the _empty label
            // depending on pages and the ghost tile.
            _pagesFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(S(6)), Visible = false };
            // A left click on empty space in the flow clears the whole selection, since
            // SelectOnly(-1) matches no tile.
            _pagesFlow.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) SelectOnly(-1); };
            _empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Font };
            _pagesFlow.HandleCreated += delegate { Theme.Scrollbars(_pagesFlow); };
            _pagesCard.Body.Padding = new Padding(S(4), S(4), S(4), S(4));
            _pagesCard.Body.Controls.Add(_pagesFlow); _pagesCard.Body.Controls.Add(_empty);

            // Log
            _logCard = new Card("") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // FlushLog reads this toggle as it dequeues, so the change affects only lines logged
            // after it.
            _btnVerbose = Act(_logCard, "eye", delegate { _cfg.Set("Verbose", _btnVerbose.Checked); });
            _btnVerbose.Toggle = true;
            // Copies the whole session text from Log, not just what the text box currently holds.
            _btnCopyLog = Act(_logCard, "copy", delegate { Clipboard.SetText(Log.SessionText()); Say("ok", "check-circle", Strings.Get("copied"), 5); });
            _btnSaveLog = Act(_logCard, "save", delegate { SaveLog(); });
            _btnOpenLogs = Act(_logCard, "folder", delegate { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Log.Directory + "\""); } catch { } });
            // Clears only the text box; Log.SessionText and the saved log are not affected.
            _btnClearLog = Act(_logCard, "x", delegate { _txtLog.Clear(); });
            _txtLog = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, BorderStyle = BorderStyle.None, Font = Theme.FontMono
            };
            _txtLog.HandleCreated += delegate { Theme.Scrollbars(_txtLog); };
            _logCard.Body.Padding = new Padding(S(12), S(8), S(4), S(4));
            _logCard.Body.Controls.Add(_txtLog);

            // Horizontal orientation stacks the pages above the log. With Panel2 fixed, resizing
            // the window changes only the pages half.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = S(12),
                FixedPanel = FixedPanel.Panel2, Margin = new Padding(0)
            };
            _split.Panel1.Controls.Add(_pagesCard);
            _split.Panel2.Controls.Add(_logCard);
            _onBg.AddRange(new Control[] { _split, _split.Panel1, _split.Panel2 });

            // Status bar (at the very bottom, outside the split)
            _statusBar = new Panel { Dock = DockStyle.Fill, Height = S(26), Margin = new Padding(0, S(6), 0, 0) };
            _statusBar.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Maps the tone string to a colour; any value other than "review" or "blocking" is
                // drawn as ok.
                Color tone = _statusTone == "review" ? Theme.Review : (_statusTone == "blocking" ? Theme.Blocking : Theme.Ok);
                // While busy a spinner replaces the coloured dot.
                if (_busy) ScanBeam.Spinner(g, new RectangleF(S(1), _statusBar.Height / 2f - S(5), S(10), S(10)), Theme.Accent);
                else using (SolidBrush b = new SolidBrush(tone)) g.FillEllipse(b, S(2), _statusBar.Height / 2 - S(4), S(8), S(8));
                TextRenderer.DrawText(g, _status, Theme.FontSmall, new Rectangle(S(16), 0, _statusBar.Width - S(16), _statusBar.Height),
                    Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            _onBg.Add(_statusBar);

            // Adding in row order builds the layout described for the rows above.
            _root.Controls.Add(head, 0, 0); _root.Controls.Add(_notice, 0, 1);
            _root.Controls.Add(_scanCard, 0, 2);
            _root.Controls.Add(_split, 0, 3);            // pages grow, log never goes below its own height
            _root.Controls.Add(_statusBar, 0, 4);
            Controls.Add(_root);
        }

        /// <summary>
        /// Fixed-size spacer between groups in a flow row.
        /// </summary>
        static Control Gap() { return new Panel { Width = S(14), Height = S(8), Margin = new Padding(0) }; }

        /// <summary>
        /// Creates an icon button, wires its handler and adds it to the card's action strip.
        /// </summary>
        static IconButton Act(Card c, string icon, EventHandler click)
        {
            IconButton b = new IconButton(icon); b.Click += click; c.Actions.Controls.Add(b); return b;
        }

        /// <summary>Stacks the profile, device and settings rows and sizes the scan body to fit them.</summary>
        void LayoutScanBody()
        {
            // Resize events can arrive before BuildUi has created the body.
            if (_scanBody == null) return;
            // The usable width is the body's client width minus its horizontal padding.
            int width = _scanCard.Body.ClientSize.Width - _scanCard.Body.Padding.Horizontal;
            if (width <= S(100)) return;                    // not laid out yet
            int y = 0, gap = S(6);

            // The profile row wraps, so its height is asked for at the given width and grows with
            // the number of chips.
            Size pp = _profileRow.GetPreferredSize(new Size(width, 0));
            _profileRow.SetBounds(0, y, width, pp.Height); y += pp.Height + gap;

            Size pd = _devRow.GetPreferredSize(new Size(width, 0));
            // The device row does not wrap; its width is capped at the available width.
            _devRow.SetBounds(0, y, Math.Min(width, pd.Width), pd.Height); y += pd.Height + gap;

            // One line anchors the scan action; the combos take what is left, in as few lines as their width needs.
            Size rightPref = _setRight.GetPreferredSize(Size.Empty);
            // The action buttons get their preferred width, and the settings row gets the rest
            // minus S(12), but never less than S(200). For example, with width 900 and actions 200
            // wide, the settings row gets 900 - 200 - 12 = 688.
            int leftWidth = Math.Max(S(200), width - rightPref.Width - S(12));
            Size leftPref = _setLeft.GetPreferredSize(new Size(leftWidth, 0));
            // The row height is the taller of the two halves.
            int rowH = Math.Max(leftPref.Height, rightPref.Height);
            _setLeft.SetBounds(0, y, leftWidth, leftPref.Height);
            // Vertically centres the actions: a row 70 high with 38-high buttons puts them 16
            // below the row's top.
            _setRight.SetBounds(width - rightPref.Width, y + (rowH - rightPref.Height) / 2, rightPref.Width, rightPref.Height);
            y += rowH;

            // Assigns the height only when it changes, so a relayout that moves nothing causes no
            // resize.
            if (_scanBody.Height != y) _scanBody.Height = y;
            // The card's outer height has to follow the body's new height.
            FitScanCard();
        }

        void FitScanCard()
        {
            if (_scanCard == null || _scanBody == null) return;
            // Card height = header + body padding + scan body + card padding + S(2).
            int want = _scanCard.HeadHeight + _scanCard.Body.Padding.Vertical + _scanBody.Height + _scanCard.Padding.Vertical + S(2);
            // Differences of one unit are ignored so rounding does not cause endless small
            // resizes.
            if (Math.Abs(_scanCard.Height - want) > 1) _scanCard.Height = want;
        }

        void Restyle()
        {
            BackColor = Theme.Bg;
            // The two lists gathered in BuildUi decide which colour each container gets.
            foreach (Control c in _onBg) c.BackColor = Theme.Bg;
            foreach (Control c in _onSurface) c.BackColor = Theme.Surface;
            // The tile flow and the empty prompt share the sunken fill of the card body.
            _pagesFlow.BackColor = _empty.BackColor = Theme.Over(Theme.Sunk, Theme.Surface);
            _empty.ForeColor = Theme.TextFaint;
            _txtLog.BackColor = Theme.Over(Theme.Sunk, Theme.Surface);
            _txtLog.ForeColor = Theme.TextMuted;
            // The icon shows the theme a click switches to, not the current one.
            _btnTheme.Icon = Theme.Dark ? "sun" : "moon";
            Tips.Set(_btnTheme, Strings.Get(Theme.Dark ? "tip_theme_light" : "tip_theme_dark"), Strings.Get("tipx_theme"));
            Theme.TitleBar(this); Theme.Scrollbars(_txtLog); Theme.Scrollbars(_pagesFlow);
            Invalidate(true);
        }

        // ------------------------------------------------------------------ texts

        void ApplyTexts()
        {
            // The chip shows the current language code.
            _chipLang.Text = Strings.English ? "EN" : "LT"; Tips.Set(_chipLang, Strings.Get("tip_lang"), Strings.Get("tipx_lang"));
            Tips.Set(_btnTheme, Strings.Get(Theme.Dark ? "tip_theme_light" : "tip_theme_dark"), Strings.Get("tipx_theme"));
            Tips.Set(_btnLog, Strings.Get("tip_log"), Strings.Get("tipx_log"));
            _notice.CloseTip(Strings.Get("tip_close"));
            _scanCard.TitleLabel.Text = Strings.Get("card_scan");
            Tips.Set(_btnAddProfile, Strings.Get("tip_add_profile"), Strings.Get("tipx_add_profile"));
            Tips.Set(_cbDevice, Strings.Get("tip_device"), Strings.Get("tipx_device"));
            Tips.Set(_btnRefresh, Strings.Get("tip_refresh"), Strings.Get("tipx_refresh"));
            Tips.Set(_btnAddIp, Strings.Get("tip_add_ip"), Strings.Get("tipx_add_ip"));
            string[] srcKeys = { "glass", "feeder", "duplex" };
            for (int i = 0; i < 3; i++) Tips.Set(_srcChips[i], Strings.Get("src_" + srcKeys[i]), Strings.Get("srcx_" + srcKeys[i]));
            string[] colKeys = { "color", "gray", "bw" };
            for (int i = 0; i < 3; i++) Tips.Set(_colChips[i], Strings.Get("col_" + colKeys[i]), Strings.Get("colx_" + colKeys[i]));
            Tips.Set(_cbDpi, Strings.Get("tip_dpi"), Strings.Get("tipx_dpi"));
            Tips.Set(_cbPaper, Strings.Get("tip_paper"), Strings.Get("tipx_paper"));
            Tips.Set(_btnDriver, Strings.Get("tip_driver"), Strings.Get("tipx_driver"));
            _btnScan.Words = Strings.Get("scan"); Tips.Set(_btnScan, Strings.Get("scan"), Strings.Get("tipx_scan"));
            Tips.Set(_btnStop, Strings.Get("tip_stop"), Strings.Get("tipx_stop"));
            // The selected index is read first and put back after the item is replaced; -1 falls
            // back to index 0.
            int pi = _cbPaper.SelectedIndex;
            _cbPaper.Items[3] = Strings.Get("paper_max");
            _cbPaper.SelectedIndex = pi < 0 ? 0 : pi;

            _pagesCard.TitleLabel.Text = Strings.Get("card_pages");
            _empty.Text = Strings.Get("empty_pages");
            Tips.Set(_btnRotL, Strings.Get("tip_rotl"), Strings.Get("tipx_selected"));
            Tips.Set(_btnRotR, Strings.Get("tip_rotr"), Strings.Get("tipx_selected"));
            Tips.Set(_btnUp, Strings.Get("tip_up"), Strings.Get("tipx_one"));
            Tips.Set(_btnDown, Strings.Get("tip_down"), Strings.Get("tipx_one"));
            Tips.Set(_btnRemove, Strings.Get("tip_remove"), Strings.Get("tipx_remove"));
            Tips.Set(_btnClear, Strings.Get("tip_clear"), Strings.Get("tipx_clear"));
            Tips.Set(_btnSaveImg, Strings.Get("tip_saveimg"), Strings.Get("tipx_saveimg"));
            Tips.Set(_btnSavePdf, Strings.Get("tip_savepdf"), Strings.Get("tipx_savepdf"));
            Tips.Set(_btnMail, Strings.Get("tip_mail"), Strings.Get("tipx_mail"));
            Tips.Set(_btnSize, Strings.Get("tip_size"), Strings.Get("tipx_size") + "\n" + Strings.Get("q_" + _quality.ToString().ToLowerInvariant()));
            Tips.Set(_btnOcr, Strings.Get("tip_ocr"), _ocrReady ? Strings.Get("tipx_ocr") : Strings.F("tipx_ocr_off", _ocrWhy == "" ? "…" : _ocrWhy));
            UpdateSizeWords();
            _logCard.TitleLabel.Text = Strings.Get("card_log");
            Tips.Set(_btnVerbose, Strings.Get("tip_verbose"), Strings.Get("tipx_verbose"));
            Tips.Set(_btnCopyLog, Strings.Get("tip_copylog"), Strings.Get("tipx_copylog"));
            Tips.Set(_btnSaveLog, Strings.Get("tip_savelog"), null);
            Tips.Set(_btnOpenLogs, Strings.Get("tip_openlogs"), Log.Directory);
            Tips.Set(_btnClearLog, Strings.Get("tip_clearlog"), Strings.Get("tipx_clearlog"));

            // Chips and tiles are rebuilt because their tips hold localised text. The current
            // selection is passed in so it survives the rebuild.
            RebuildProfileChips();
            RebuildTiles(Selected());
            _cbDevice.Invalidate();
            // A running operation keeps its status text; otherwise the status resets to the
            // localised ready text.
            if (!_busy) SetStatus(Strings.Get("ready"), "ok");
            // Translated labels change widths, so the scan rows are laid out again.
            LayoutScanBody();
        }

        // ------------------------------------------------------------------ current settings (chips ⇄ memory)

        void LoadCurrentSettings()
        {
            // Clamp keeps a bad saved number inside the enum's three values 0 to 2; a saved 7
            // becomes 2.
            _source = (PaperSource)Clamp(_cfg.GetInt("Source", (int)PaperSource.Feeder), 2);
            _color = (ColorMode)Clamp(_cfg.GetInt("Color", (int)ColorMode.Gray), 2);
            int dpi = _cfg.GetInt("Dpi", 200);
            // While _applying is set, the combo change handlers return early and nothing is saved
            // half-way.
            _applying = true;
            // A saved DPI not in DpiValues, such as 250, selects index 2 (200 DPI).
            _cbDpi.SelectedIndex = Array.IndexOf(DpiValues, dpi) < 0 ? 2 : Array.IndexOf(DpiValues, dpi);
            _cbPaper.SelectedIndex = Clamp(_cfg.GetInt("Paper", 0), 3);
            _btnDriver.Checked = _cfg.GetBool("DriverUi", false);
            _btnVerbose.Checked = _cfg.GetBool("Verbose", false);
            // PdfQuality defaults to Small when nothing is saved.
            _quality = (PdfQuality)Clamp(_cfg.GetInt("PdfQuality", (int)PdfQuality.Small), 2);
            _btnOcr.Checked = _cfg.GetBool("Ocr", false);
            // When ShowLog is absent, the ShowDebug setting is used as its default.
            _btnLog.Checked = _cfg.GetBool("ShowLog", _cfg.GetBool("ShowDebug", false));
            _applying = false;
            SetSourceChips(); SetColorChips();
            // The log half is collapsed whenever the log toggle is off.
            _split.Panel2Collapsed = !_btnLog.Checked;
            // The saved profile name is looked up in the already loaded list; no match leaves
            // _active null.
            _active = _profiles.FirstOrDefault(delegate(ScanProfile p) { return p.Name == _cfg.Get("Profile", ""); });
            int w = _cfg.GetInt("Width", 0), h = _cfg.GetInt("Height", 0);
            // A saved size is used only if both sides are larger than S(700) and S(500); otherwise
            // the size from the constructor stays.
            if (w > S(700) && h > S(500)) Size = new Size(w, h);
        }

        /// <summary>Puts the saved log height back once the form has its real size.</summary>
        void RestoreLayout()
        {
            // Default log height is S(220) when none was saved.
            int logH = _cfg.GetInt("LogHeight", S(220));
            // The pages half gets the rest: split height minus splitter width minus the log
            // height, with the log at least S(120) and the pages at least S(160). Height 600,
            // splitter 12, log 220 gives 368. A value the control rejects is ignored.
            try { _split.SplitterDistance = Math.Max(S(160), _split.Height - _split.SplitterWidth - Math.Max(S(120), logH)); } catch { }
            LayoutScanBody();
        }

        /// <summary>
        /// Limits v to 0..max: Clamp(-1, 3) is 0, Clamp(5, 2) is 2.
        /// </summary>
        static int Clamp(int v, int max) { return Math.Max(0, Math.Min(max, v)); }

        void SaveCurrent()
        {
            // Nothing is written while the constructor is still filling controls from the same
            // settings.
            if (_loading) return;
            _cfg.Set("Source", (int)_source); _cfg.Set("Color", (int)_color);
            // Math.Max(0, …) turns an unselected index of -1 into the first entry.
            _cfg.Set("Dpi", DpiValues[Math.Max(0, _cbDpi.SelectedIndex)]);
            _cfg.Set("Paper", Math.Max(0, _cbPaper.SelectedIndex));
            _cfg.Set("DriverUi", _btnDriver.Checked); _cfg.Set("PdfQuality", (int)_quality);
            // The active profile is stored by name; an empty string means none.
            _cfg.Set("Profile", _active == null ? "" : _active.Name);
            // A demo run's sample device is never remembered.
            if (CurrentDevice != null && !Demo) _cfg.Set("LastDevice", DeviceRecord.Serialize(CurrentDevice));
            // One Save writes all values set above.
            _cfg.Save();
        }

        ScanSettings CurrentSettings()
        {
            return new ScanSettings
            {
                Source = _source, Color = _color, Dpi = DpiValues[Math.Max(0, _cbDpi.SelectedIndex)],
                Paper = (PaperSize)Math.Max(0, _cbPaper.SelectedIndex),
                ShowDriverUi = _btnDriver.Checked && CurrentDevice != null && CurrentDevice.Backend == BackendKind.Twain
            };
        }

        /// <summary>
        /// Changing the source or colour updates the chips and then goes through OnSettingsChanged
        /// like any other control.
        /// </summary>
        void SetSource(PaperSource s) { _source = s; SetSourceChips(); OnSettingsChanged(); }
        void SetColor(ColorMode c) { _color = c; SetColorChips(); OnSettingsChanged(); }
        /// <summary>
        /// Exactly one chip is lit: the one whose index equals the enum value.
        /// </summary>
        void SetSourceChips() { for (int i = 0; i < 3; i++) _srcChips[i].On = i == (int)_source; }
        void SetColorChips() { for (int i = 0; i < 3; i++) _colChips[i].On = i == (int)_color; }

        void OnSettingsChanged()
        {
            // Skipped while code is filling controls, so a profile or the saved settings are
            // applied whole before anything is saved.
            if (_applying) return;
            // The active chip's modified mark is recomputed before the new settings are saved.
            UpdateChipStates(); SaveCurrent();
        }

        // ------------------------------------------------------------------ profiles

        static readonly int[] DpiValues = { 100, 150, 200, 300, 400, 600 };

        void LoadProfiles()
        {
            // -1 means the ProfileCount key is absent (first run), and three default profiles are
            // created and saved. A stored count of 0 means the user deleted all profiles, so no
            // defaults come back.
            int count = _cfg.GetInt("ProfileCount", -1);
            if (count < 0)
            {
                _profiles.Add(new ScanProfile { Name = Strings.Get("def_docs"), Source = PaperSource.Feeder, Color = ColorMode.Gray, Dpi = 200 });
                _profiles.Add(new ScanProfile { Name = Strings.Get("def_duplex"), Source = PaperSource.Duplex, Color = ColorMode.Gray, Dpi = 200 });
                _profiles.Add(new ScanProfile { Name = Strings.Get("def_photo"), Source = PaperSource.Glass, Color = ColorMode.Color, Dpi = 300 });
                SaveProfiles();
            }
            else for (int i = 1; i <= count; i++)
            {
                // Keys are numbered from 1; an entry that does not parse is skipped.
                ScanProfile p = ScanProfile.Parse(_cfg.Get("Profile." + i, ""));
                if (p != null) _profiles.Add(p);
            }
        }

        void SaveProfiles()
        {
            // Writes up to the larger of the old and new counts so stale keys are blanked: going
            // from 5 profiles to 3 sets Profile.4 and Profile.5 to "".
            int oldCount = _cfg.GetInt("ProfileCount", 0);
            for (int i = 1; i <= Math.Max(oldCount, _profiles.Count); i++) _cfg.Set("Profile." + i, i <= _profiles.Count ? _profiles[i - 1].Serialize() : "");
            _cfg.Set("ProfileCount", _profiles.Count); _cfg.Save();
        }

        /// <summary>
        /// The chip icon for a profile's paper source; any value other than Duplex or Glass gets
        /// the feeder icon.
        /// </summary>
        static string SourceIcon(PaperSource s) { return s == PaperSource.Duplex ? "duplex" : (s == PaperSource.Glass ? "platen" : "feeder"); }

        string Summary(ScanProfile p)
        {
            string src = Strings.Get(p.Source == PaperSource.Glass ? "src_glass" : (p.Source == PaperSource.Duplex ? "src_duplex" : "src_feeder"));
            string col = Strings.Get(p.Color == ColorMode.Color ? "col_color" : (p.Color == ColorMode.Gray ? "col_gray" : "col_bw"));
            string pap = p.Paper == PaperSize.Max ? Strings.Get("paper_max") : p.Paper.ToString();
            // Shape of the tip text: device name (or the "any scanner" text), source, colour, DPI
            // and paper, joined by " · ".
            return (p.HasDevice ? p.DeviceName : Strings.Get("profile_any_scanner")) + " · " + src + " · " + col + " · " + p.Dpi + " DPI · " + pap;
        }

        void RebuildProfileChips()
        {
            _profileRow.SuspendLayout();
            // The chips are copied to a list first because the controls collection changes while
            // removing; each removed chip is disposed.
            foreach (Chip c in _profileRow.Controls.OfType<Chip>().ToList())
            {
                _profileRow.Controls.Remove(c);
                c.Dispose();
            }
            foreach (ScanProfile p in _profiles)
            {
                Chip chip = new Chip(p.Name, SourceIcon(p.Source)) { Tag2 = p };
                // A click only applies the profile; a double click applies it and starts a scan.
                chip.Click += delegate { ApplyProfile(p, false); };
                chip.DoubleClick += delegate { ApplyProfile(p, true); };
                chip.MouseUp += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Right) ShowProfileMenu(p, chip, e.Location);
                };
                _profileRow.Controls.Add(chip);
            }
            // Puts the plus button back at the end after the new chips.
            _profileRow.Controls.SetChildIndex(_btnAddProfile, _profileRow.Controls.Count - 1);
            _profileRow.ResumeLayout();
            UpdateChipStates();
            LayoutScanBody();          // the chip count changes how many rows the profile line needs
        }

        /// <summary>Marks the profile whose settings are on screen, flags it when the controls no longer
        /// match it, and refreshes the tip of every chip.</summary>
        void UpdateChipStates()
        {
            ScanSettings cur = CurrentSettings();
            ScanDevice dev = CurrentDevice;
            int n = 0;
            // n counts chips in profile order, so chip n matches the Ctrl+n shortcut; the tip
            // shows the number only for the first nine.
            foreach (Chip c in _profileRow.Controls.OfType<Chip>())
            {
                ScanProfile p = (ScanProfile)c.Tag2;
                n++;
                // Reference equality, so two profiles with equal settings never both light up.
                bool on = ReferenceEquals(p, _active);
                c.On = on;
                // The modified mark appears only on the active chip, when the current controls or
                // device no longer match it.
                c.Modified = on && !p.Matches(cur, dev);
                Tips.Set(c, p.Name, Summary(p) + "\n" + (c.Modified ? Strings.Get("profile_modified") + "\n" : "")
                    + (n <= 9 ? Strings.F("profile_hint", n) : Strings.F("profile_hint", "-")));
            }
        }

        /// <summary>
        /// Loads a profile into the settings controls; with <paramref name="scanNow" /> (a double click on
        /// its chip) it also starts a scan. A remembered device that is not in the list is added as a stub.
        /// </summary>
        void ApplyProfile(ScanProfile p, bool scanNow = false)
        {
            // Profiles cannot be switched while a scan, discovery or export is running.
            if (_busy) return;

            // The profile's device replaces the selection only together with the other settings, while
            // "applying" so nothing gets saved half-way. The chip is selected last, as everything it
            // describes is in place.
            _applying = true;
            if (p.HasDevice)
            {
                List<ScanDevice> all = _cbDevice.Items.OfType<ScanDevice>().ToList();
                // Looks for the profile's device first by Key and then by Id.
                ScanDevice dev = all.FirstOrDefault(delegate(ScanDevice x) { return x.Key == p.DeviceKey; })
                    ?? all.FirstOrDefault(delegate(ScanDevice x) { return x.Id == p.DeviceId; });
                if (dev == null)
                {
                    // The device isn't visible - asleep or unplugged. Show the remembered one as missing
                    // rather than silently substituting another scanner.
                    dev = p.DeviceStub();
                    // The stub is added to the combo so the profile's device is selected rather
                    // than another scanner.
                    _cbDevice.Items.Add(dev);
                }
                // This selection change happens while _applying is set, so OnDeviceChanged does
                // nothing and the device-dependent state is updated explicitly further down.
                _cbDevice.SelectedItem = dev;
            }
            // else: a profile without a device leaves the current selection alone
            _source = p.Source; SetSourceChips();
            _color = p.Color; SetColorChips();
            // A profile DPI not in DpiValues selects index 2 (200 DPI).
            _cbDpi.SelectedIndex = Array.IndexOf(DpiValues, p.Dpi) < 0 ? 2 : Array.IndexOf(DpiValues, p.Dpi);
            _cbPaper.SelectedIndex = (int)p.Paper;
            _btnDriver.Checked = p.DriverUi;
            _applying = false;
            // The chip is marked active only after all controls hold its values, so
            // UpdateChipStates called by OnSettingsChanged finds no difference.
            _active = p;
            UpdateDeviceDependent();
            OnSettingsChanged();
            // A double click goes on to scan with the settings just applied.
            if (scanNow) OnScan();
        }

        void AddProfile()
        {
            ScanSettings cur = CurrentSettings();
            // Suggested name: localised source, a comma, the localised colour in lower case, a
            // space and the DPI.
            string suggest = Strings.Get(cur.Source == PaperSource.Glass ? "src_glass" : (cur.Source == PaperSource.Duplex ? "src_duplex" : "src_feeder"))
                + ", " + Strings.Get(cur.Color == ColorMode.Color ? "col_color" : (cur.Color == ColorMode.Gray ? "col_gray" : "col_bw")).ToLowerInvariant()
                + " " + cur.Dpi;
            string name = Dialogs.Ask(this, Strings.Get("tip_add_profile"), Strings.Get("profile_name"), suggest, Strings.Get("w_save"), "save", Strings.Get("w_cancel"));
            if (string.IsNullOrWhiteSpace(name)) return;
            // An existing profile with the same name, compared ignoring case, is overwritten
            // instead of adding a duplicate.
            ScanProfile p = _profiles.FirstOrDefault(delegate(ScanProfile x) { return x.Name.Equals(name, StringComparison.OrdinalIgnoreCase); });
            if (p == null) { p = new ScanProfile { Name = name }; _profiles.Add(p); }
            // TakeFrom copies the current settings and the selected device into the profile.
            p.TakeFrom(cur, CurrentDevice);
            _active = p;
            // Profiles are saved first, then the current block with the new active name, and the
            // chips are rebuilt last.
            SaveProfiles(); SaveCurrent(); RebuildProfileChips();
            Say("ok", "check-circle", Strings.F("profile_saved", p.Name), 5);
        }

        void ShowProfileMenu(ScanProfile p, Control at, Point where)
        {
            ContextMenuStrip m = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), Font = Theme.Font, ShowImageMargin = true };
            // Helper that adds a localised, iconed menu entry running the given action.
            Action<string, string, Action> item = delegate(string key, string icon, Action act)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(Strings.Get(key), Icons.Bitmap(icon, S(16), Theme.Text));
                mi.Click += delegate { act(); };
                m.Items.Add(mi);
            };
            item("menu_update", "save", delegate
            {
                // The profile's device binding is refreshed only if it already had one; an unbound
                // profile stays unbound.
                p.TakeFrom(CurrentSettings(), p.HasDevice ? CurrentDevice : null);
                _active = p;
                SaveProfiles(); SaveCurrent(); RebuildProfileChips(); Say("ok", "check-circle", Strings.F("profile_saved", p.Name), 5);
            });
            if (p.HasDevice) item("menu_unbind", "scanner", delegate
            {
                // Clears all four device fields, so HasDevice becomes false and the profile then
                // works with any scanner.
                p.DeviceKey = p.DeviceId = p.DeviceName = p.DeviceUuid = null;
                SaveProfiles(); UpdateChipStates();
            });
            else if (CurrentDevice != null) item("menu_bind", "scanner", delegate
            {
                ScanDevice d = CurrentDevice;
                // Copies the device's identity and backend into the profile so it can be found
                // again by key, address or UUID.
                p.DeviceKey = d.Key; p.DeviceId = d.Id; p.DeviceName = d.Name; p.DeviceUuid = d.Uuid; p.DeviceBackend = d.Backend;
                SaveProfiles(); UpdateChipStates();
            });
            item("menu_rename", "edit", delegate
            {
                // Renaming keeps the same profile object, so it stays active if it was.
                string name = Dialogs.Ask(this, Strings.Get("menu_rename").TrimEnd('…'), Strings.Get("profile_name"), p.Name, Strings.Get("w_save"), "save", Strings.Get("w_cancel"));
                if (string.IsNullOrWhiteSpace(name)) return;
                p.Name = name; SaveProfiles(); SaveCurrent(); RebuildProfileChips();
            });
            int idx = _profiles.IndexOf(p);
            // "Move left" is offered only when the profile is not already first.
            if (idx > 0) item("menu_left", "arrow-left", delegate { _profiles.RemoveAt(idx); _profiles.Insert(idx - 1, p); SaveProfiles(); RebuildProfileChips(); });
            m.Items.Add(new ToolStripSeparator());
            item("menu_delete", "trash", delegate
            {
                if (!Dialogs.Confirm(this, "BELSAVEL Scan", Strings.F("profile_delete_q", p.Name), Strings.Get("w_delete"), "trash", Strings.Get("w_cancel"))) return;
                _profiles.Remove(p); if (ReferenceEquals(_active, p)) _active = null;
                SaveProfiles(); SaveCurrent(); RebuildProfileChips();
            });
            // The menu is disposed after its Closed event has finished, through BeginInvoke, not
            // inside the event.
            m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
            m.Show(at, where);
        }

        void LoadRememberedDevice()
        {
            // Reads the LastDevice record first and falls back to the Device setting through
            // FromLegacyKey.
            ScanDevice remembered = DeviceRecord.Parse(_cfg.Get("LastDevice", "")) ?? DeviceRecord.FromLegacyKey(_cfg.Get("Device", ""));
            if (remembered == null) return;
            // A remembered eSCL device's address goes into PreferredUrls used by eSCL discovery.
            if (remembered.Backend == BackendKind.Escl) _svc.Escl.PreferredUrls.Add(remembered.Id);
            _applying = true;
            // The remembered device is listed and selected before discovery runs, so the window
            // shows it at once.
            _cbDevice.Items.Add(remembered);
            _cbDevice.SelectedItem = remembered;
            _applying = false;
            // Needed explicitly because the selection change above happened while _applying was
            // set.
            UpdateDeviceDependent();
        }

        // ------------------------------------------------------------------ devices

        async Task RefreshDevices()
        {
            // One discovery at a time, and none during a scan or export.
            if (_busy) return;
            SetBusy(true);
            SetStatus(Strings.Get("finding"), "review");
            // Captured before the list is cleared, to choose the same device again afterwards.
            ScanDevice current = CurrentDevice;
            // Manual addresses come from the settings; eSCL devices that profiles or the selection remember are preferred.
            _svc.Escl.ManualAddresses.Clear();
            _svc.Escl.ManualAddresses.AddRange(_cfg.EsclAddresses);
            // eSCL devices bound to profiles and the current selection are added to PreferredUrls
            // before discovery.
            foreach (ScanProfile p in _profiles.Where(delegate(ScanProfile p) { return p.HasDevice && p.DeviceBackend == BackendKind.Escl; })) _svc.Escl.PreferredUrls.Add(p.DeviceId);
            if (current != null && current.Backend == BackendKind.Escl) _svc.Escl.PreferredUrls.Add(current.Id);

            List<ScanDevice> all;
            // Discovery runs on a pool thread; an exception is logged and treated as an empty
            // result.
            try { all = await Task.Run(delegate { return _svc.ListAll(true, true, true); }); }
            catch (Exception ex) { Log.E("app", "device discovery failed: " + ex); all = new List<ScanDevice>(); }

            // n is the number discovery found, before any probed or unreachable entry is added
            // below.
            int n = all.Count;
            ScanDevice pick = null;
            if (current != null)
            {
                // The old selection is matched by Key first, then by Id.
                pick = all.FirstOrDefault(delegate(ScanDevice d) { return d.Key == current.Key; })
                    ?? all.FirstOrDefault(delegate(ScanDevice d) { return d.Id == current.Id; });
                if (pick == null && current.Backend == BackendKind.Escl)
                {
                    // An eSCL device discovery missed is probed directly at its address. The
                    // answer is accepted only if its UUID matches, or if the old entry had no
                    // UUID.
                    ScanDevice p = await Task.Run(delegate { return _svc.Escl.Probe(current.Id); });
                    if (p != null && (current.Uuid == null || p.Uuid == current.Uuid)) { all.Add(p); pick = p; }
                }
                // Still not found: the old entry stays first and is marked unreachable, so the
                // selection never silently moves to another scanner.
                if (pick == null) { current.Pending = false; current.Unreachable = true; all.Insert(0, current); pick = current; }
            }

            _applying = true;
            _cbDevice.BeginUpdate();
            _cbDevice.Items.Clear();
            // Sort order: the chosen device first, then by backend, name and detail.
            foreach (ScanDevice d in all.OrderBy(delegate(ScanDevice d) { return d == pick ? 0 : 1; }).ThenBy(delegate(ScanDevice d) { return d.Backend; }).ThenBy(delegate(ScanDevice d) { return d.Name; }).ThenBy(delegate(ScanDevice d) { return d.Detail; })) _cbDevice.Items.Add(d);
            _cbDevice.EndUpdate();
            // Selects the chosen device, or the first item when there is none; the list empty
            // gives null.
            _cbDevice.SelectedItem = pick ?? (all.Count > 0 ? _cbDevice.Items[0] : null);
            _applying = false;
            SetBusy(false);
            // A device that only the direct probe found was added after the first n entries and is
            // counted too. Discovery finds 3, probe finds the old one: the status reports 4. An
            // unreachable entry is never counted.
            if (pick != null && !pick.Unreachable && !all.Take(n).Contains(pick)) n++;
            SetStatus(n == 0 ? Strings.Get("none_found") : Strings.F("found", n), n == 0 ? "review" : "ok");
            // Called by hand because the selection above was made with _applying set; it updates
            // dependent state, saves and polls.
            OnDeviceChanged();
        }

        void OnDeviceChanged()
        {
            // Ignored while code is setting the selection itself.
            if (_applying) return;
            // Order: dependent controls, chip modified marks, saving the selection, then a live
            // status request.
            UpdateDeviceDependent(); UpdateChipStates(); SaveCurrent(); PollStatus();
        }

        void UpdateDeviceDependent()
        {
            ScanDevice dev = CurrentDevice;
            // The driver-UI toggle applies only to TWAIN devices and is disabled while busy.
            _btnDriver.Enabled = !_busy && dev != null && dev.Backend == BackendKind.Twain;
            if (dev == null || dev.Backend != BackendKind.Escl) _devBadge.Visible = false;
        }

        /// <summary>Asks a networked scanner for its state; locally attached devices only expose a driver,
        /// so they get no live status.</summary>
        async void PollStatus()
        {
            // Captured so an answer arriving after the user picked another device can be
            // recognised and dropped.
            ScanDevice mine = CurrentDevice;
            if (mine == null || mine.Backend != BackendKind.Escl) { _devBadge.Visible = false; return; }
            // The status request runs on a pool thread, with 3000 passed as its timeout argument.
            Core.Escl.EsclStatus st = await Task.Run(delegate { return _svc.Escl.TryStatus(mine.Id, 3000); });
            // A scanner that stops answering may have moved to another address; look it up again by its UUID.
            bool relocate = st == null && mine.Uuid != null;
            if (relocate) relocate = await Task.Run(delegate { return _svc.Escl.Relocate(mine); });
            // After a successful relocation the status is asked again. The combo is redrawn and
            // the selection saved because the device's details may have changed.
            if (relocate) { st = await Task.Run(delegate { return _svc.Escl.TryStatus(mine.Id, 3000); }); _cbDevice.Invalidate(); SaveCurrent(); }
            if (!ReferenceEquals(mine, CurrentDevice)) return;   // selection changed while we were asking
            // The badge tip ends with the local time of this check.
            string seen = Strings.F("badge_checked", DateTime.Now.ToString("HH:mm:ss"));
            if (st == null)
            {
                // No answer: the device is shown as offline in the combo and the badge.
                mine.Unreachable = true;
                _devBadge.Set("blocking", "x-circle", Strings.Get("badge_offline"));
                Tips.Set(_devBadge, Strings.Get("badge_offline"), mine.Id + "\n" + seen);
            }
            else
            {
                mine.Unreachable = false;
                mine.Pending = false;
                // The "Processing" and "Testing" scanner states are shown as busy; any other state
                // as free.
                bool busy = st.State == "Processing" || st.State == "Testing";
                // Feeder states containing "Loaded" or "Empty" (any case) get localised words;
                // other values are shown as the scanner reported them; null means no feeder line.
                string adf = st.AdfState == null ? null
                    : (st.AdfState.IndexOf("Loaded", StringComparison.OrdinalIgnoreCase) >= 0 ? Strings.Get("badge_adf_loaded")
                    : (st.AdfState.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0 ? Strings.Get("badge_adf_empty") : st.AdfState));
                _devBadge.Set(busy ? "review" : "ok", busy ? "clock" : "check-circle", Strings.Get(busy ? "badge_busy" : "badge_free"));
                Tips.Set(_devBadge, Strings.Get(busy ? "badge_busy" : "badge_free"), (adf == null ? "" : adf + "\n") + seen);
            }
            _devBadge.Visible = true;
            _cbDevice.Invalidate();
        }

        void PaintDevice(Graphics g, Rectangle r, object o, bool selected)
        {
            ScanDevice d = o as ScanDevice; if (d == null) return;
            // Tag text by backend; the TWAIN tag includes the bitness of this process.
            string source = d.Backend == BackendKind.Escl ? "eSCL" : (d.Backend == BackendKind.Wia ? "WIA" : (Environment.Is64BitProcess ? "TWAIN 64" : "TWAIN 32"));
            // The backend tag first, then the name, then the details.
            int x = r.X + S(6);
            Size ts = TextRenderer.MeasureText(source, Theme.FontSmallBold);
            // The tag is S(18) high and centred vertically in the item rectangle.
            Rectangle tag = new Rectangle(x, r.Y + (r.Height - S(18)) / 2, ts.Width + S(8), S(18));
            Gfx.Fill(g, tag, S(9), Theme.Over(Theme.InfoBg, Theme.Surface), Theme.BorderStrong, 1f);
            TextRenderer.DrawText(g, source, Theme.FontSmallBold, tag, Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x = tag.Right + S(8);
            int nameW = TextRenderer.MeasureText(d.Name ?? "", Theme.Font).Width;
            TextRenderer.DrawText(g, d.Name ?? "", Theme.Font, new Rectangle(x, r.Y, r.Right - x, r.Height), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // x advances by the full name width, even when the name was cut with an ellipsis, so
            // long names push the details out of view.
            x += nameW + S(8);
            List<string> bits = new List<string>();
            // A pending device shows only the pending word, never also the unreachable word.
            if (d.Pending) bits.Add(Strings.Get("dev_pending"));
            else if (d.Unreachable) bits.Add(Strings.Get("dev_unreachable"));
            // The detail is left out when it only repeats the name.
            if (!string.IsNullOrEmpty(d.Detail) && d.Detail != d.Name) bits.Add(d.Detail);
            if (!string.IsNullOrEmpty(d.Location)) bits.Add(d.Location);
            string rest = string.Join(" · ", bits);
            // Details are drawn only when at least S(20) width is left after the name.
            if (x < r.Right - S(20) && rest.Length > 0)
            {
                TextRenderer.DrawText(g, rest, Theme.FontSmall, new Rectangle(x, r.Y, r.Right - x - S(4), r.Height),
                    d.Unreachable ? Theme.Blocking : Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        void AddByIp()
        {
            string addr = Dialogs.Ask(this, Strings.Get("add_ip_title"), Strings.Get("add_ip_prompt"), "", Strings.Get("w_add"), "link", Strings.Get("w_cancel"));
            if (string.IsNullOrWhiteSpace(addr)) return;
            // Surrounding spaces are removed before probing.
            ProbeAndAdd(addr.Trim());
        }

        async void ProbeAndAdd(string addr)
        {
            SetBusy(true);
            SetStatus(Strings.F("probing", addr), "review");
            ScanDevice dev = null;
            // A probe exception is logged and handled the same as "nothing found".
            try { dev = await Task.Run(delegate { return _svc.Escl.Probe(addr); }); } catch (Exception ex) { Log.E("app", ex.Message); }
            SetBusy(false);
            if (dev == null) { SetStatus(Strings.F("add_ip_notfound", addr), "blocking"); Say("blocking", "x-circle", Strings.F("add_ip_notfound", addr)); return; }
            // A new address is added once to the saved eSCL address list and written back, so
            // future discovery includes it.
            List<string> addrs = _cfg.EsclAddresses; if (!addrs.Contains(dev.Id)) { addrs.Add(dev.Id); _cfg.EsclAddresses = addrs; _cfg.Save(); }
            // An entry with the same Key is reused instead of adding a duplicate.
            ScanDevice existing = _cbDevice.Items.OfType<ScanDevice>().FirstOrDefault(delegate(ScanDevice d) { return d.Key == dev.Key; });
            if (existing == null) { _cbDevice.Items.Add(dev); existing = dev; }
            // Selecting outside _applying runs OnDeviceChanged, which saves the choice and polls
            // the device's status.
            _cbDevice.SelectedItem = existing;
            SetStatus(Strings.F("add_ip_found", dev.Name), "ok");
            Say("ok", "check-circle", Strings.F("add_ip_found", dev.Name + " (" + dev.Id + ")"), 6);
        }

        // ------------------------------------------------------------------ scanning

        async void OnScan()
        {
            // Also reached from a profile double click and Ctrl+Enter, so the busy check is
            // repeated here.
            if (_busy) return;
            ScanDevice dev = CurrentDevice;
            if (dev == null) { Say("review", "alert", Strings.Get("no_device"), 6); return; }
            ScanSettings settings = CurrentSettings();
            // Settings are saved before scanning so a failed scan still leaves them remembered.
            SaveCurrent();
            _notice.Visible = false;

            _cts = new CancellationTokenSource();
            // The second argument enables the Stop button for this kind of busy state.
            SetBusy(true, true);
            ShowGhost(Strings.Get("scanning_tile"));
            // The page count before the scan, used to report how many pages it added even when it
            // fails.
            int before = _pages.Count;
            Exception error = null;
            // The sink marshals pages and phases back to this window through BeginInvoke.
            UiSink sink = new UiSink(this);
            // The backend for the device's kind scans on a pool thread; pages appear in the window
            // while it is still running. A thrown exception is kept for the report below.
            try { await Task.Run(delegate { return _svc.For(dev.Backend).Scan(dev, settings, sink, _cts.Token); }); }
            catch (Exception ex) { error = ex; }
            // The ghost is hidden and busy cleared before the result is reported, on both success
            // and failure.
            HideGhost();
            SetBusy(false);
            int added = _pages.Count - before;
            // A scan that succeeded or delivered at least one page proves the device reachable, so
            // its flags are cleared and the selection saved.
            if (error == null || added > 0) { dev.Pending = false; dev.Unreachable = false; SaveCurrent(); _cbDevice.Invalidate(); }
            PollStatus();

            if (error == null) { SetStatus(Strings.F("done", added), "ok"); return; }
            ScanException se = error as ScanException;
            // A ScanException gives its own kind; a cancellation exception counts as Canceled;
            // anything else as Failed.
            ScanErrorKind kind = se != null ? se.Kind : (error is OperationCanceledException ? ScanErrorKind.Canceled : ScanErrorKind.Failed);
            Log.W("app", "scan ended: " + kind + " - " + error.Message);
            // Cancelling is not an error: the status stays ok and mentions any pages already
            // received.
            if (kind == ScanErrorKind.Canceled) { SetStatus(Strings.Get("err_Canceled") + (added > 0 ? " " + Strings.F("done", added) : ""), "ok"); return; }
            // A jam is shown as something the user can fix; every other error as blocking.
            string tone = kind == ScanErrorKind.PaperJam ? "review" : "blocking";
            SetStatus(Strings.Get("err_" + kind), tone);
            // The notice shows the localised error, the pages kept if any, and the raw exception
            // message.
            Say(tone, tone == "review" ? "alert" : "x-circle", Strings.Get("err_" + kind) + (added > 0 ? "  " + Strings.F("done", added) + "." : "") + "   " + Strings.Get("details") + ": " + error.Message);
        }

        internal void AddPage(ScannedPage p)
        {
            // Any new page counts as unsaved work.
            _pages.Add(p); _dirty = true;
            // The tile number is 1-based: the first page gets 1.
            PageTile tile = MakeTile(p, _pages.Count);
            _tiles.Add(tile);
            _pagesFlow.Controls.Add(tile);
            // The ghost stays after the newest page while the scan continues.
            KeepGhostLast();
            UpdatePagesUi();
            // Scrolls to the ghost while it is shown, otherwise to the new tile.
            _pagesFlow.ScrollControlIntoView(GhostShown ? (Control)_ghost : (Control)tile);
        }

        /// <summary>
        /// True only when the ghost exists and is currently in the flow.
        /// </summary>
        bool GhostShown { get { return _ghost != null && _pagesFlow.Controls.Contains(_ghost); } }

        void ShowGhost(string caption)
        {
            // Created once and reused for later scans.
            if (_ghost == null) _ghost = new ScanningTile();
            _ghost.Caption = caption;
            if (!GhostShown) _pagesFlow.Controls.Add(_ghost);
            // The ghost must sit after all page tiles.
            KeepGhostLast();
            UpdatePagesUi();
            _pagesFlow.ScrollControlIntoView(_ghost);
        }

        void HideGhost()
        {
            if (GhostShown) _pagesFlow.Controls.Remove(_ghost);
            UpdatePagesUi();
        }

        void KeepGhostLast() { if (GhostShown) _pagesFlow.Controls.SetChildIndex(_ghost, _pagesFlow.Controls.Count - 1); }

        /// <summary>Reports scan progress on the ghost tile and in the status bar.</summary>
        internal void ShowPhase(ScanPhase phase, int page, int seconds)
        {
            // During scanning or waiting for the next page the caption names the page, at least
            // page 1; other phases use the generic caption.
            if (_ghost != null)
                _ghost.Caption = (phase == ScanPhase.Scanning || phase == ScanPhase.WaitingForNextPage)
                    ? Strings.F("page_n", Math.Max(1, page)) + "…" : Strings.Get("scanning_tile");
            // Phases not listed leave the status text unchanged.
            switch (phase)
            {
                case ScanPhase.Connecting: SetStatus(Strings.Get("connecting"), "review"); break;
                case ScanPhase.ScannerBusy: SetStatus(Strings.F("busy", seconds), "review"); break;
                case ScanPhase.Scanning: SetStatus(Strings.F("scanning", page), "review"); break;
                case ScanPhase.WaitingForNextPage: SetStatus(Strings.Get("next"), "review"); break;
                case ScanPhase.Finishing: SetStatus(Strings.Get("finishing"), "review"); break;
            }
        }

        PageTile MakeTile(ScannedPage p, int number)
        {
            // The tile number is given by the caller, so after a rebuild numbers match the new
            // order.
            PageTile t = new PageTile { Thumb = p.Thumb, Number = number };
            t.MouseDown += delegate(object s, MouseEventArgs e) { TileDown(t, e); };
            // The index is looked up at click time, because positions change after reorders.
            t.DoubleClick += delegate { Preview(_tiles.IndexOf(t)); };
            // The tip shows pixel size, DPI, size in whole KB (integer division, so 1500 bytes
            // show as 1 KB), format and origin.
            Tips.Set(t, Strings.F("page_n", number), p.Width + " × " + p.Height + " px · " + p.Dpi.ToString("0") + " DPI · " + (p.Data.Length / 1024) + " KB · " + p.Format + " (" + p.Origin + ")\n" + Strings.Get("tip_preview"));
            return t;
        }

        void RebuildTiles(IEnumerable<int> select)
        {
            // A null selection means nothing selected.
            HashSet<int> sel = new HashSet<int>(select ?? Enumerable.Empty<int>());
            _pagesFlow.SuspendLayout();
            // All tiles are disposed and recreated, so numbers are always 1..n in page order.
            foreach (PageTile t in _tiles) { _pagesFlow.Controls.Remove(t); t.Dispose(); }
            _tiles.Clear();
            for (int i = 0; i < _pages.Count; i++)
            {
                PageTile t = MakeTile(_pages[i], i + 1);
                // Selection is restored by index, so the caller passes indices that are valid in
                // the new order.
                t.Selected = sel.Contains(i);
                _tiles.Add(t);
                _pagesFlow.Controls.Add(t);
            }
            // New tiles went in after the ghost, so it is moved back to the end.
            KeepGhostLast();
            _pagesFlow.ResumeLayout();
            UpdatePagesUi();
        }

        void TileDown(PageTile t, MouseEventArgs e)
        {
            // Ignores a tile no longer in the list.
            int i = _tiles.IndexOf(t); if (i < 0) return;
            // A right click keeps a multi-selection if it lands on a selected tile; otherwise it
            // selects just that tile.
            if (e.Button == MouseButtons.Right) { if (!t.Selected) SelectOnly(i); return; }
            bool ctrl = (ModifierKeys & Keys.Control) != 0, shift = (ModifierKeys & Keys.Shift) != 0;
            // Ctrl toggles one tile. Shift with an anchor selects the range and clears the rest:
            // anchor 2, click 5 selects tiles 2 to 5. A plain click selects only this tile.
            if (ctrl) t.Selected = !t.Selected;
            else if (shift && _anchor >= 0) { int a = Math.Min(_anchor, i), b = Math.Max(_anchor, i); for (int k = 0; k < _tiles.Count; k++) _tiles[k].Selected = k >= a && k <= b; }
            else SelectOnly(i);
            // Shift clicks leave the anchor where it is, so repeated Shift clicks all extend from
            // the same start.
            if (!shift) _anchor = i;
            t.Focus();             // without focus WM_MOUSEWHEEL reaches nobody and scrolling this flow does nothing
            UpdatePagesUi();
        }

        /// <summary>
        /// Any index not present, such as -1, clears every tile and the anchor.
        /// </summary>
        void SelectOnly(int i) { for (int k = 0; k < _tiles.Count; k++) _tiles[k].Selected = (k == i); _anchor = i; UpdatePagesUi(); }

        /// <summary>
        /// Indices of selected tiles in ascending order.
        /// </summary>
        List<int> Selected() { return Enumerable.Range(0, _tiles.Count).Where(delegate(int i) { return _tiles[i].Selected; }).ToList(); }

        void RotateSelected(int deg)
        {
            // Nothing happens with an empty selection.
            List<int> sel = Selected(); if (sel.Count == 0) return;
            Cursor = Cursors.WaitCursor;
            // Rotate gives a new page object; the old one is disposed and replaced. Its cached OCR
            // is then dropped by ScheduleEstimate because the page is no longer in the list.
            foreach (int i in sel) { ScannedPage old = _pages[i]; _pages[i] = Imaging.Rotate(old, deg); old.Dispose(); }
            Cursor = Cursors.Default; _dirty = true;
            // The same indices stay selected after the rebuild.
            RebuildTiles(sel);
        }

        void RemoveSelected()
        {
            List<int> sel = Selected(); if (sel.Count == 0) return;
            // Removes from the highest index down so earlier removals do not shift later ones:
            // selection {1, 3} removes 3, then 1.
            foreach (int i in sel.OrderByDescending(delegate(int i) { return i; })) { _pages[i].Dispose(); _pages.RemoveAt(i); }
            // Selects the page now at the first removed position, or the last page if that is past
            // the end: removing {3, 4} from 5 pages leaves 3 and selects index 2.
            RebuildTiles(_pages.Count > 0 ? new[] { Math.Min(sel[0], _pages.Count - 1) } : new int[0]);
        }

        void MoveSelected(int dir)
        {
            List<int> sel = Selected();
            // Moving works only with exactly one page selected.
            if (sel.Count != 1) return;
            int i = sel[0], j = i + dir;
            // No move past either end.
            if (j < 0 || j >= _pages.Count) return;
            ScannedPage t = _pages[i]; _pages[i] = _pages[j]; _pages[j] = t; _dirty = true;
            // The anchor and selection follow the moved page.
            _anchor = j; RebuildTiles(new[] { j });
        }

        void ClearPages(bool confirm)
        {
            // Nothing to do, and no prompt, when there are no pages.
            if (_pages.Count == 0) return;
            if (confirm && !Dialogs.Confirm(this, "BELSAVEL Scan", Strings.Get("confirm_clear"), Strings.Get("w_delete"), "trash", Strings.Get("w_cancel"))) return;
            foreach (ScannedPage p in _pages) p.Dispose();
            // Cleared pages leave nothing unsaved.
            _pages.Clear(); _dirty = false;
            RebuildTiles(null);
        }

        void Preview(int i)
        {
            if (i < 0 || i >= _pages.Count) return;
            // The full image is decoded for the dialog and disposed when it closes.
            using (Bitmap bmp = Imaging.Decode(_pages[i].Data))
            using (PreviewForm pf = new PreviewForm(bmp, Strings.F("page_n", i + 1))) pf.ShowDialog(this);
        }

        void UpdatePagesUi()
        {
            // Called after every page, selection or busy change to keep the card and its buttons
            // in step.
            int n = _pages.Count, sel = _tiles.Count(delegate(PageTile t) { return t.Selected; });
            _pagesCard.Meta.Text = n > 0 ? n.ToString() : "";
            // Exactly one of the empty prompt and the tile flow is visible; the ghost alone is
            // enough to show the flow.
            _empty.Visible = n == 0 && !GhostShown;
            _pagesFlow.Visible = n > 0 || GhostShown;
            // Rotate and remove need at least one selected page; up and down need exactly one.
            foreach (IconButton b in new[] { _btnRotL, _btnRotR, _btnRemove }) b.Enabled = !_busy && sel > 0;
            _btnUp.Enabled = _btnDown.Enabled = !_busy && sel == 1;
            _btnClear.Enabled = _btnSavePdf.Enabled = _btnSaveImg.Enabled = _btnMail.Enabled = _btnSize.Enabled = !_busy && n > 0;
            // Cheap when nothing changed, since ScheduleEstimate returns as soon as its key
            // matches.
            ScheduleEstimate();
        }

        /// <summary>"PDF will be ~12.4 MB" per level, so nobody has to save first to find out. Recomputed off
        /// the UI thread - rendering the pages takes a moment - and only when the set of pages changed.</summary>
        void ScheduleEstimate()
        {
            // The key joins the identity hash of each page in order, so it changes when a page is
            // added, removed, reordered or rotated (rotation gives a new object).
            string key = string.Join(",", _pages.Select(delegate(ScannedPage p) { return RuntimeHelpers.GetHashCode(p); }));
            if (key == _estimateKey) return;
            _estimateKey = key;
            // Every later check compares against this value to drop outdated work.
            int version = ++_estimateVersion;
            // Old sizes belong to other pages and are cleared until new ones arrive.
            for (int i = 0; i < 3; i++) _sizes[i] = null;
            // Cached OCR lives per ScannedPage - forget the ones whose page left the list, or it only
            // ever grows across a long session.
            foreach (ScannedPage gone in _ocr.Keys.Where(delegate(ScannedPage k) { return !_pages.Contains(k); }).ToList()) _ocr.Remove(gone);
            UpdateSizeWords();
            if (_pages.Count == 0) return;
            List<ScannedPage> pages = _pages.ToList();          // copy: the pages list changes on the UI thread
            // The level in use first, so the number on the toolbar arrives even if the rest takes longer.
            List<PdfQuality> order = new[] { _quality }.Concat(new[] { PdfQuality.Small, PdfQuality.Balanced, PdfQuality.Original }.Where(delegate(PdfQuality q) { return q != _quality; })).ToList();
            Task.Run(delegate
            {
                foreach (PdfQuality q in order)
                {
                    if (version != _estimateVersion) return;    // a newer estimate has started; don't waste the CPU
                    long bytes;
                    // An estimate that throws leaves that level null, shown as a placeholder.
                    try { bytes = PdfExport.Estimate(pages, q); } catch { continue; }
                    PdfQuality qq = q;
                    // BeginInvoke throws once the window is gone, and the loop then stops.
                    try { BeginInvoke(new Action(delegate
                    {
                        // The version is checked again on the UI thread, since a newer estimate
                        // may have started after this one was posted.
                        if (version == _estimateVersion) { _sizes[(int)qq] = bytes; UpdateSizeWords(); }
                    })); } catch { return; }
                }
            });
        }

        static string Mb(long bytes)
        {
            // The decimal separator follows the interface language, not the machine - a decimal comma
            // must not appear in an English sentence.
            System.Globalization.CultureInfo ci = Strings.English
                ? System.Globalization.CultureInfo.InvariantCulture
                : new System.Globalization.CultureInfo("lt-LT");
            // Below 1 MiB the size shows in whole KB (900000 bytes give 878 KB); above, in MB with
            // one decimal (13002342 bytes give 12.4 MB, or 12,4 MB in the Lithuanian culture).
            return bytes < 1024L * 1024 ? (bytes / 1024) + " KB" : (((double)bytes / (1024 * 1024)).ToString("0.0", ci)) + " MB";
        }

        void UpdateSizeWords()
        {
            long? estimate = _sizes[(int)_quality];
            // Without pages the button shows the short name of the chosen level; with pages, the
            // estimate or "…" until it arrives.
            _btnSize.Words = _pages.Count == 0 ? Strings.Get("q_short_" + _quality.ToString().ToLowerInvariant())
                : (estimate.HasValue ? "~" + Mb(estimate.Value) : "…");
            // Null only if called before BuildUi has created the card.
            if (_pagesCard != null) _pagesCard.Actions.PerformLayout();   // the button just grew or shrank
        }

        /// <summary>A small menu below the size button. Each entry names its level and, when known,
        /// how big the PDF will be.</summary>
        void ShowSizeMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), Font = Theme.Font, ShowCheckMargin = true, ShowImageMargin = false };
            foreach (PdfQuality q in new[] { PdfQuality.Small, PdfQuality.Balanced, PdfQuality.Original })
            {
                long? est = _sizes[(int)q];
                // The label shows the level and its estimate, or a calculating text while it is
                // null; the chosen level is checked.
                ToolStripMenuItem mi = new ToolStripMenuItem(Strings.Get("q_" + q.ToString().ToLowerInvariant()) + "   " + (est.HasValue ? "~" + Mb(est.Value) : Strings.Get("size_calc"))) { Checked = (q == _quality), CheckOnClick = false };
                PdfQuality qq = q;
                // Choosing a level saves it and updates the button. No new estimate is needed, as
                // all three levels are computed for the same pages.
                mi.Click += delegate { _quality = qq; SaveCurrent(); UpdateSizeWords(); Tips.Set(_btnSize, Strings.Get("tip_size"), Strings.Get("tipx_size") + "\n" + Strings.Get("q_" + _quality.ToString().ToLowerInvariant())); };
                m.Items.Add(mi);
            }
            m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
            // Opens just below the size button.
            m.Show(_btnSize, new Point(0, _btnSize.Height));
        }

        // ------------------------------------------------------------------ output

        async Task<bool> ExportPdf(string path)
        {
            List<ScannedPage> pages = _pages.ToList();          // copy: the UI thread keeps editing the pages list
            // OCR is applied only when the toggle is on and the engine check passed.
            bool ocr = _btnOcr.Checked && _ocrReady;
            PdfQuality q = _quality;
            // Any failure below is logged, shown in the status bar and a notice, and returns
            // false; the finally block always clears the tile marks and busy state.
            SetBusy(true);
            try
            {
                if (ocr)
                {
                    // OCR runs once per page; the results stay cached in _ocr.
                    List<ScannedPage> todo = pages.Where(delegate(ScannedPage p) { return !_ocr.ContainsKey(p); }).ToList();
                    if (todo.Count > 0)
                    {
                        Dictionary<ScannedPage, OcrPage> done = await Task.Run(delegate
                        {
                            Dictionary<ScannedPage, OcrPage> res = new Dictionary<ScannedPage, OcrPage>();
                            // One engine instance serves every page of this export.
                            using (TesseractOcr engine = new TesseractOcr("lit+eng"))
                                for (int i = 0; i < todo.Count; i++)
                                {
                                    int k = i + 1;
                                    // k is a per-iteration copy so each posted status shows its
                                    // own page number.
                                    BeginInvoke(new Action(delegate { SetStatus(Strings.F("ocr_progress", k, todo.Count), "review"); }));
                                    ScannedPage pg = todo[i];
                                    BeginInvoke(new Action(delegate
                                    {
                                        // Marks the tile whose index equals the page's current
                                        // index, worked out when the posted action runs.
                                        foreach (PageTile t in _tiles) t.Scanning = (_pages.IndexOf(pg) == _tiles.IndexOf(t));
                                    }));
                                    using (Bitmap bmp = Imaging.Decode(pg.Data)) res[pg] = engine.Recognize(bmp, pg.Dpi);
                                }
                            return res;
                        });
                        // Results go into the cache on the UI thread, after the await, not inside
                        // the background task.
                        foreach (KeyValuePair<ScannedPage, OcrPage> kv in done) _ocr[kv.Key] = kv.Value;
                        foreach (PageTile t in _tiles) t.Scanning = false;
                    }
                }
                SetStatus(Strings.Get("saving"), "review");
                // The font file is embedded only with OCR, and only if it exists.
                byte[] font = (ocr && File.Exists(TesseractOcr.FontFile)) ? File.ReadAllBytes(TesseractOcr.FontFile) : null;
                // The text map holds only pages that have cached OCR; without OCR it is null.
                Dictionary<ScannedPage, OcrPage> map = ocr ? pages.Where(_ocr.ContainsKey).ToDictionary(delegate(ScannedPage p) { return p; }, delegate(ScannedPage p) { return _ocr[p]; }) : null;
                // Building and writing the PDF runs on a pool thread.
                await Task.Run(delegate { PdfWriter.Save(path, PdfExport.Build(pages, q, map), font); });
                // The log line includes the file size read back from disk.
                Log.I("app", "saved PDF " + path + " (" + pages.Count + " pages, " + (new FileInfo(path).Length / 1024) + " KB, " + q + (ocr ? ", searchable text" : "") + ")");
                // A saved PDF clears the unsaved-work flag.
                _dirty = false;
                return true;
            }
            catch (Exception ex) { Log.E("app", "PDF export failed: " + ex); SetStatus(ex.Message, "blocking"); Say("blocking", "x-circle", ex.Message); return false; }
            finally { foreach (PageTile t in _tiles) t.Scanning = false; SetBusy(false); }
        }

        async void SendEmail()
        {
            if (_busy) return;
            if (_pages.Count == 0) { Say("review", "alert", Strings.Get("no_pages"), 5); return; }
            // The file name includes seconds, so two sends in the same minute get different files.
            string path = Path.Combine(SaveDir(), "Skenavimas_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".pdf");
            // Nothing is mailed if the export fails; the failure was already reported.
            if (!await ExportPdf(path)) return;

            SetStatus(Strings.Get("mail_opening"), "review");
            string subject = Strings.F("mail_subject", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // The window handle is read here on the UI thread and passed into the background call.
            IntPtr owner = Handle;
            MailComposer.Method method;
            // An exception counts as no method, which leads to the manual instructions below.
            try { method = await Task.Run(delegate { return MailComposer.Compose(path, subject, owner); }); }
            catch (Exception ex) { Log.E("app", "mail: " + ex); method = MailComposer.Method.None; }
            string nameSize = Path.GetFileName(path) + " (" + Mb(new FileInfo(path).Length) + ")";
            // Mapi and OutlookComplete share the same message; Eml has its own; anything else asks
            // the user to attach the file manually.
            switch (method)
            {
                case MailComposer.Method.Mapi:
                case MailComposer.Method.OutlookComplete:
                    SetStatus(Strings.F("mail_done", nameSize), "ok");
                    Say("ok", "check-circle", Strings.F("mail_done", nameSize), 12, OpenFolderButton(path));
                    break;
                case MailComposer.Method.Eml:
                    SetStatus(Strings.F("mail_eml", nameSize), "ok");
                    Say("ok", "check-circle", Strings.F("mail_eml", nameSize), 15, OpenFolderButton(path));
                    break;
                default:
                    SetStatus(Strings.Get("mail_manual"), "review");
                    Say("review", "alert", Strings.Get("mail_manual") + "  " + Path.GetFileName(path), 0, OpenFolderButton(path));
                    break;
            }
        }

        void CheckOcr()
        {
            Task.Run(delegate
            {
                string why;
                // The engine check runs on a pool thread; the result is posted back to the window.
                bool ok = TesseractOcr.IsAvailable(out why, "lit+eng");
                // The posted action records the result, unchecks the OCR toggle when unavailable
                // and updates its tip; if the window is gone the post fails and is ignored.
                try { BeginInvoke(new Action(delegate { _ocrReady = ok; _ocrWhy = why; if (!ok) _btnOcr.Checked = false; Tips.Set(_btnOcr, Strings.Get("tip_ocr"), ok ? Strings.Get("tipx_ocr") : Strings.F("tipx_ocr_off", why)); })); } catch { }
            });
        }

        string SaveDir()
        {
            // The default folder is a subfolder of the Personal folder; a saved SaveDir overrides
            // it.
            string docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skenavimai");
            string dir = _cfg.Get("SaveDir", docs);
            // If the folder cannot be created, the Personal folder itself is used.
            try { Directory.CreateDirectory(dir); } catch { dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            return dir;
        }

        async void SavePdf()
        {
            if (_busy) return;
            if (_pages.Count == 0) { Say("review", "alert", Strings.Get("no_pages"), 5); return; }
            string path;
            // The suggested name contains the date and time to the minute.
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", InitialDirectory = SaveDir(), FileName = "Skenavimas_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".pdf" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                path = sfd.FileName;
            }
            if (!await ExportPdf(path)) return;
            // The folder is remembered only after a successful export.
            _cfg.Set("SaveDir", Path.GetDirectoryName(path)); _cfg.Save();
            string nameSize = Path.GetFileName(path) + " (" + Mb(new FileInfo(path).Length) + ")";
            SetStatus(Strings.F("saved", path), "ok");
            Say("ok", "check-circle", Strings.F("saved", nameSize), 15, OpenFolderButton(path));
        }

        void SaveImages()
        {
            // No busy check here: the bytes are written on the UI thread.
            if (_pages.Count == 0) { Say("review", "alert", Strings.Get("no_pages"), 5); return; }
            string baseName;
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "JPEG / PNG|*.jpg;*.png", InitialDirectory = SaveDir(), FileName = "Skenavimas_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // The chosen extension is dropped; each file gets its own from its page format.
                baseName = Path.Combine(Path.GetDirectoryName(sfd.FileName), Path.GetFileNameWithoutExtension(sfd.FileName));
            }
            try
            {
                string first = null;
                for (int i = 0; i < _pages.Count; i++)
                {
                    // Several pages get a two-digit suffix, giving base_01.jpg, base_02.png and so
                    // on; a single page gets none. JPEG pages get .jpg, any other format .png.
                    string file = baseName + (_pages.Count > 1 ? "_" + (i + 1).ToString("00") : "") + (_pages[i].Format == PageFormat.Jpeg ? ".jpg" : ".png");
                    File.WriteAllBytes(file, _pages[i].Data);
                    // The first file written is the one the folder button selects.
                    first = first ?? file;
                }
                // Written images count as saved work.
                _dirty = false;
                Log.I("app", "saved " + _pages.Count + " image(s) as " + baseName + "*");
                SetStatus(Strings.F("saved", baseName + "*"), "ok");
                Say("ok", "check-circle", Strings.F("saved", Path.GetFileName(baseName) + "*"), 15, OpenFolderButton(first));
            }
            catch (Exception ex) { Log.E("app", "save images failed: " + ex); Say("blocking", "x-circle", ex.Message); }
        }

        IconButton OpenFolderButton(string file)
        {
            IconButton b = new IconButton("folder") { ButtonHeight = S(28), Size = new Size(S(28), S(28)) };
            // Opens Explorer with the file selected; a failure to start it is ignored.
            b.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { } };
            Tips.Set(b, Strings.Get("tip_open_folder"), file);
            return b;
        }

        void SaveLog()
        {
            // The suggested name contains the machine name and the date and time.
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Log (*.log)|*.log|Text (*.txt)|*.txt", FileName = "velmerio-" + Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".log" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // Writes the whole session text as UTF-8, not only what the text box shows.
                File.WriteAllText(sfd.FileName, Log.SessionText(), Encoding.UTF8);
                Say("ok", "check-circle", Strings.F("log_saved", sfd.FileName), 8);
            }
        }

        void ShowLog(bool show)
        {
            // The toggle and the collapsed state are kept in step, then saved.
            _btnLog.Checked = show; _split.Panel2Collapsed = !show;
            // A shown log gets its saved height back.
            if (show) RestoreLayout();
            _cfg.Set("ShowLog", show); _cfg.Save();
        }

        void FlushLog(object sender, EventArgs e)
        {
            // Nothing to do on most ticks.
            if (_logQueue.IsEmpty) return;
            StringBuilder sb = new StringBuilder();
            System.Tuple<LogLevel, string> item;
            while (_logQueue.TryDequeue(out item))
            {
                // Lines below Info are dropped unless verbose is on; they are removed from the
                // queue, so switching verbose on later does not show them.
                if (item.Item1 < LogLevel.Info && !_btnVerbose.Checked) continue;
                sb.AppendLine(item.Item2);
            }
            // Nothing is appended when every queued line was filtered out.
            if (sb.Length == 0) return;
            // Past 800,000 characters the box keeps only the last 400,000, so its size stays
            // bounded.
            if (_txtLog.TextLength > 800000) _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 400000);
            _txtLog.AppendText(sb.ToString());
        }

        // ------------------------------------------------------------------ helpers

        void Say(string tone, string icon, string text, int autoHideSec = 0, params Control[] extra)
        {
            // autoHideSec 0 keeps the notice until it is closed; extra controls such as a folder
            // button appear inside it.
            _notice.Show(tone, icon, text, autoHideSec, extra);
        }

        void SetStatus(string text, string tone)
        {
            _status = text; _statusTone = tone;
            // Guards calls made before BuildUi has created the status bar.
            if (_statusBar != null) _statusBar.Invalidate();
        }

        void SetBusy(bool busy, bool scanning = false)
        {
            _busy = busy;
            // Device, settings, scan and profile controls are disabled while busy.
            foreach (Control c in new Control[] { _cbDevice, _btnRefresh, _btnAddIp, _cbDpi, _cbPaper, _btnScan, _btnAddProfile })
                c.Enabled = !busy;
            // Source, colour and profile chips follow the same rule.
            foreach (Chip c in _srcChips.Concat(_colChips).Concat(_profileRow.Controls.OfType<Chip>())) c.Enabled = !busy;
            // Stop is enabled only for a busy state that is a scan.
            _btnStop.Enabled = busy && scanning;
            UseWaitCursor = false;
            // While busy the status bar is subscribed to ScanBeam and its paint handler draws a
            // spinner; on return it is unsubscribed and repainted to show the dot again.
            if (busy) ScanBeam.Subscribe(_statusBar);
            else { ScanBeam.Unsubscribe(_statusBar); _statusBar.Invalidate(); }
            // Refreshes the driver toggle and the page buttons for the new busy state.
            UpdateDeviceDependent(); UpdatePagesUi();
        }

        // ------------------------------------------------------------------ keyboard

        void OnKey(object sender, KeyEventArgs e)
        {
            // Delete and Ctrl+A keep their text meaning while a text box has focus.
            bool inEdit = ActiveControl is TextBox;
            // The refresh task is started without awaiting; RefreshDevices checks _busy itself.
            if (e.KeyCode == Keys.F5 && !_busy) { e.Handled = true; RefreshDevices(); return; }
            // Ctrl+Enter scans; OnScan ignores it while busy.
            if (e.Control && e.KeyCode == Keys.Return) { e.Handled = true; OnScan(); return; }
            if (e.KeyCode == Keys.Escape)
            {
                // Escape cancels a running operation; otherwise it hides the notice.
                if (_busy) { if (_cts != null) _cts.Cancel(); _btnStop.Enabled = false; }
                else _notice.Visible = false;
                e.Handled = true; return;
            }
            // Ctrl+S and Ctrl+E run the same handlers as the PDF and mail buttons.
            if (e.Control && e.KeyCode == Keys.S) { e.Handled = true; SavePdf(); return; }
            if (e.Control && e.KeyCode == Keys.E) { e.Handled = true; SendEmail(); return; }
            if ((e.KeyCode == Keys.Delete) && !inEdit && !_busy) { e.Handled = true; RemoveSelected(); return; }
            // Ctrl+A selects every page.
            if (e.Control && e.KeyCode == Keys.A && !inEdit) { e.Handled = true; foreach (PageTile t in _tiles) t.Selected = true; UpdatePagesUi(); return; }
            if (e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
            {
                // Ctrl+1 maps to the first profile (index 0), Ctrl+9 to the ninth; numbers beyond
                // the profile count do nothing.
                int n = (int)e.KeyCode - (int)Keys.D1;
                if (n < _profiles.Count) { e.Handled = true; ApplyProfile(_profiles[n]); }
            }
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The prompt appears only with unsaved pages; cancelling it keeps the window open.
            if (_dirty && _pages.Count > 0)
            {
                if (!Dialogs.Confirm(this, "BELSAVEL Scan", Strings.Get("unsaved"), Strings.Get("close_anyway"), "x", Strings.Get("w_cancel")))
                { e.Cancel = true; return; }
            }
            // A running scan is cancelled when the window closes.
            if (_cts != null) _cts.Cancel();
            // The size is saved only in the normal state, so a maximised or minimised size is
            // never stored.
            if (WindowState == FormWindowState.Normal)
            {
                _cfg.Set("Width", Width); _cfg.Set("Height", Height);
            }
            // The log height is saved only while the log is shown.
            if (!_split.Panel2Collapsed) _cfg.Set("LogHeight", _split.Panel2.Height);
            // SaveCurrent stores the selections; the following Save writes them together with the
            // size values.
            SaveCurrent(); _cfg.Save();
            Log.I("app", "closing");
        }

        // ------------------------------------------------------------------ swatches

        // Colour-mode swatches:
        //   Colour - three overlapping coloured circles
        //   Gray   - a light-to-dark gradient disc
        //   Mono   - a disc half white, half black
        static void SwatchColor(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Each circle is 62% of the swatch width and touches a different edge, so the three
            // overlap in the middle.
            float d = r.Width * 0.62f;
            using (SolidBrush red = new SolidBrush(Color.FromArgb(230, 232, 80, 70))) g.FillEllipse(red, r.X, r.Y, d, d);
            using (SolidBrush grn = new SolidBrush(Color.FromArgb(230, 70, 170, 110))) g.FillEllipse(grn, r.Right - d, r.Y, d, d);
            using (SolidBrush blu = new SolidBrush(Color.FromArgb(230, 70, 120, 230))) g.FillEllipse(blu, r.X + (r.Width - d) / 2, r.Bottom - d, d, d);
        }
        static void SwatchGray(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Angle 0 runs the gradient horizontally, light on the left to dark on the right.
            using (LinearGradientBrush lg = new LinearGradientBrush(r, Color.FromArgb(245, 245, 245), Color.FromArgb(60, 60, 60), 0f))
                g.FillEllipse(lg, r);
            using (Pen p = new Pen(Theme.BorderStrong)) g.DrawEllipse(p, r);
        }
        static void SwatchBw(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush wt = new SolidBrush(Color.White)) g.FillEllipse(wt, r);
            // GDI+ angles go clockwise from the positive x axis, so a pie starting at 90 and
            // sweeping 180 covers the left half.
            using (SolidBrush bl = new SolidBrush(Color.Black)) g.FillPie(bl, r, 90, 180);
            using (Pen p = new Pen(Theme.BorderStrong)) g.DrawEllipse(p, r);
        }

        // ------------------------------------------------------------------ scan UI sink

        sealed class UiSink : IScanSink
        {
            /// <summary>
            /// The sink is called from the scan's pool thread and must never touch controls
            /// directly.
            /// </summary>
            private readonly MainForm _f;
            public UiSink(MainForm f) { _f = f; }
            /// <summary>
            /// Each page is passed to AddPage on the UI thread.
            /// </summary>
            public void OnPage(ScannedPage page) { Post(delegate { _f.AddPage(page); }); }
            public void OnPhase(ScanPhase phase, int page, int seconds) { Post(delegate { _f.ShowPhase(phase, page, seconds); }); }
            /// <summary>
            /// Nothing is posted after the window is disposed; an InvalidOperationException from
            /// BeginInvoke, raised when the window has no handle, is ignored.
            /// </summary>
            private void Post(Action a) { try { if (!_f.IsDisposed) _f.BeginInvoke(a); } catch (InvalidOperationException) { } }
        }
    }
}
