using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VelmeRio.Ui;

/// <summary>The three tones of badges and notices: "ok", "review" and "blocking".</summary>
internal static class Tone
{
    public static void Get(string tone, out Color ink, out Color back, out Color border)
    {
        if (tone == "blocking") { ink = Theme.Blocking; back = Theme.BlockingBg; border = Theme.BlockingBorder; }
        else if (tone == "review") { ink = Theme.Review; back = Theme.ReviewBg; border = Theme.ReviewBorder; }
        else { ink = Theme.Ok; back = Theme.OkBg; border = Theme.OkBorder; }
    }
}

/// <summary>Rounded button with a line icon and optional words; Primary is filled with the
/// accent, Toggle keeps a Checked state that flips before the Click handlers run.</summary>
internal class IconButton : Control
{
    private string _icon, _words;
    private bool _primary, _checked, _hover;
    private int _height = Theme.S(32);

    public IconButton(string icon, string words = null)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        // Quick repeated presses (move a page up twice) are two clicks, not a double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        _icon = icon; _words = words;
        Margin = new Padding(Theme.S(3));
        Cursor = Cursors.Hand;
        TabStop = true;
        Theme.Changed += Invalidate;
        Fit();
    }

    public string Icon { get => _icon; set { _icon = value; Invalidate(); } }
    public string Words { get => _words; set { _words = value; Fit(); Invalidate(); } }
    public bool Primary { get => _primary; set { _primary = value; Fit(); Invalidate(); } }
    public bool Toggle { get; set; }
    public bool Checked { get => _checked; set { _checked = value; Invalidate(); } }
    public int ButtonHeight { get => _height; set { _height = value; Fit(); } }

    private Font WordsFont => _primary ? Theme.FontBold : Theme.Font;
    private int IconSize => Math.Min(Theme.S(20), _height - Theme.S(14));

    // Square without words; with words: padding, icon, gap, words, padding.
    private void Fit()
    {
        Size = string.IsNullOrEmpty(_words) ? new Size(_height, _height)
            : new Size(Theme.S(12) + IconSize + Theme.S(6) + TextRenderer.MeasureText(_words, WordsFont).Width + Theme.S(14), _height);
    }

    public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

    protected override void OnClick(EventArgs e)
    {
        // A right click opens a menu at most; it is no press.
        if (e is MouseEventArgs m && m.Button != MouseButtons.Left) return;
        if (Toggle) _checked = !_checked;
        Invalidate();
        base.OnClick(e);
    }

    // On key down: a shortcut the window handles first (Ctrl+Enter, KeyPreview) never gets here.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && e.Modifiers == Keys.None && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) PerformClick();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { _hover = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        bool hover = _hover && Enabled;
        Color fill, border, ink;
        if (_primary)
        {
            fill = Enabled ? (hover ? Theme.AccentStrong : Theme.Accent) : Theme.Faded(Theme.Accent, 0.35f);
            border = Color.Transparent;
            ink = Enabled ? Theme.AccentInk : Theme.Faded(Theme.AccentInk, 0.7f);
        }
        else if (_checked)
        {
            fill = Theme.AccentWash; border = Theme.Accent; ink = Theme.Dark ? Theme.AccentStrong : Theme.Accent;
        }
        else
        {
            fill = hover ? Theme.SurfaceHover : Theme.SurfaceRaised;
            border = hover ? Theme.BorderStrong : Theme.Border;
            ink = Theme.Text;
        }
        if (!Enabled && !_primary) { ink = Theme.Faded(Theme.TextFaint, 0.7f); fill = Theme.Faded(fill, 0.5f); }
        Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.S(Theme.RadiusSm), fill, border, 1f);
        int s = IconSize;
        if (string.IsNullOrEmpty(_words))
        {
            Icons.Draw(g, _icon, new RectangleF((Width - s) / 2f, (Height - s) / 2f, s, s), ink, 2f);
            return;
        }
        Icons.Draw(g, _icon, new RectangleF(Theme.S(12), (Height - s) / 2f, s, s), ink, 2f);
        int x = Theme.S(12) + s + Theme.S(6);
        TextRenderer.DrawText(g, _words, WordsFont, new Rectangle(x, 0, Width - x, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}

/// <summary>Pill for a choice (source, colour, profile, language): On marks the chosen one,
/// Modified flags a chosen profile whose settings were changed since.</summary>
internal class Chip : Control
{
    private readonly string _icon;
    private bool _on, _modified, _iconOnly, _hover;
    private Action<Graphics, Rectangle> _swatch;

    public Chip(string text, string icon = null)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
        _icon = icon;
        Font = Theme.Font;
        Height = Theme.S(30);
        Margin = new Padding(Theme.S(3));
        Cursor = Cursors.Hand;
        Text = text;
        Theme.Changed += Invalidate;
        Fit();
    }

    public bool On { get => _on; set { if (_on == value) return; _on = value; Invalidate(); } }
    public bool Modified { get => _modified; set { if (_modified == value) return; _modified = value; Fit(); Invalidate(); } }
    public bool IconOnly { get => _iconOnly; set { _iconOnly = value; Invalidate(); } }
    public object Tag2 { get; set; }
    public Action<Graphics, Rectangle> Swatch { get => _swatch; set { _swatch = value; Invalidate(); } }

    /// <summary>Width for the content at the current height.</summary>
    public void Fit()
    {
        if (_iconOnly) { Width = Height + Theme.S(10); return; }
        int w = Theme.S(12) + TextRenderer.MeasureText(Text ?? "", Font).Width + Theme.S(12);
        if (_icon != null) w += Theme.S(16) + Theme.S(6);
        if (_modified) w += Theme.S(10);
        Width = w;
    }

    protected override void OnTextChanged(EventArgs e) { Fit(); Invalidate(); base.OnTextChanged(e); }
    // A right click opens the profile's menu; it must not also apply the profile.
    protected override void OnClick(EventArgs e) { if (!(e is MouseEventArgs m) || m.Button == MouseButtons.Left) base.OnClick(e); }
    protected override void OnDoubleClick(EventArgs e) { if (!(e is MouseEventArgs m) || m.Button == MouseButtons.Left) base.OnDoubleClick(e); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        bool hover = _hover && Enabled;
        Color fill = _on ? Theme.AccentWash : (hover ? Theme.SurfaceHover : Theme.SurfaceRaised);
        Color border = _on ? (_modified ? Theme.Review : Theme.Accent) : (hover ? Theme.BorderStrong : Theme.Border);
        Color ink = _on ? (Theme.Dark ? Theme.AccentStrong : Theme.Accent) : Theme.Text;
        if (!Enabled) { ink = Theme.Faded(Theme.TextFaint, 0.7f); fill = Theme.Faded(fill, 0.5f); }
        Gfx.Fill(g, new RectangleF(0.75f, 0.75f, Width - 1.5f, Height - 1.5f), Height / 2f, fill, border, _on ? 1.5f : 1f);
        if (_iconOnly)
        {
            int d = Theme.S(18);
            var box = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            if (_swatch != null) { var st = g.Save(); _swatch(g, Rectangle.Inflate(box, -1, -1)); g.Restore(st); }
            else Icons.Draw(g, _icon, box, ink, 2f);
            return;
        }
        int x = Theme.S(12);
        if (_icon != null)
        {
            Icons.Draw(g, _icon, new RectangleF(x, (Height - Theme.S(16)) / 2f, Theme.S(16), Theme.S(16)), ink, 2f);
            x += Theme.S(16) + Theme.S(6);
        }
        int tw = TextRenderer.MeasureText(Text ?? "", Font).Width;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (_modified)
            using (var b = new SolidBrush(Theme.Review))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(b, x + tw + Theme.S(3), Height / 2f - Theme.S(3), Theme.S(6), Theme.S(6));
            }
    }
}

/// <summary>Rounded surface with a head row (title, meta and badges left, actions right) and
/// a Body filling the rest.</summary>
internal class Card : Panel
{
    private readonly Panel _head;
    private bool _placing;

    public Label TitleLabel { get; }
    public Label Meta { get; }
    public FlowLayoutPanel Badges { get; }
    public FlowLayoutPanel Actions { get; }
    public Panel Body { get; }
    public int HeadHeight => _head.Height;

    public Card(string title)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Padding = new Padding(Theme.S(14), Theme.S(4), Theme.S(14), Theme.S(12));
        Margin = new Padding(0, 0, 0, Theme.S(10));
        TitleLabel = new Label { Text = title, AutoSize = true, Font = Theme.FontTitle, Margin = new Padding(0) };
        Meta = new Label { AutoSize = true, Font = Theme.FontSmall, Margin = new Padding(0) };
        Badges = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        Actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        _head = new Panel { Dock = DockStyle.Top, Height = Theme.S(44) };
        _head.Controls.AddRange(new Control[] { TitleLabel, Meta, Badges, Actions });
        _head.Layout += delegate { Place(); };
        foreach (Control c in _head.Controls) c.SizeChanged += delegate { Place(); };
        Body = new Panel { Dock = DockStyle.Fill };
        // The last added docks first: the head takes the top, the body the rest.
        Controls.Add(Body); Controls.Add(_head);
        Theme.Changed += Restyle;
        Restyle();
    }

    // Title, meta and badges from the left, each centred on the head row; actions at the right.
    private void Place()
    {
        if (_placing) return;
        _placing = true;
        int h = _head.Height, x = 0;
        foreach (Control c in new Control[] { TitleLabel, Meta, Badges })
        {
            Size ps = c.GetPreferredSize(Size.Empty);
            c.SetBounds(x, (h - ps.Height) / 2, ps.Width, ps.Height);
            if (ps.Width > 0 && c.Visible) x += ps.Width + Theme.S(8);
        }
        Size pa = Actions.GetPreferredSize(Size.Empty);
        Actions.SetBounds(_head.Width - pa.Width, (h - pa.Height) / 2, pa.Width, pa.Height);
        _placing = false;
    }

    private void Restyle()
    {
        _head.BackColor = Body.BackColor = Badges.BackColor = Actions.BackColor = TitleLabel.BackColor = Meta.BackColor = Theme.Surface;
        TitleLabel.ForeColor = Theme.Text;
        Meta.ForeColor = Theme.TextMuted;
        Invalidate(true);
    }

    protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Gfx.ParentBack(this));
        Gfx.Fill(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.S(Theme.Radius), Theme.Surface, Theme.Border, 1f);
    }
}

/// <summary>Small pill with a tone, an icon and a few words (the device state).</summary>
internal class Badge : Control
{
    private string _tone = "ok", _icon, _text = "";

    public Badge()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Margin = new Padding(0, 0, Theme.S(6), 0);
        Size = new Size(Theme.S(40), Theme.S(22));
        Theme.Changed += Invalidate;
    }

    public void Set(string tone, string icon, string text)
    {
        _tone = tone; _icon = icon; _text = text ?? "";
        Size = new Size(Theme.S(8) + Theme.S(14) + Theme.S(5) + TextRenderer.MeasureText(_text, Theme.FontSmallBold).Width + Theme.S(10), Theme.S(22));
        Invalidate();
    }

    protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Tone.Get(_tone, out Color ink, out Color back, out Color border);
        Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Height / 2f, back, border, 1f);
        Icons.Draw(g, _icon, new RectangleF(Theme.S(8), (Height - Theme.S(14)) / 2f, Theme.S(14), Theme.S(14)), ink, 2.2f);
        int x = Theme.S(8) + Theme.S(14) + Theme.S(5);
        TextRenderer.DrawText(g, _text, Theme.FontSmallBold, new Rectangle(x, 0, Width - x, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}

/// <summary>Message strip above the scan card: tone, icon, text, optional extra buttons and a
/// close button; it shows itself and may hide itself after a while.</summary>
internal class Notice : Control
{
    private string _tone = "ok", _icon, _text = "";
    private readonly IconButton _close = new IconButton("x") { ButtonHeight = Theme.S(28) };
    private readonly List<Control> _extra = new List<Control>();
    private readonly Timer _timer = new Timer();
    private int _textRight;

    public Notice()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Visible = false;
        Height = Theme.S(44);
        Margin = new Padding(0, 0, 0, Theme.S(10));
        _close.Click += delegate { Visible = false; };
        Controls.Add(_close);
        _timer.Tick += delegate { _timer.Stop(); Visible = false; };
        Theme.Changed += Invalidate;
    }

    public void Show(string tone, string icon, string text, int autoHideSec, params Control[] extra)
    {
        _tone = tone; _icon = icon; _text = text ?? "";
        // The extra buttons belong to one message; the next message brings its own.
        foreach (Control c in _extra) { Controls.Remove(c); c.Dispose(); }
        _extra.Clear();
        if (extra != null) foreach (Control c in extra) { _extra.Add(c); Controls.Add(c); }
        _timer.Stop();
        if (autoHideSec > 0) { _timer.Interval = autoHideSec * 1000; _timer.Start(); }
        Visible = true;
        PerformLayout();
        Invalidate();
    }

    public void CloseTip(string text) => Tips.Set(_close, text, null);

    private int TextLeft => Theme.S(12) + Theme.S(18) + Theme.S(10);

    // Close button at the right edge, the extra controls to its left; the text wraps in what is
    // left and the strip grows to fit it.
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int x = Width - Theme.S(8);
        x -= _close.Width; _close.Location = new Point(x, (Height - _close.Height) / 2);
        for (int i = _extra.Count - 1; i >= 0; i--)
        {
            x -= Theme.S(6) + _extra[i].Width;
            _extra[i].Location = new Point(x, (Height - _extra[i].Height) / 2);
        }
        _textRight = x - Theme.S(8);
        int th = TextRenderer.MeasureText(_text, Theme.Font, new Size(Math.Max(1, _textRight - TextLeft), 0), TextFormatFlags.WordBreak).Height;
        int want = Math.Max(Theme.S(44), th + Theme.S(20));
        if (Height != want) Height = want;
    }

    protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; _timer.Dispose(); base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Tone.Get(_tone, out Color ink, out Color back, out Color border);
        Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.S(Theme.Radius), back, border, 1f);
        int s = Theme.S(18);
        Icons.Draw(g, _icon, new RectangleF(Theme.S(12), (Height - s) / 2f, s, s), ink, 2f);
        TextRenderer.DrawText(g, _text, Theme.Font, new Rectangle(TextLeft, 0, Math.Max(1, _textRight - TextLeft), Height), Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}

/// <summary>Drop-down list painted from the theme; items are drawn by ItemPainter when set,
/// else as Describe(item) or the item's own text.</summary>
internal class ThemedCombo : ComboBox
{
    public Action<Graphics, Rectangle, object, bool> ItemPainter { get; set; }
    public Func<object, string> Describe { get; set; }

    public ThemedCombo()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        ItemHeight = Theme.S(24);
        Font = Theme.Font;
        Margin = new Padding(Theme.S(3), Theme.S(4), Theme.S(3), Theme.S(3));
        Theme.Changed += Restyle;
        Restyle();
    }

    private void Restyle()
    {
        BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
        ForeColor = Theme.Text;
        Invalidate();
    }

    protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        // The closed box's own text comes with ComboBoxEdit; only list rows get the highlight.
        bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var b = new SolidBrush(selected ? Theme.Over(Theme.AccentWash, Theme.Surface) : BackColor)) g.FillRectangle(b, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        object item = Items[e.Index];
        if (ItemPainter != null) { ItemPainter(g, e.Bounds, item, selected); return; }
        string text = Describe != null ? Describe(item) : item?.ToString();
        var r = new Rectangle(e.Bounds.X + Theme.S(6), e.Bounds.Y, e.Bounds.Width - Theme.S(6), e.Bounds.Height);
        TextRenderer.DrawText(g, text, Font, r, Enabled ? Theme.Text : Theme.TextFaint,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

/// <summary>One shared tooltip, painted from the theme: a bold title over the explanation.</summary>
internal static class Tips
{
    // ShowAlways: the tips also show while another window (or none, as under Xvfb) is active.
    private static readonly ToolTip T = new ToolTip { OwnerDraw = true, ShowAlways = true, AutoPopDelay = 20000, InitialDelay = 500, ReshowDelay = 100 };
    // Weak keys: page tiles and profile chips come and go; their texts go with them.
    private static readonly ConditionalWeakTable<Control, string[]> Texts = new ConditionalWeakTable<Control, string[]>();
    private static readonly TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

    static Tips()
    {
        T.Popup += delegate(object s, PopupEventArgs e)
        {
            if (e.AssociatedControl == null || !Texts.TryGetValue(e.AssociatedControl, out string[] t)) return;
            Size a = TextRenderer.MeasureText(t[0], Theme.FontBold, Size.Empty, Flags);
            Size b = t[1] == null ? Size.Empty : TextRenderer.MeasureText(t[1], Theme.Font, Size.Empty, Flags);
            e.ToolTipSize = new Size(Math.Max(a.Width, b.Width) + Theme.S(20), a.Height + (t[1] == null ? 0 : b.Height + Theme.S(4)) + Theme.S(14));
        };
        T.Draw += delegate(object s, DrawToolTipEventArgs e)
        {
            var g = e.Graphics;
            using (var bg = new SolidBrush(Theme.Over(Theme.SurfaceRaised, Theme.Surface))) g.FillRectangle(bg, e.Bounds);
            using (var pen = new Pen(Theme.Over(Theme.BorderStrong, Theme.Surface))) g.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            string[] t = e.AssociatedControl != null && Texts.TryGetValue(e.AssociatedControl, out string[] v) ? v : new[] { e.ToolTipText, null };
            var at = new Point(e.Bounds.X + Theme.S(10), e.Bounds.Y + Theme.S(7));
            TextRenderer.DrawText(g, t[0], Theme.FontBold, at, Theme.Text, Flags);
            if (t[1] != null)
                TextRenderer.DrawText(g, t[1], Theme.Font, new Point(at.X, at.Y + TextRenderer.MeasureText(t[0], Theme.FontBold, Size.Empty, Flags).Height + Theme.S(4)), Theme.TextMuted, Flags);
        };
    }

    /// <summary>Text may be null: the title alone is the tip.</summary>
    public static void Set(Control c, string title, string text)
    {
        Texts.Remove(c);
        Texts.Add(c, new[] { title ?? "", string.IsNullOrEmpty(text) ? null : text });
        T.SetToolTip(c, string.IsNullOrEmpty(text) ? title : text);
    }
}
