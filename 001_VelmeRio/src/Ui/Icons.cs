using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelmeRio.Ui;

/// <summary>
/// Line icons drawn on a 24×24 grid and scaled into the given box: stroked with round caps and
/// joins, so they read like one icon set at any size. An unknown name draws nothing.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Width is the stroke on the 24-unit grid, so it scales with the box: 2 in a 24 px box is
    /// 2 px, in a 16 px box 1.33 px.
    /// </summary>
    public static void Draw(Graphics g, string name, RectangleF r, Color c, float width)
    {
        if (string.IsNullOrEmpty(name) || r.Width <= 0 || r.Height <= 0) return;
        float s = Math.Min(r.Width, r.Height) / 24f;
        var st = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(r.X + (r.Width - 24 * s) / 2, r.Y + (r.Height - 24 * s) / 2);
        g.ScaleTransform(s, s);
        using (var p = new Pen(c, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (var b = new SolidBrush(c))
            Paint(g, p, b, name);
        g.Restore(st);
    }

    /// <summary>A square bitmap of the icon, e.g. for menu items.</summary>
    public static Bitmap Bitmap(string name, int size, Color c)
    {
        var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp)) Draw(g, name, new RectangleF(0, 0, size, size), c, 2f);
        return bmp;
    }

    static void Paint(Graphics g, Pen p, Brush b, string name)
    {
        void L(float x1, float y1, float x2, float y2) => g.DrawLine(p, x1, y1, x2, y2);
        void Poly(params float[] v)
        {
            var pts = new PointF[v.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(v[2 * i], v[2 * i + 1]);
            g.DrawLines(p, pts);
        }
        void Box(float x, float y, float w, float h, float rad) { using (var path = Gfx.Round(new RectangleF(x, y, w, h), rad)) g.DrawPath(p, path); }
        void Circle(float cx, float cy, float rad) => g.DrawEllipse(p, cx - rad, cy - rad, 2 * rad, 2 * rad);
        void Dot(float cx, float cy, float rad) => g.FillEllipse(b, cx - rad, cy - rad, 2 * rad, 2 * rad);
        // Two short strokes back from the tip (x, y) against the direction (dx, dy) it points.
        void Head(float x, float y, float dx, float dy, float len)
        {
            float n = (float)Math.Sqrt(dx * dx + dy * dy); dx /= n; dy /= n;
            const float k = 0.707f;
            L(x, y, x - len * (dx * k - dy * k), y - len * (dy * k + dx * k));
            L(x, y, x - len * (dx * k + dy * k), y - len * (dy * k - dx * k));
        }
        // Rotation arrow: three quarters of a circle from the top, with its head at the top.
        void Turn(bool cw)
        {
            g.DrawArc(p, 5, 6, 14, 14, 270, cw ? -270 : 270);
            Head(12, 6, cw ? 1 : -1, 0, 3.5f);
        }

        switch (name)
        {
            case "scan":
                Poly(3, 8, 3, 3, 8, 3); Poly(16, 3, 21, 3, 21, 8); Poly(21, 16, 21, 21, 16, 21); Poly(8, 21, 3, 21, 3, 16);
                L(7, 12, 17, 12);
                break;
            case "ocr":
                Poly(3, 7, 3, 3, 7, 3); Poly(17, 3, 21, 3, 21, 7); Poly(21, 17, 21, 21, 17, 21); Poly(7, 21, 3, 21, 3, 17);
                L(8, 8, 16, 8); L(12, 8, 12, 17);
                break;
            case "sun":
                Circle(12, 12, 4);
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    L(12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a), 12 + 9.5f * (float)Math.Cos(a), 12 + 9.5f * (float)Math.Sin(a));
                }
                break;
            case "moon":
                // Outer circle (12,12) r 9 minus a circle (17,7) r 7; the arcs meet at 4.9° and
                // 265.1° on the outer circle (55.5° and 214.5° on the inner one).
                using (var path = new GraphicsPath())
                {
                    path.AddArc(3, 3, 18, 18, 4.9f, 260.2f);
                    path.AddArc(10, 0, 14, 14, 214.5f, -159f);
                    path.CloseFigure();
                    g.DrawPath(p, path);
                }
                break;
            case "journal":
                Box(5, 3, 14, 18, 2); L(9, 8, 15, 8); L(9, 12, 15, 12); L(9, 16, 13, 16);
                break;
            case "plus":
                L(12, 5, 12, 19); L(5, 12, 19, 12);
                break;
            case "x":
                L(6, 6, 18, 18); L(18, 6, 6, 18);
                break;
            case "refresh":
                // Clockwise from 20° to 310°; the head sits at the end, pointing along the turn.
                g.DrawArc(p, 4, 4, 16, 16, 20, 290);
                Head(12 + 8 * (float)Math.Cos(310 * Math.PI / 180), 12 + 8 * (float)Math.Sin(310 * Math.PI / 180), 0.77f, 0.64f, 4);
                break;
            case "link":
                {
                    var st = g.Save();
                    g.TranslateTransform(12, 12); g.RotateTransform(-45); g.TranslateTransform(-12, -12);
                    Box(1.5f, 8.5f, 12, 7, 3.5f); Box(10.5f, 8.5f, 12, 7, 3.5f);
                    g.Restore(st);
                }
                break;
            case "platen":
                // Flatbed: the base with its light bar and the lid lifted.
                Box(2, 12, 20, 8, 2); L(6, 16, 12, 16);
                g.DrawPolygon(p, new[] { new PointF(3, 9), new PointF(19, 3), new PointF(20, 5.5f), new PointF(4, 11.5f) });
                break;
            case "feeder":
                // A sheet standing in the feeder slot, going in.
                Box(2, 14, 20, 6, 2); Poly(6, 14, 8, 2, 18, 2, 16, 14);
                L(12, 5, 12, 10.5f); Head(12, 10.5f, 0, 1, 3);
                break;
            case "duplex":
                // Two sides: a sheet with another one behind it.
                Box(4, 7, 11, 14, 1.5f); Poly(8, 7, 8, 3, 20, 3, 20, 17, 15, 17);
                break;
            case "scanner":
                Box(2, 10, 20, 9, 2); Poly(6, 10, 7, 5, 17, 5, 18, 10); L(6, 14.5f, 13, 14.5f); Dot(17.5f, 14.5f, 1.2f);
                break;
            case "settings":
                Circle(12, 12, 3); Circle(12, 12, 7);
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4 + Math.PI / 8;
                    L(12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a), 12 + 9.5f * (float)Math.Cos(a), 12 + 9.5f * (float)Math.Sin(a));
                }
                break;
            case "rotate-ccw": Turn(false); break;
            case "rotate-cw": Turn(true); break;
            case "arrow-up": L(12, 19, 12, 5); Head(12, 5, 0, -1, 7); break;
            case "arrow-down": L(12, 5, 12, 19); Head(12, 19, 0, 1, 7); break;
            case "arrow-left": L(19, 12, 5, 12); Head(5, 12, -1, 0, 7); break;
            case "trash":
                L(4, 7, 20, 7); Poly(9, 7, 9, 4, 15, 4, 15, 7); Poly(6, 7, 7, 20, 17, 20, 18, 7);
                L(10, 11, 10, 16); L(14, 11, 14, 16);
                break;
            case "image":
                Box(3, 4, 18, 16, 2); Circle(8.5f, 9.5f, 1.5f); Poly(3.5f, 18, 9, 12.5f, 13, 16.5f, 16, 13.5f, 20.5f, 18);
                break;
            case "mail":
                Box(3, 5, 18, 14, 2); Poly(3.5f, 7, 12, 13, 20.5f, 7);
                break;
            case "compress":
                // Shrink: two arrows meeting at a line.
                Poly(8, 3, 12, 7, 16, 3); L(12, 7, 12, 2); Poly(8, 21, 12, 17, 16, 21); L(12, 17, 12, 22);
                L(4, 12, 20, 12);
                break;
            case "save":
                g.DrawPolygon(p, new[] { new PointF(4, 4), new PointF(17, 4), new PointF(20, 7), new PointF(20, 20), new PointF(4, 20) });
                Poly(8, 20, 8, 14, 16, 14, 16, 20); Poly(8, 4, 8, 8, 15, 8, 15, 4);
                break;
            case "eye":
                using (var path = new GraphicsPath())
                {
                    path.AddBezier(2, 12, 7, 4, 17, 4, 22, 12);
                    path.AddBezier(22, 12, 17, 20, 7, 20, 2, 12);
                    g.DrawPath(p, path);
                }
                Circle(12, 12, 3);
                break;
            case "copy":
                Box(9, 9, 12, 12, 2); Poly(5, 15, 3, 15, 3, 3, 15, 3, 15, 5);
                break;
            case "folder":
                g.DrawPolygon(p, new[] { new PointF(3, 5), new PointF(9, 5), new PointF(11, 8), new PointF(21, 8), new PointF(21, 19), new PointF(3, 19) });
                break;
            case "check-circle":
                Circle(12, 12, 9); Poly(8, 12, 11, 15, 16, 9);
                break;
            case "x-circle":
                Circle(12, 12, 9); L(9, 9, 15, 15); L(15, 9, 9, 15);
                break;
            case "alert":
                g.DrawPolygon(p, new[] { new PointF(12, 3), new PointF(22, 20), new PointF(2, 20) });
                L(12, 9, 12, 14); Dot(12, 17, 1.2f);
                break;
            case "clock":
                Circle(12, 12, 9); Poly(12, 7, 12, 12, 15.5f, 14);
                break;
            case "edit":
                g.DrawPolygon(p, new[] { new PointF(4, 20), new PointF(5, 15), new PointF(16, 4), new PointF(20, 8), new PointF(9, 19) });
                L(14, 6, 18, 10);
                break;
        }
    }
}
