/*
 * Fills a dark control with a logo placed above its centre during startup. OnPaint first tries the
 * executable's icon through AppIco.Draw; only when that returns false does it draw a substitute: a
 * gradient rounded square holding a white speech bubble with a blue T-shaped mark, all positioned
 * as fractions of one box side.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class BootCover : Control
{
    public BootCover()
    {
        BackColor = Color.FromArgb(17, 18, 20);
        // Double-buffered user painting with redraw on resize keeps the logo placed correctly
        // without flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// d is the diameter of each corner arc; the four quarter arcs run clockwise from the top-left
    /// and CloseFigure joins them.
    /// </summary>
    private static GraphicsPath Round(RectangleF r, float d)
    {
        GraphicsPath path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float size = Dpi.S(Dpi.Sys, 104);
        float x = (Width - size) / 2f;
        // Centred horizontally, then raised by half the side: Height 600 and side 104 give y = 248
        // - 52 = 196.
        float y = (Height - size) / 2f - size / 2f;
        RectangleF box = new RectangleF(x, y, size, size);
        if (AppIco.Draw(g, box, 1f))
            return;

        using (GraphicsPath back = Round(box, size * 0.62f))
        using (LinearGradientBrush gradient = new LinearGradientBrush(box, Color.FromArgb(91, 140, 255), Color.FromArgb(36, 83, 217), 45f))
        {
            g.FillPath(gradient, back);
        }

        RectangleF bubble = new RectangleF(x + size * 0.23f, y + size * 0.25f, size * 0.54f, size * 0.4f);
        using (SolidBrush white = new SolidBrush(Color.White))
        using (SolidBrush blue = new SolidBrush(Color.FromArgb(60, 110, 240)))
        using (GraphicsPath bubblePath = Round(bubble, size * 0.2f))
        {
            g.FillPath(white, bubblePath);
            g.FillPolygon(white, new PointF[]
            {
                new PointF(x + size * 0.33f, y + size * 0.6f),
                new PointF(x + size * 0.33f, y + size * 0.76f),
                new PointF(x + size * 0.5f, y + size * 0.62f)
            });
            // Both bars share a top edge, and the stem is centred at x + 0.5 × size, forming a T.
            g.FillRectangle(blue, x + size * 0.37f, y + size * 0.33f, size * 0.26f, size * 0.07f);
            g.FillRectangle(blue, x + size * 0.465f, y + size * 0.33f, size * 0.07f, size * 0.24f);
        }
    }
}
