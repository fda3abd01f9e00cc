/*
 * Base for borderless, always-on-top windows that paint themselves. The constructor sets the
 * frame, the colour and a DPI-scaled font. OnPaint turns on ClearType text hinting and hands the
 * Graphics to each subclass's Draw. SavePng runs that same painting, plus any FlatButton children,
 * into a PNG without the window being shown.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

// Çerçevesiz, kendini baştan sona çizen küçük pencerelerin ortak tabanı: DarkDialog'un renkleri,
// Dpi ölçeği, Segoe UI; Snapshot'lar için pencereyi göstermeden PNG'ye çizme.
abstract class DrawnForm : Form
{
    internal static readonly Color Accent = Color.FromArgb(59, 108, 246);
    /// <summary>
    /// Scale factor read once per instance; subclasses pass it to Dpi.S and Dpi.Px for every size
    /// and font.
    /// </summary>
    protected readonly float k = Dpi.Sys;

    protected DrawnForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        // Manual placement keeps whatever Location a subclass sets; a subclass that wants centring
        // sets StartPosition again.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = DarkDialog.Bg;
        Font = Dpi.Px("Segoe UI", 10f, k);
    }

    protected abstract void Draw(Graphics g);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        Draw(e.Graphics);
    }

    // FlatButton'lar kendi OnPaint'leriyle ayrı çizilip üstüne konur, yuvarlak görünümleri resimde de olsun.
    protected void SavePng(string file)
    {
        using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(BackColor);
                // Calling OnPaint directly on the bitmap's Graphics runs the subclass's Draw
                // exactly as it runs on screen.
                OnPaint(new PaintEventArgs(g, ClientRectangle));
                foreach (Control c in Controls)
                {
                    var b = c as FlatButton;
                    if (b == null) continue;
                    using (var f = new Bitmap(b.Width, b.Height))
                    {
                        // Each button is drawn into a bitmap of its own size, starting at zero,
                        // and then placed at its Left/Top; child controls of other types are
                        // skipped.
                        using (var g2 = Graphics.FromImage(f)) b.PaintTo(g2);
                        g.DrawImage(f, b.Left, b.Top);
                    }
                }
            }
            bmp.Save(file, ImageFormat.Png);
        }
    }
}
