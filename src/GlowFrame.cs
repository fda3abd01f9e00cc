using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

// Paylaşılan ekranın çevresinde duran renkli çerçeve: her zaman üstte, tıklamaları alttaki pencerelere geçirir,
// odak almaz. Dört ince şerit pencereden oluşur; içi hiçbir pencereye ait değildir, ekranın kendisi görünür.
class GlowFrame
{
    readonly Strip[] strips = { new Strip(), new Strip(), new Strip(), new Strip() };
    readonly int edge = Dpi.S(Dpi.Sys, 4);

    // Üst, alt, sol ve sağ şeritler; köşeler üst ve alt şeritlere düşer.
    static Rectangle[] Edges(Rectangle r, int edge)
    {
        return new[]
        {
            new Rectangle(r.Left, r.Top, r.Width, edge),
            new Rectangle(r.Left, r.Bottom - edge, r.Width, edge),
            new Rectangle(r.Left, r.Top + edge, edge, r.Height - edge * 2),
            new Rectangle(r.Right - edge, r.Top + edge, edge, r.Height - edge * 2)
        };
    }

    public void Around(Rectangle r)
    {
        Rectangle[] e = Edges(r, edge);
        for (int i = 0; i < strips.Length; i++)
        {
            strips[i].Bounds = e[i];
            if (!strips[i].Visible) strips[i].Show();
        }
    }

    public void Hide() { foreach (Strip s in strips) s.Hide(); }

    public void Close() { foreach (Strip s in strips) s.Close(); }

    // Örnek: 480x270'lik bir alanın çevresindeki çerçeve; içi, arkada kalan ekranın yerine koyu.
    public static void Snapshot(string file)
    {
        float k = Dpi.Sys;
        var r = new Rectangle(0, 0, Dpi.S(k, 480), Dpi.S(k, 270));
        using (var bmp = new Bitmap(r.Width, r.Height))
        {
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(DrawnForm.Accent))
            {
                g.Clear(DarkDialog.Bg);
                foreach (Rectangle e in Edges(r, Dpi.S(k, 4))) g.FillRectangle(b, e);
            }
            bmp.Save(file, ImageFormat.Png);
        }
    }

    class Strip : DrawnForm
    {
        public Strip()
        {
            BackColor = Accent;
            // Opacity < 1 pencereyi katmanlı yapar; WS_EX_TRANSPARENT ile birlikte tıklamalar içinden geçer.
            Opacity = 0.9;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
            get { var cp = base.CreateParams; cp.ExStyle |= 0x20 | 0x80 | 0x08000000; return cp; }
        }

        protected override void Draw(Graphics g) { }
    }
}
