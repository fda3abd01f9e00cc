/*
 * Shows a borderless, always-on-top confirmation window with a title, wrapped body text and two
 * custom-painted FlatButtons, and returns whether the user accepted. The constructor sizes the
 * form from the measured body text, and OnPaint draws the text into the same layout. The theme
 * colors are static getters shared by the dialog and FlatButton, so both follow the same Look.Pick
 * result. Snapshot lays out a sample dialog and saves it as a PNG without ever showing it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Küçük, çerçevesiz bir onay kutusu.
class DarkDialog : Form
{
    readonly string title, text;
    readonly float k;
    [DllImport("dwmapi")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
    [DllImport("user32")] static extern bool ReleaseCapture();
    [DllImport("user32")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// <summary>
    /// Each getter calls Look.Pick with a dark and a light RGB pair on every access, so BackColor,
    /// the footer fill in OnPaint and FlatButton's corner fill all come from the same choice.
    /// </summary>
    internal static Color Bg { get { return Look.Pick(Color.FromArgb(28, 29, 34), Color.FromArgb(255, 255, 255)); } }
    internal static Color Foot { get { return Look.Pick(Color.FromArgb(22, 23, 27), Color.FromArgb(243, 243, 245)); } }
    internal static Color Tx { get { return Look.Pick(Color.FromArgb(241, 242, 245), Color.FromArgb(27, 28, 31)); } }
    internal static Color Tx2 { get { return Look.Pick(Color.FromArgb(185, 188, 198), Color.FromArgb(68, 71, 79)); } }
    internal static Color NoBg { get { return Look.Pick(Color.FromArgb(22, 23, 27), Color.FromArgb(228, 230, 234)); } }

    /// <summary>
    /// Returns true only when the dialog closes with OK, either from the OK button or Enter.
    /// Cancel, Esc or closing the window any other way gives false, and the dialog is disposed
    /// before the method returns.
    /// </summary>
    public static bool Ask(string title, string text, string ok, string cancel)
    {
        using (var d = new DarkDialog(title, text, ok, cancel))
            return d.ShowDialog() == DialogResult.OK;
    }

    // Örnek bir onay kutusunun ekran görüntüsünü dosyaya yazar.
    public static void Snapshot(string file) {
        using (var d = new DarkDialog("Ekran kontrolü isteği",
            "Deniz bilgisayarını kontrol etmek istiyor. Farenle ve klavyenle senin gibi işlem yapabilir. Yalnızca gerçekten tanıdığın ve güvendiğin birine izin ver.\n\nİstediğin an Ctrl+Alt+Q ile geri alırsın; 15 dk sonra kendiliğinden biter.",
            "İzin ver", "Reddet")) {
            // The dialog is never shown. CreateControl creates the form and button handles so
            // DrawToBitmap can render. Each FlatButton is then repainted through PaintTo into its
            // own bitmap and drawn over its place, so the PNG shows the buttons' custom painting.
            d.CreateControl();
            foreach (Control c in d.Controls) c.CreateControl();
            using (var bmp = new Bitmap(d.Width, d.Height)) {
                d.DrawToBitmap(bmp, new Rectangle(0, 0, d.Width, d.Height));
                using (var g = Graphics.FromImage(bmp))
                    foreach (Control c in d.Controls)
                        if (c as FlatButton != null) {
                            using (var f = new Bitmap(c.Width, c.Height)) {
                                using (var g2 = Graphics.FromImage(f)) ((FlatButton)c).PaintTo(g2);
                                g.DrawImage(f, c.Left, c.Top);
                            }
                        }
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    /// <summary>
    /// Every size goes through Dpi.S with the factor k, which is read once from Dpi.Sys. The height
    /// adds 60 above the body, the wrapped text height th, a 24 gap and the 72 footer that OnPaint
    /// fills.
    /// </summary>
    DarkDialog(string title, string text, string ok, string cancel)
    {
        this.title = title; this.text = text;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Bg;
        DoubleBuffered = true;
        k = Dpi.Sys;
        Text = "Lordanex";
        Font = Dpi.Px("Segoe UI", 10f, k);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        int w = Dpi.S(k, 460);
        // The text is measured at width w minus 48, the same width OnPaint wraps into
        // (ClientSize.Width minus 48), so the computed height matches the drawn text.
        int th = TextRenderer.MeasureText(text, Font, new Size(w - Dpi.S(k, 48), 0), TextFormatFlags.WordBreak).Height;
        ClientSize = new Size(w, Dpi.S(k, 60) + th + Dpi.S(k, 24) + Dpi.S(k, 72));

        var ok1 = new FlatButton(ok, Color.FromArgb(59, 108, 246), Color.White, k) { DialogResult = DialogResult.OK };
        var no = new FlatButton(cancel, NoBg, Tx2, k) { DialogResult = DialogResult.Cancel };
        // The OK button is the larger of 200 and its text width plus 32. Cancel uses the larger of
        // 90 and its text width plus 28.
        int buttonW = Math.Max(Dpi.S(k, 200), TextRenderer.MeasureText(ok, ok1.Font).Width + Dpi.S(k, 32));
        int cancelW = Math.Max(Dpi.S(k, 90), TextRenderer.MeasureText(cancel, no.Font).Width + Dpi.S(k, 28));
        int btnHeight = Dpi.S(k, 38);
        // Both buttons sit 54 above the bottom edge and are 38 tall, so they fall inside the 72
        // footer with 16 to spare below, in unscaled units. OK is 24 from the right edge and
        // Cancel is 8 to its left.
        ok1.SetBounds(ClientSize.Width - Dpi.S(k, 24) - buttonW, ClientSize.Height - Dpi.S(k, 54), buttonW, btnHeight);
        no.SetBounds(ok1.Left - Dpi.S(k, 8) - cancelW, ClientSize.Height - Dpi.S(k, 54), cancelW, btnHeight);
        Controls.Add(ok1); Controls.Add(no);
        // With these set, Enter triggers OK and Esc triggers Cancel, and the buttons' DialogResult
        // values end the modal loop.
        AcceptButton = ok1; CancelButton = no;

        // A left press anywhere on the form releases capture and sends WM_NCLBUTTONDOWN with
        // HTCAPTION, so the borderless window can be dragged as if by a title bar.
        MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
    }

    protected override CreateParams CreateParams {
        // Adds CS_DROPSHADOW to the window class so the borderless form still casts a shadow.
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int r = 2, dark = Look.Light ? 0 : 1;
        // DWM attribute 33 with value 2 requests rounded corners, and attribute 20 turns on dark
        // mode unless Look.Light is set. Return codes are ignored.
        DwmSetWindowAttribute(Handle, 33, ref r, 4);
        DwmSetWindowAttribute(Handle, 20, ref dark, 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int foot = Dpi.S(k, 72);
        using (var b = new SolidBrush(Foot))
            g.FillRectangle(b, 0, ClientSize.Height - foot, ClientSize.Width, foot);
        using (var f = Dpi.Px("Segoe UI Semibold", 14f, k))
            TextRenderer.DrawText(g, title, f, new Point(Dpi.S(k, 24), Dpi.S(k, 22)), Tx);
        // The body rectangle starts at 60 and ends 10 above the footer, because its height is the
        // client height minus the footer minus 70.
        TextRenderer.DrawText(g, text, Font, new Rectangle(Dpi.S(k, 24), Dpi.S(k, 60), ClientSize.Width - Dpi.S(k, 48), ClientSize.Height - foot - Dpi.S(k, 70)), Tx2, TextFormatFlags.WordBreak);
    }
}

/// <summary>
/// A user-painted button that draws a rounded fill in bg with fg text centered. The fill is
/// lightened 15% while the mouse is over it, and MouseEnter and MouseLeave invalidate so it
/// repaints.
/// </summary>
class FlatButton : Button
{
    readonly Color bg, fg;
    bool hover;
    public FlatButton(string text, Color bg, Color fg) : this(text, bg, fg, Dpi.Sys) { }
    public FlatButton(string text, Color bg, Color fg, float k)
    {
        Text = text; this.bg = bg; this.fg = fg;
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        Font = Dpi.Px("Segoe UI Semibold", 10f, k);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        MouseEnter += (s, e) => { hover = true; Invalidate(); };
        MouseLeave += (s, e) => { hover = false; Invalidate(); };
    }

    /// <summary>
    /// Runs the normal OnPaint into any Graphics, clipped to ClientRectangle and using the current
    /// hover state. Snapshot uses it to render buttons offscreen.
    /// </summary>
    public void PaintTo(Graphics g) { OnPaint(new PaintEventArgs(g, ClientRectangle)); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The corners outside the rounded path keep this clear color. It is the parent's
        // BackColor, or DarkDialog.Foot when Top lies within two button heights of the parent's
        // bottom. For example, a top at H-54 with height 38 is below H-76, so the footer color is
        // used.
        g.Clear(Parent != null ? Parent.BackColor : Color.Black);
        if (Parent != null) { if (Top > Parent.ClientSize.Height - Height * 2) g.Clear(DarkDialog.Foot); }
        var c = hover ? ControlPaint.Light(bg, 0.15f) : bg;
        // Subtracting 1 from width and height keeps the right and bottom arcs inside the pixel
        // bounds.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        using (var b = new SolidBrush(c))
        {
            // rad is the arc's bounding size, so each corner radius is rad/2. At height 38 it is
            // 38*18/38 = 18. At height 10 the integer result is 4, which is raised to 8.
            int rad = Math.Max(8, Height * 18 / 38);
            path.AddArc(r.X, r.Y, rad, rad, 180, 90);
            path.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
            path.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
            path.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
            path.CloseFigure();
            g.FillPath(b, path);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
