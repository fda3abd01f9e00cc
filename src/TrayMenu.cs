using System;
using System.Drawing;
using System.Windows.Forms;

// Tepsi simgesinin sağ tık menüsü: aç ve çık. Odağı kaybedince kapanır; ok tuşları, Enter ve Esc de çalışır.
class TrayMenu : DrawnForm
{
    static readonly string[] Items = { "Chatkie'yi aç", "Çık" };
    readonly Action[] acts;
    int hover = -1;

    int Pad { get { return Dpi.S(k, 6); } }
    int Row { get { return Dpi.S(k, 34); } }

    public TrayMenu(Action open, Action quit)
    {
        acts = new[] { open, quit };
        KeyPreview = true;
        ClientSize = new Size(Dpi.S(k, 200), Pad * 2 + Row * Items.Length);
        Deactivate += (s, e) => Close();
        MouseMove += (s, e) => Hover(At(e.Location));
        MouseLeave += (s, e) => Hover(-1);
        MouseClick += (s, e) => Pick(At(e.Location));
        KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Enter) Pick(hover);
            // Yukarı/aşağı ok seçimi dolaştırır; başta seçim yoksa ilk ya da son öğeden başlar.
            else if (e.KeyCode == Keys.Down) Hover((hover + 1) % Items.Length);
            else if (e.KeyCode == Keys.Up) Hover((hover < 1 ? Items.Length : hover) - 1);
        };
    }

    int At(Point p)
    {
        if (p.Y < Pad) return -1;
        int i = (p.Y - Pad) / Row;
        return i < Items.Length ? i : -1;
    }

    void Hover(int i) { if (i != hover) { hover = i; Invalidate(); } }

    void Pick(int i)
    {
        if (i < 0) return;
        Close();
        acts[i]();
    }

    // Menü imlecin üstünden açılır ve çalışma alanının içinde kalır (görev çubuğu genelde alttadır).
    public void ShowAt(Point p)
    {
        Rectangle wa = Screen.FromPoint(p).WorkingArea;
        Location = new Point(Math.Max(wa.Left, Math.Min(p.X, wa.Right - Width)), Math.Max(wa.Top, Math.Min(p.Y - Height, wa.Bottom - Height)));
        Show();
        Activate();
    }

    protected override void Draw(Graphics g)
    {
        using (var p = new Pen(DarkDialog.NoBg)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        for (int i = 0; i < Items.Length; i++)
        {
            var r = new Rectangle(Pad, Pad + i * Row, Width - Pad * 2, Row);
            if (i == hover) using (var b = new SolidBrush(DarkDialog.NoBg)) g.FillRectangle(b, r);
            r.X += Dpi.S(k, 12);
            // Çık öğesi, ayırt edilsin diye kırmızımsı.
            Color c = i == Items.Length - 1 ? Color.FromArgb(237, 66, 69) : DarkDialog.Tx;
            TextRenderer.DrawText(g, Items[i], Font, r, c, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }
    }

    public static void Snapshot(string file)
    {
        using (var m = new TrayMenu(null, null)) { m.hover = 0; m.SavePng(file); }
    }
}
