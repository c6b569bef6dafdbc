/*
 * Draws the tray menu's small icons in code instead of loading image files. Each public method
 * passes a painting callback to Draw. Draw makes a fresh transparent 16×16 ARGB bitmap at 96 DPI
 * with antialiasing turned on, then runs the callback on it. Shapes are stroked or filled in
 * either the Ink or the Accent colour. Outlines use pens from Pen, which have rounded caps and
 * joins. Every call returns a new bitmap, which the caller owns and should dispose. The aliases
 * pin Color, Graphics, Pen and the point and size types to System.Drawing so other types with the
 * same names cannot capture them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Size = System.Drawing.Size;

namespace ErgoWatchPro.Services;

internal static class TrayMenuIconFactory
{
    /// <summary>
    /// Ink is used for the Open, Break, Options and Exit outlines, and Accent for everything else.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(72, 65, 94);
    private static readonly Color Accent = Color.FromArgb(110, 86, 207);

    public static Image Open() => Draw(g =>
    {
        using var pen = Pen(Ink, 1.7f);
        // The .5 offsets centre strokes on pixel centres. This rectangle spans x 2.5–13.5, which
        // leaves about two pixels of margin inside the 16-pixel canvas.
        g.DrawRectangle(pen, 2.5f, 3.5f, 11, 9);
        g.DrawLine(pen, 3, 6, 13, 6);
    });

    public static Image Monitoring(bool active = false) => Draw(g =>
    {
        using var brush = new SolidBrush(Accent);
        // When active is true the icon is a filled square; otherwise it is a right-pointing
        // triangle.
        if (active)
            g.FillRectangle(brush, 4.5f, 4.5f, 7, 7);
        else
            g.FillPolygon(brush, [new PointF(5, 3), new PointF(13, 8), new PointF(5, 13)]);
    });

    public static Image Break() => Draw(g =>
    {
        using var pen = Pen(Ink, 1.6f);
        g.DrawEllipse(pen, 2.5f, 2.5f, 11, 11);
        // Both hands start at (8,8), the centre of the 2.5–13.5 circle.
        g.DrawLine(pen, 8, 8, 8, 4.5f);
        g.DrawLine(pen, 8, 8, 10.7f, 9.4f);
    });

    public static Image Hud() => Draw(g =>
    {
        using var pen = Pen(Accent, 1.6f);
        g.DrawEllipse(pen, 3, 3, 10, 10);
        // The four ticks stick out past the circle, which has radius 5 around (8,8).
        g.DrawLine(pen, 8, 1.5f, 8, 4);
        g.DrawLine(pen, 8, 12, 8, 14.5f);
        g.DrawLine(pen, 1.5f, 8, 4, 8);
        g.DrawLine(pen, 12, 8, 14.5f, 8);
    });

    public static Image MiniHud() => Draw(g =>
    {
        using var pen = Pen(Accent, 1.5f);
        g.DrawRectangle(pen, 2.5f, 5.5f, 11, 5);
        using var brush = new SolidBrush(Accent);
        g.FillEllipse(brush, 4, 7, 2, 2);
    });

    public static Image Statistics() => Draw(g =>
    {
        using var brush = new SolidBrush(Accent);
        // The bars all end at y 13.5, with heights 5, 8 and 11, so they rise from left to right.
        g.FillRectangle(brush, 2.5f, 8.5f, 2.4f, 5);
        g.FillRectangle(brush, 6.7f, 5.5f, 2.4f, 8);
        g.FillRectangle(brush, 10.9f, 2.5f, 2.4f, 11);
    });

    public static Image Guide() => Draw(g =>
    {
        using var pen = Pen(Accent, 1.5f);
        g.DrawEllipse(pen, 6, 1.8f, 4, 4);
        g.DrawLine(pen, 8, 6, 8, 11);
        g.DrawLine(pen, 4.5f, 8, 11.5f, 8);
        g.DrawLine(pen, 8, 11, 5.5f, 14);
        g.DrawLine(pen, 8, 11, 10.5f, 14);
    });

    public static Image Respiratory() => Draw(g =>
    {
        using var pen = Pen(Accent, 1.45f);
        // In GDI+ angles run clockwise with y pointing down, so a sweep from 0 to 180 degrees
        // draws the lower half of the ellipse.
        g.DrawArc(pen, 2.3f, 5, 11.4f, 7, 0, 180);
        g.DrawLine(pen, 2.5f, 8.5f, 2.5f, 11.2f);
        g.DrawLine(pen, 13.5f, 8.5f, 13.5f, 11.2f);
        g.DrawLine(pen, 4.5f, 8.5f, 11.5f, 8.5f);
        g.DrawLine(pen, 5, 11, 11, 11);
    });

    public static Image Options() => Draw(g =>
    {
        using var pen = Pen(Ink, 1.5f);
        g.DrawLine(pen, 3, 4, 13, 4);
        g.DrawLine(pen, 3, 8, 13, 8);
        g.DrawLine(pen, 3, 12, 13, 12);
        using var brush = new SolidBrush(Accent);
        // Each knob's centre sits on one of the lines; for example, 2.3 + 3.4/2 = 4 matches the
        // line at y 4.
        g.FillEllipse(brush, 5, 2.3f, 3.4f, 3.4f);
        g.FillEllipse(brush, 9, 6.3f, 3.4f, 3.4f);
        g.FillEllipse(brush, 4, 10.3f, 3.4f, 3.4f);
    });

    public static Image Exit() => Draw(g =>
    {
        using var pen = Pen(Ink, 1.6f);
        g.DrawRectangle(pen, 2.5f, 2.5f, 7, 11);
        // The arrow leaves the rectangle's right side and its head points at x 14.
        g.DrawLine(pen, 7.5f, 8, 14, 8);
        g.DrawLine(pen, 11, 5, 14, 8);
        g.DrawLine(pen, 11, 11, 14, 8);
    });

    private static Bitmap Draw(Action<Graphics> paint)
    {
        var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
        // Explicit 96 DPI metadata prevents WPF from interpolating 16 px as 20 px
        // on 125 % displays before the tray component scales back to 16 px.
        bitmap.SetResolution(96f, 96f);
        using var graphics = Graphics.FromImage(bitmap);
        // Clearing to transparent leaves every pixel not painted by the callback see-through in
        // the tray menu.
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The callback runs after the smoothing and offset modes are set, so its shapes are
        // antialiased.
        paint(graphics);
        // The Graphics object is disposed when the method returns, but the bitmap is handed back
        // intact.
        return bitmap;
    }

    /// <summary>
    /// Every caller wraps the pen in using, because each call creates a new pen.
    /// </summary>
    private static Pen Pen(Color color, float width) => new(color, width)
    {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round,
        LineJoin = LineJoin.Round
    };
}
