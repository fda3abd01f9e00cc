/*
 * Shows a small borderless, theme-colored window while an update downloads, drawing a progress bar
 * and a skip link. When the window is first shown, a worker thread runs Updater.Download and
 * passes each changed percentage to the UI thread, which repaints. On completion it sets Done and
 * closes the window. The skip link closes it at once, leaving Done false, which AtStartup reads
 * after Application.Run returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal class UpdateSplash : Form
{
    readonly Updater.Info info;
    int pct;
    bool hoverSkip;
    /// <summary>
    /// Set on the UI thread just before Close, so readers see it after the message loop ends.
    /// </summary>
    public bool Done;
    /// <summary>
    /// Hit area of the skip link, used by the mouse handlers and as the text box when painting.
    /// </summary>
    Rectangle skip;
    static readonly Color Ac = Color.FromArgb(59, 108, 246);
    /// <summary>
    /// Scale factor passed to every Dpi.S and Dpi.Px call.
    /// </summary>
    readonly float k;

    [DllImport("dwmapi", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    /// <summary>
    /// Each color passes a dark shade, then a light shade, to Look.Pick.
    /// </summary>
    static Color Bg { get { return Look.Pick(Color.FromArgb(22, 23, 27), Color.FromArgb(255, 255, 255)); } }
    static Color Line { get { return Look.Pick(Color.FromArgb(42, 43, 49), Color.FromArgb(227, 227, 230)); } }
    static Color Tx { get { return Look.Pick(Color.FromArgb(241, 242, 245), Color.FromArgb(27, 28, 31)); } }
    static Color Mut { get { return Look.Pick(Color.FromArgb(125, 128, 140), Color.FromArgb(107, 111, 120)); } }
    static Color Track { get { return Look.Pick(Color.FromArgb(46, 48, 55), Color.FromArgb(227, 229, 233)); } }

    public UpdateSplash(Updater.Info info)
    {
        this.info = info;
        k = Dpi.Sys;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Size = new Size(Dpi.S(k, 400), Dpi.S(k, 150));
        BackColor = Bg;
        DoubleBuffered = true;
        Text = "Chatkie güncelleniyor";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        // Anchored to the bottom-right corner: at scale 1 the 400×150 window gives (280, 110, 104,
        // 26), leaving a 16-pixel right margin.
        skip = new Rectangle(Width - Dpi.S(k, 120), Height - Dpi.S(k, 40), Dpi.S(k, 104), Dpi.S(k, 26));
        Shown += StartDownload;

        MouseMove += delegate(object s, MouseEventArgs e)
        {
            bool h = skip.Contains(e.Location);
            // Cursor change and repaint happen only when the hover state flips, not on every move.
            if (h != hoverSkip) { hoverSkip = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
        };
        MouseClick += delegate(object s, MouseEventArgs e) { if (skip.Contains(e.Location)) Close(); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // Set here because the attribute needs the native window handle; the return value is
        // ignored.
        base.OnHandleCreated(e);
        int dark = 2;
        DwmSetWindowAttribute(Handle, 33, ref dark, 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
        using (Pen p = new Pen(Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        using (Font f = Dpi.Px("Segoe UI Semibold", 12.5f, k, FontStyle.Regular))
            TextRenderer.DrawText(g, "Chatkie güncelleniyor", f, new Point(Dpi.S(k, 22), Dpi.S(k, 20)), Tx);
        using (Font f = Dpi.Px("Segoe UI", 9.5f, k, FontStyle.Regular))
            TextRenderer.DrawText(g, Updater.CurrentText + "  →  " + info.Text + "   ·   %" + pct,
                f, new Point(Dpi.S(k, 23), Dpi.S(k, 48)), Mut);
        Rectangle bar = new Rectangle(Dpi.S(k, 24), Dpi.S(k, 80), Width - Dpi.S(k, 48), Dpi.S(k, 6));
        using (SolidBrush b = new SolidBrush(Track)) g.FillRectangle(b, bar);
        // At scale 1 the bar is 352 pixels wide, so 40 percent fills 140.
        if (pct > 0) using (SolidBrush b = new SolidBrush(Ac)) g.FillRectangle(b, bar.X, bar.Y, bar.Width * pct / 100, bar.Height);
        using (Font f = Dpi.Px("Segoe UI", 9.5f, k, FontStyle.Regular))
            TextRenderer.DrawText(g, "Şimdi değil", f, skip, hoverSkip ? Tx : Mut,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }

    void StartDownload(object s, EventArgs e)
    {
        new Thread(delegate()
        {
            bool ok = Updater.Download(info, delegate(int p2)
            {
                // Download reports after every 64 KB chunk, so most calls repeat the same
                // percentage; only changes trigger a repaint.
                if (p2 != pct)
                {
                    pct = p2;
                    // Invalidate is marshalled to the UI thread; once the window is gone
                    // BeginInvoke throws and the error is ignored.
                    try { BeginInvoke(new Action(Invalidate)); } catch { }
                }
            });
            // A failed download also ends here, with Done false.
            try { BeginInvoke(new Action(delegate() { Done = ok; Close(); })); } catch { }
        }) { IsBackground = true }.Start();
    }
}
