/*
 * Holds the app's shared palette, corner radii, fonts and DPI scale for a WinForms UI, with one
 * dark and one light color set written into the same static fields. The static constructor loads
 * the dark set, and Set swaps sets only when the mode really changes, then raises Changed so
 * subscribers can re-read the fields. InitScale measures screen DPI once, and S converts sizes
 * given for 96 DPI by that factor. Helpers flatten translucent colors for GDI drawing and ask
 * Windows to theme title bars and scrollbars to match the current mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelmeRio.Ui;

internal static class Theme
{
    /// <summary>
    /// These are plain mutable fields that Apply reassigns on each mode switch, so any code that
    /// copied a color keeps the old one unless it handles Changed.
    /// </summary>
    public static Color Bg;
    public static Color Surface;
    public static Color SurfaceRaised;
    public static Color SurfaceHover;
    public static Color Sunk;
    public static Color Border;
    public static Color BorderStrong;
    public static Color Text;
    public static Color TextMuted;
    public static Color TextFaint;
    public static Color Accent;
    public static Color AccentStrong;
    public static Color AccentInk;
    public static Color AccentWash;
    public static Color Blocking;
    public static Color BlockingBg;
    public static Color BlockingBorder;
    public static Color Review;
    public static Color ReviewBg;
    public static Color ReviewBorder;
    public static Color Ok;
    public static Color OkBg;
    public static Color OkBorder;
    public static Color InfoBg;

    /// <summary>
    /// Starts true to agree with the dark set loaded by the static constructor.
    /// </summary>
    public static bool Dark { get; private set; } = true;

    // 1 at 96 DPI.
    public static float Scale { get; set; } = 1f;
    /// <summary>
    /// Uses Math.Round's default banker's rounding: with Scale 1.5, S(10) is 15 and S(7) is 10,
    /// since 10.5 rounds to the even neighbor.
    /// </summary>
    public static int S(int v) => (int)System.Math.Round(v * Scale);

    public static void InitScale()
    {
        try
        {
            // A Graphics for the zero window handle reads the screen's DPI; 144 DPI gives Scale
            // 1.5, and Max keeps it from dropping below 1 on low-DPI screens.
            using var g = Graphics.FromHwnd(System.IntPtr.Zero);
            Scale = System.Math.Max(1f, g.DpiX / 96f);
        }
        catch { Scale = 1f; }
    }

    /// <summary>
    /// Calls Apply rather than Set, because Set would return early while Dark is already true and
    /// would leave the fields unset.
    /// </summary>
    static Theme() => Apply(true);

    public static event System.Action? Changed;

    public static void Set(bool dark)
    {
        // Returning here means Changed fires only on an actual change of mode.
        if (dark == Dark) return;
        Apply(dark);
        Changed?.Invoke();
    }

    static void Apply(bool dark)
    {
        Dark = dark;
        if (dark)
        {
            Bg = Hex("0b0d0e"); Surface = Hex("15181a"); SurfaceRaised = Hex("1b1f21"); SurfaceHover = Hex("202527"); Sunk = Hex("101314");
            // Eight-digit strings carry alpha in the last two digits, so these borders are
            // translucent white over whatever lies beneath.
            Border = Hex("ffffff1f"); BorderStrong = Hex("ffffff33");
            Text = Hex("eef0ee"); TextMuted = Hex("9aa0a4"); TextFaint = Hex("8a9094");
            Accent = Hex("4db383"); AccentStrong = Hex("63c795"); AccentInk = Hex("08130d"); AccentWash = Hex("4db3831f");
            Blocking = Hex("ff7d77"); BlockingBg = Hex("2c1514"); BlockingBorder = Hex("542126");
            Review = Hex("ffc45c"); ReviewBg = Hex("2a2110"); ReviewBorder = Hex("5a4412");
            Ok = Hex("5cc492"); OkBg = Hex("14281f"); OkBorder = Hex("1c4632");
            InfoBg = Hex("1b1f21");
        }
        else
        {
            Bg = Hex("f3f4f2"); Surface = Hex("ffffff"); SurfaceRaised = Hex("f7f8f6"); SurfaceHover = Hex("eceeea"); Sunk = Hex("f0f2ee");
            Border = Hex("00000014"); BorderStrong = Hex("00000029");
            Text = Hex("17201b"); TextMuted = Hex("4f5a54"); TextFaint = Hex("66716b");
            Accent = Hex("1f8a5a"); AccentStrong = Hex("176f48"); AccentInk = Hex("ffffff"); AccentWash = Hex("1f8a5a1a");
            Blocking = Hex("b3261e"); BlockingBg = Hex("fbe9e7"); BlockingBorder = Hex("efb8b3");
            Review = Hex("8a5a00"); ReviewBg = Hex("fff2d1"); ReviewBorder = Hex("f0d38f");
            Ok = Hex("1f7a48"); OkBg = Hex("e3f3ea"); OkBorder = Hex("b7dcc6");
            InfoBg = Hex("eceeea");
        }
    }

    /// <summary>
    /// Reads RRGGBB with an optional trailing AA; "ffffff1f" gives white at alpha 31, and six-digit
    /// strings get full alpha 255.
    /// </summary>
    static Color Hex(string h) => Color.FromArgb(
        h.Length >= 8 ? Convert.ToInt32(h.Substring(6, 2), 16) : 255,
        Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));

    // Flatten a translucent color onto a known background for owner-drawn GDI.
    public static Color Over(Color top, Color under)
    {
        // Alpha blend with truncation: top white at alpha 128 over black gives a of about 0.502
        // and channels of 128; the result is always opaque.
        float a = top.A / 255f;
        return Color.FromArgb(255,
            (int)(top.R * a + under.R * (1 - a)),
            (int)(top.G * a + under.G * (1 - a)),
            (int)(top.B * a + under.B * (1 - a)));
    }

    // Scale a color's alpha by the given factor.
    public static Color Faded(Color c, float alpha) => Color.FromArgb((int)(c.A * alpha), c);

    // GDI+ substitutes another family for one that isn't installed; compare the resulting name.
    static bool FontExists(string name)
    {
        // The probe font is disposed at once; only its resolved family name is kept.
        using var test = new Font(name, 9f);
        return test.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    public const int Radius = 10;
    public const int RadiusSm = 6;

    /// <summary>
    /// Sizes are in points, so they are not passed through S.
    /// </summary>
    public static readonly Font Font = new("Segoe UI", 9.75f);
    public static readonly Font FontBold = new("Segoe UI Semibold", 9.75f);
    public static readonly Font FontSmall = new("Segoe UI", 8.5f);
    public static readonly Font FontSmallBold = new("Segoe UI Semibold", 8.5f);
    public static readonly Font FontTitle = new("Segoe UI Semibold", 11f);
    /// <summary>
    /// Resolved once during type initialization, falling back to Consolas when Cascadia Mono is not
    /// installed.
    /// </summary>
    public static readonly Font FontMono = new(FontExists("Cascadia Mono") ? "Cascadia Mono" : "Consolas", 9f);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attr, ref int value, int size);

    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(System.IntPtr hwnd, string app, string? idList);

    // light/dark the non-client title bar to match. DWMWA_USE_IMMERSIVE_DARK_MODE is 20 on Win11+,
    // 19 on Win10; try both and ignore failure (it's cosmetic).
    public static void TitleBar(Form f)
    {
        // Without a window handle there is nothing to set, so callers must call this again once
        // the handle exists.
        if (!f.IsHandleCreated) return;
        int on = Dark ? 1 : 0;
        try
        {
            // A nonzero HRESULT means attribute 20 was refused, so the older id 19 is tried; 4 is
            // the byte size of the int flag.
            if (DwmSetWindowAttribute(f.Handle, 20, ref on, 4) != 0)
                DwmSetWindowAttribute(f.Handle, 19, ref on, 4);
        }
        catch { }
    }

    // Scrollbar skin for list boxes / scroll panels.
    public static void Scrollbars(Control c)
    {
        if (!c.IsHandleCreated) return;
        // Passing null for the id list applies the named theme to the whole control.
        try { SetWindowTheme(c.Handle, Dark ? "DarkMode_Explorer" : "Explorer", null); } catch { }
    }
}
