/*
 * Provides the WinForms painting pieces for a page queue. ScanBeam keeps a set of controls and one
 * UI-thread timer that invalidates them about every 33 ms. The "scanning" tiles join that set
 * while they need animation and leave it when they are removed or disposed. Beam and spinner
 * positions come from one shared stopwatch rather than from tick counts, so every subscriber shows
 * the same phase. The file also has a menu color mapper, two modal dialogs built on a shared form
 * shell and button row, and a zoomable single-page preview.
 */
using VelmeRio.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace VelmeRio.Ui
{
    /// <summary>Shared synthetic "scan beam": one timer that redraws subscribed scanning
    /// tiles, plus the animation geometry every scanning visual uses.</summary>
    internal static class ScanBeam
    {
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and may call Invalidate
        /// on subscribers directly.
        /// </summary>
        private static readonly Timer T = new Timer { Interval = 33 }; // ~30 fps
        /// <summary>
        /// A set, so a control subscribed twice (for example by both a parent change and a Scanning
        /// change) still gets one Invalidate per tick.
        /// </summary>
        private static readonly HashSet<Control> Subs = new HashSet<Control>();
        /// <summary>
        /// Started when the class is first used. Positions are computed from elapsed time, so a
        /// slow or skipped tick makes the animation jump instead of slowing down.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        static ScanBeam()
        {
            T.Tick += (s, e) =>
            {
                // Enumerates a copy because disposed controls are removed from Subs inside the
                // loop, and changing the set while enumerating it would throw.
                foreach (var c in new List<Control>(Subs))
                    if (c.IsDisposed) Subs.Remove(c); else c.Invalidate();
                // Disposed subscribers are pruned above, so the timer also stops when every
                // remaining tile has been disposed without unsubscribing.
                if (Subs.Count == 0) T.Stop();
            };
        }
        public static double Seconds => Clock.Elapsed.TotalSeconds;
        // one pass down (or back up) the page every 1.4s
        private const double SweepSec = 1.4;

        /// <summary>
        /// Restarts the timer after the set has emptied and stopped it.
        /// </summary>
        public static void Subscribe(Control c) { Subs.Add(c); if (!T.Enabled) T.Start(); }
        public static void Unsubscribe(Control c) { Subs.Remove(c); if (Subs.Count == 0) T.Stop(); }

        /// <summary>Draws the sweeping beam over `page` (clipped to it): a fading glow,
        /// a bright hot core, and a continuous rule between glows — an unmistakable
        /// "this page is being read" cue.</summary>
        public static void Draw(Graphics g, RectangleF page)
        {
            // Phase runs from 0 to 2: 0 to 1 sweeps down and 1 to 2 sweeps back up. At 2.1 s the
            // phase is 2.1/1.4 = 1.5, which gives an upward pass with t = 0.5.
            double ph = (Seconds / SweepSec) % 2.0;
            bool down = ph <= 1.0;
            float t = (float)(down ? ph : 2.0 - ph);
            // Smoothstep: t = 0.25 becomes 0.0625·2.5 ≈ 0.156, and t = 0.5 stays 0.5, so the line
            // moves fastest mid-page.
            t = t * t * (3 - 2 * t); // ease in/out: lingers at the ends of the page
            float y = page.Top + t * page.Height;
            var st = g.Save(); g.SetClip(page); g.SmoothingMode = SmoothingMode.AntiAlias;
            // The glow is 30% of the page height, kept between Theme.S(16) and Theme.S(48).
            float gl = Math.Max(Theme.S(16), Math.Min(Theme.S(48), page.Height * 0.30f));
            // The glow trails behind the line: above it on the way down, below it on the way up.
            RectangleF gr = down
                ? new RectangleF(page.X, y - gl, page.Width, gl)
                : new RectangleF(page.X, y, page.Width, gl);
            if (gr.Height > 1)
            {
                var soft = Color.FromArgb(Theme.Dark ? 70 : 55, Theme.Accent);
                var clear = Color.FromArgb(0, Theme.Accent);
                // The brush rectangle extends 1 px past the fill on each end, which keeps the
                // gradient's wrap-around color from showing as a seam at the edges.
                var rect = new RectangleF(gr.X, gr.Y - 1, gr.Width, gr.Height + 2);
                // At 90° the gradient runs top to bottom. Going down it fades from clear to soft,
                // so the bright end meets the line.
                using (var b = new LinearGradientBrush(rect, down ? clear : soft, down ? soft : clear, 90f))
                    g.FillRectangle(b, gr);
            }
            // continuous glowing rule marks how far the scan has reached
            using (var glow = new SolidBrush(Color.FromArgb(80, Theme.Accent)))
                g.FillRectangle(glow, page.X, y - Theme.S(3), page.Width, Theme.S(6));
            using (var p = new Pen(Color.FromArgb(245, Theme.Dark ? Theme.AccentStrong : Theme.Accent), Math.Max(2, Theme.S(2))))
                g.DrawLine(p, page.X, y, page.Right, y);
            // Restores the clip and smoothing mode set above, so the caller's later drawing is not
            // clipped to the page.
            g.Restore(st);
        }

        /// <summary>Small spinning arc — the page count is still being worked out.</summary>
        public static void Spinner(Graphics g, RectangleF box, Color color)
        {
            // Unlike Draw, this does not save or restore state, so the anti-alias setting stays on
            // the caller's Graphics.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One revolution every 1.1 s. At 0.55 s the arc starts at 180°.
            float ang = (float)((Seconds * 360.0 / 1.1) % 360.0);
            using (var back = new Pen(Color.FromArgb(50, color), 2))
                g.DrawEllipse(back, box);
            // A 100° arc drawn over a faint full ring.
            using (var p = new Pen(color, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(p, box, ang, 100);
        }
    }

    /// <summary>Queue tile of an in-flight folder scan whose results have not arrived yet:
    /// an empty page with the sweeping beam over it and the folder name beneath.</summary>
    internal class ScanningTile : Control
    {
        private string _caption = "";
        public ScanningTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Same outer size as a PageTile, so the two kinds of tile line up in the same queue
            // layout.
            Size = new Size(PageTile.W + Theme.S(16), PageTile.H + Theme.S(34));
            Margin = new Padding(Theme.S(6));
        }
        /// <summary>
        /// A null caption is stored as "", so painting never gets a null string.
        /// </summary>
        public string Caption { get => _caption; set { _caption = value ?? ""; Invalidate(); } }
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // The tile animates only while it is parented. Removing it from the queue drops it
            // from the timer, and the timer stops if it was the last subscriber.
            if (Parent != null) ScanBeam.Subscribe(this); else ScanBeam.Unsubscribe(this);
        }
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes before the base dispose so the timer stops invalidating this control.
            ScanBeam.Unsubscribe(this);
            base.Dispose(disposing);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            // the empty page, at A4 proportion (same inset as PageTile's thumbnail)
            int w = (int)(PageTile.H / 1.414), h = PageTile.H;
            if (w > PageTile.W) { w = PageTile.W; h = (int)(w * 1.414); }
            // Centered horizontally, and placed below a Theme.S(8) top inset, centered within the
            // H-tall thumbnail band.
            var pr = new RectangleF((Width - w) / 2f, Theme.S(8) + (PageTile.H - h) / 2f, w, h);
            Gfx.Fill(g, pr, Theme.S(3), Theme.Dark ? Theme.Over(Theme.SurfaceHover, Theme.Surface) : Color.White, Theme.BorderStrong, 1f);
            using (var ln = new SolidBrush(Theme.Border))
            {
                // Placeholder text lines: a 12% left margin, 76% line width, starting 12% down,
                // with a line pitch of 6.5% of the page height.
                float m = pr.X + pr.Width * 0.12f, lw = pr.Width * 0.76f, ty = pr.Y + pr.Height * 0.12f, lh = pr.Height * 0.065f;
                // A shorter, thicker heading bar at 55% of the line width.
                g.FillRectangle(ln, m, ty, lw * 0.55f, Math.Max(2, lh * 0.45f));
                // Body lines for i = 2..12 (eleven lines). Every third one (i = 3, 6, 9, 12) is
                // cut to 70% to look like a paragraph end.
                for (int i = 2; i < 13; i++)
                    g.FillRectangle(ln, m, ty + i * lh, lw * (i % 3 == 0 ? 0.70f : 1f), Math.Max(1.5f, lh * 0.22f));
            }
            // Drawn after the placeholder lines so the beam passes over them.
            ScanBeam.Draw(g, pr);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var b = new SolidBrush(Theme.Accent))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(_caption, Theme.FontBold, b, new RectangleF(0, Height - Theme.S(26), Width, Theme.S(22)), sf);
        }
    }

    /// <summary>A scanned page in the queue: thumbnail + page number, accent-bordered
    /// when it is the one shown in the preview.</summary>
    internal class PageTile : Control
    {
        /// <summary>
        /// Computed once, when the class is first used, from Theme.S at that moment. ScanningTile
        /// also sizes itself from these values.
        /// </summary>
        public static readonly int W = Theme.S(150), H = Theme.S(212);
        /// <summary>
        /// The tile only draws this bitmap; it never disposes it.
        /// </summary>
        public Bitmap Thumb { get; set; }
        public int Number { get; set; }
        private bool _selected, _hover, _scanning;
        public PageTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.StandardDoubleClick | ControlStyles.ResizeRedraw, true);
            Size = new Size(W + Theme.S(16), H + Theme.S(34));
            Margin = new Padding(Theme.S(6));
            TabStop = true;
            Cursor = Cursors.Hand;
            // Theme.Changed holds a reference to this tile until Dispose removes the handler.
            Theme.Changed += Invalidate;
        }
        public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
        /// <summary>True while the page is newly scanned and awaiting analysis: the scan
        /// beam sweeps over its thumbnail.</summary>
        public bool Scanning { get => _scanning; set { if (_scanning == value) return; _scanning = value; if (value) ScanBeam.Subscribe(this); else ScanBeam.Unsubscribe(this); Invalidate(); } }
        protected override void Dispose(bool disposing) { ScanBeam.Unsubscribe(this); Theme.Changed -= Invalidate; base.Dispose(disposing); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            var card = new RectangleF(1, 1, Width - 3, Height - 3);
            // Selected gets an accent wash and a 2 px accent border. Hover gets a hover fill and a
            // strong border. Otherwise the fill and border are transparent, so only the thumbnail
            // shows.
            Gfx.Fill(g, card, 6, _selected ? Theme.AccentWash : (_hover ? Theme.SurfaceHover : Color.Transparent),
                     _selected ? Theme.Accent : (_hover ? Theme.BorderStrong : Color.Transparent), _selected ? 2 : 1);
            if (Thumb != null)
            {
                // Scales the thumbnail to fit W×H while keeping its aspect ratio. A 300×200 image
                // at unscaled sizes gets s = min(0.5, 1.06) = 0.5, so it is drawn 150×100 with a
                // 56 px gap above and below within the band.
                double s = Math.Min((double)W / Thumb.Width, (double)H / Thumb.Height);
                int tw = (int)(Thumb.Width * s), th = (int)(Thumb.Height * s);
                var dst = new Rectangle((Width - tw) / 2, Theme.S(8) + (H - th) / 2, tw, th);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Thumb, dst);
                using (var border = new Pen(Theme.Border)) g.DrawRectangle(border, dst);
                // a page still being read: same sweeping beam as the folder tiles
                if (_scanning) ScanBeam.Draw(g, dst);
            }
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var b = new SolidBrush(_selected ? Theme.Text : Theme.TextMuted))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Number.ToString(), _selected ? Theme.FontBold : Theme.Font, b, new RectangleF(0, Height - Theme.S(26), Width, Theme.S(22)), sf);
        }
    }

    /// <summary>Menus painted on the theme's surface — stock renderer paints them white.</summary>
    internal class ThemedMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Square menu corners instead of the renderer's rounded edges.
        /// </summary>
        public ThemedMenuRenderer() : base(new Colors()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn in the faint text color.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextFaint;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.TextMuted;
            base.OnRenderArrow(e);
        }
        private sealed class Colors : ProfessionalColorTable
        {
            /// <summary>
            /// These read Theme on every access, so a theme change shows up in menus at their next
            /// paint.
            /// </summary>
            private Color S => Theme.Over(Theme.SurfaceRaised, Theme.Surface);
            private Color H => Theme.Over(Theme.SurfaceHover, Theme.Surface);
            public override Color ToolStripDropDownBackground => S;
            public override Color ImageMarginGradientBegin => S;
            public override Color ImageMarginGradientMiddle => S;
            public override Color ImageMarginGradientEnd => S;
            public override Color MenuBorder => Theme.Over(Theme.BorderStrong, Theme.Surface);
            public override Color MenuItemBorder => H;
            public override Color MenuItemSelected => H;
            public override Color MenuItemSelectedGradientBegin => H;
            public override Color MenuItemSelectedGradientEnd => H;
            public override Color SeparatorDark => Theme.Over(Theme.Border, Theme.Surface);
            public override Color SeparatorLight => Theme.Over(Theme.Border, Theme.Surface);
        }
    }

    /// <summary>Small modal text prompt on the themed surface (rename page, …).</summary>
    internal static class Dialogs
    {
        private static Form Shell(string title)
        {
            // AutoSize with GrowAndShrink makes the dialog take its size from the content layout.
            var f = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = Theme.Font,
                Padding = new Padding(18, 16, 18, 14),
                BackColor = Theme.Surface, ForeColor = Theme.Text
            };
            // Title bar styling needs a window handle, so it waits for HandleCreated.
            f.HandleCreated += (s, e) => Theme.TitleBar(f);
            return f;
        }
        private static FlowLayoutPanel Buttons(Form f, IconButton ok, IconButton cancel)
        {
            // RightToLeft flow: the first control added (OK) ends up rightmost, and cancel sits to
            // its left.
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 0), BackColor = Theme.Surface };
            row.Controls.Add(ok);
            if (cancel != null) row.Controls.Add(cancel);
            ok.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
            if (cancel != null) cancel.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
            // KeyPreview lets the form see Escape even while the text box has focus.
            f.KeyPreview = true;
            // Escape behaves like cancel in both dialogs.
            f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
            return row;
        }
        public static string Ask(IWin32Window owner, string title, string prompt, string initial, string okWords, string okIcon, string cancelWords)
        {
            // The text box font is disposed together with the form when the dialog returns.
            using (var boxFont = new Font("Segoe UI", 10.5f))
            using (var f = Shell(title))
            {
                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Theme.Surface };
                var lbl = new Label { Text = prompt, AutoSize = true, Margin = new Padding(0, 0, 0, 8), ForeColor = Theme.TextMuted, MaximumSize = new Size(420, 0) };
                var box = new TextBox { Width = 420, Text = initial ?? "", BorderStyle = BorderStyle.FixedSingle, Font = boxFont, BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface), ForeColor = Theme.Text };
                var ok = new IconButton(okIcon, okWords) { Primary = true };
                var no = new IconButton("x", cancelWords);
                layout.Controls.Add(lbl);
                layout.Controls.Add(box);
                layout.Controls.Add(Buttons(f, ok, no));
                f.Controls.Add(layout);
                // Enter clicks OK. SuppressKeyPress stops the key from also reaching the text box.
                box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ok.PerformClick(); } };
                // Focus and selection are set once the form is shown, so typing replaces the
                // initial text.
                f.Shown += (s, e) => { box.Focus(); box.SelectAll(); };
                // Returns the trimmed text, which can be an empty string, on OK. Returns null on
                // cancel, Escape or the window's close button.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
        public static bool Confirm(IWin32Window owner, string title, string text, string yesWords, string yesIcon, string noWords)
        {
            using (var f = Shell(title))
            {
                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Theme.Surface };
                layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 4) });
                var yes = new IconButton(yesIcon, yesWords) { Primary = true };
                var no = new IconButton("x", noWords);
                layout.Controls.Add(Buttons(f, yes, no));
                f.Controls.Add(layout);
                // Initial focus goes to the decline button rather than the confirming one.
                f.Shown += (s, e) => no.Focus();
                // Any close other than the confirm button, including Escape, returns false.
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }

    /// <summary>Click-to-close zoom view of a single page.</summary>
    internal class PreviewForm : Form
    {
        /// <summary>
        /// The form only draws this image; it never disposes it.
        /// </summary>
        private readonly Image _img;
        private float _zoom;
        public PreviewForm(Image img, string title)
        {
            _img = img;
            Text = title;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 1000);
            KeyPreview = true;
            DoubleBuffered = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Close(); };
            // Each wheel event adds or subtracts 0.25 based only on the sign of Delta. The floor
            // of 0 means the page is never drawn smaller than the fitted size.
            MouseWheel += (s, e) => { _zoom = Math.Max(0, _zoom + (e.Delta > 0 ? 0.25f : -0.25f)); Invalidate(); };
            HandleCreated += (s, e) => Theme.TitleBar(this);
            ResizeRedraw = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Bg);
            // Fits the image in the client area minus a 12 px margin per side, then multiplies by
            // 1 + zoom. For an 876×976 client and an 850×1100 image, fit = min(1.002, 0.865) =
            // 0.865, and zoom 0.5 makes it about 1.30.
            float fit = Math.Min((float)(ClientSize.Width - 24) / _img.Width, (float)(ClientSize.Height - 24) / _img.Height) * (1 + _zoom);
            int w = (int)(_img.Width * fit), h = (int)(_img.Height * fit);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Always centered. Once zoomed past the window, the image is cropped equally on both
            // sides, with no scrolling.
            g.DrawImage(_img, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
        }
    }
}
