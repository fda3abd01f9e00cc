/*
 * First-run installer wizard with two pages. The first offers autostart and a desktop shortcut
 * with an install button; Install copies the program through Installer and applies autostart, then
 * ShowDone swaps in the finished page with a single "open now" option and a close button.
 * OptionRect places the rows both for drawing and for hit-testing clicks, and Checked and Toggle
 * map a row index to the field for the current page. Cancel closes without calling Installer, and
 * the public fields hold the outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// İlk açılış sihirbazı: Lordanex'i bu kullanıcıya kurar (Installer.CopySelf), girişte başlatmayı ayarlar,
// sonra "şimdi aç" seçeneğiyle biten sayfayı gösterir. Vazgeç hiçbir şey yazmadan kapatır.
class SetupForm : DrawnForm
{
    /// <summary>
    /// Installed stays false until Install succeeds; OpenNow and Autostart start out checked.
    /// </summary>
    public bool Installed, OpenNow = true, Autostart = true;
    /// <summary>
    /// done selects the finished page for Options, Checked, Toggle and Draw.
    /// </summary>
    bool desktop = true, done;
    string error;
    readonly FlatButton ok, no;

    // Seçenek satırları: sayfaya göre ya iki kurulum seçeneği ya da "şimdi aç".
    string[] Options { get { return done ? new[] { "Kapatınca Lordanex'i aç" } : new[] { "Bilgisayar açılınca arka planda başlat", "Masaüstüne kısayol koy" }; } }
    /// <summary>
    /// On the finished page every index maps to OpenNow.
    /// </summary>
    bool Checked(int i) { return done ? OpenNow : i == 0 ? Autostart : desktop; }
    /// <summary>
    /// At k=1, row i starts at y = 118 + 34i and is 28 high, so row 1 spans y 152–180 and x 24–476
    /// on the 500-wide form.
    /// </summary>
    Rectangle OptionRect(int i) { return new Rectangle(Dpi.S(k, 24), Dpi.S(k, 118) + i * Dpi.S(k, 34), ClientSize.Width - Dpi.S(k, 48), Dpi.S(k, 28)); }

    public SetupForm()
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        // Unlike the base class, the wizard is an ordinary window: it is listed in the taskbar and
        // not kept on top.
        TopMost = false;
        Text = "Lordanex";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size(Dpi.S(k, 500), Dpi.S(k, 300));

        ok = new FlatButton("Kur", Accent, Color.White, k);
        no = new FlatButton("Vazgeç", DarkDialog.NoBg, DarkDialog.Tx2, k);
        int y = ClientSize.Height - Dpi.S(k, 54), h = Dpi.S(k, 38);
        // At k=1, the install button sits at x 336, y 246 (140×38); the cancel button sits 8 to
        // its left at x 228 (100×38).
        ok.SetBounds(ClientSize.Width - Dpi.S(k, 24) - Dpi.S(k, 140), y, Dpi.S(k, 140), h);
        no.SetBounds(ok.Left - Dpi.S(k, 8) - Dpi.S(k, 100), y, Dpi.S(k, 100), h);
        // Sihirbaz Application.Run ile açılır, kalıcı (modal) değildir: DialogResult kapatmaz, düğmeler kendisi kapatır.
        ok.Click += (s, e) => { if (done) Close(); else Install(); };
        no.Click += (s, e) => Close();
        Controls.Add(ok); Controls.Add(no);
        // Enter clicks ok, so it installs on the first page and closes on the finished page; Esc
        // clicks no.
        AcceptButton = ok; CancelButton = no;

        MouseClick += (s, e) =>
        {
            // Rows are 28 high and 34 apart, so a click toggles at most one row; gaps between rows
            // do nothing.
            for (int i = 0; i < Options.Length; i++)
                if (OptionRect(i).Contains(e.Location)) Toggle(i);
        };
    }

    void Toggle(int i)
    {
        // On the finished page the row index is ignored.
        if (done) OpenNow = !OpenNow;
        else if (i == 0) Autostart = !Autostart;
        else desktop = !desktop;
        Invalidate();
    }

    void Install()
    {
        try
        {
            // If either call throws, Installed and done stay false, so the first page stays up
            // with the red error and the install button can be pressed again.
            Installer.CopySelf(desktop);
            Installer.AutostartNow(Autostart);
            Installed = true;
            ShowDone();
        }
        catch (Exception ex)
        {
            // The exception's own message is shown after the fixed prefix.
            error = "Kurulum tamamlanamadı: " + ex.Message;
            Invalidate();
        }
    }

    void ShowDone()
    {
        done = true;
        // A message left from an earlier failed attempt is cleared.
        error = null;
        ok.Text = "Kapat";
        // Vazgeç'in işi bitti; Esc de Kapat gibi kapatır.
        Controls.Remove(no);
        // With no removed, ok becomes the Esc target as well.
        CancelButton = ok;
        Invalidate();
    }

    protected override void Draw(Graphics g)
    {
        int foot = Dpi.S(k, 72);
        // A darker 72-unit band behind the buttons.
        using (var b = new SolidBrush(DarkDialog.Foot)) g.FillRectangle(b, 0, ClientSize.Height - foot, ClientSize.Width, foot);
        using (var f = Dpi.Px("Segoe UI Semibold", 14f, k))
            TextRenderer.DrawText(g, done ? "Lordanex kuruldu" : "Lordanex kurulumu", f, new Point(Dpi.S(k, 24), Dpi.S(k, 22)), DarkDialog.Tx);
        string text = done
            ? "Kurulum bitti. Lordanex'i Başlat menüsünden her zaman açabilirsin."
            : "Lordanex yalnızca senin hesabına kurulur; yönetici izni gerekmez. Verilerin bu bilgisayarda kalır.";
        TextRenderer.DrawText(g, text, Font, new Rectangle(Dpi.S(k, 24), Dpi.S(k, 62), ClientSize.Width - Dpi.S(k, 48), Dpi.S(k, 48)), DarkDialog.Tx2, TextFormatFlags.WordBreak);
        for (int i = 0; i < Options.Length; i++)
        {
            Rectangle r = OptionRect(i);
            // The 18-unit box is centred in the 28-unit row: (28 − 18) / 2 = 5, so row 0's box
            // starts at y 123 at k=1.
            var box = new Rectangle(r.X, r.Y + (r.Height - Dpi.S(k, 18)) / 2, Dpi.S(k, 18), Dpi.S(k, 18));
            using (var b = new SolidBrush(Checked(i) ? Accent : DarkDialog.NoBg)) g.FillRectangle(b, box);
            // For that box at (24,123), the tick runs through (27,132), (31,137) and (39,127).
            if (Checked(i))
                using (var p = new Pen(Color.White, Dpi.S(k, 2)))
                    g.DrawLines(p, new[] { new Point(box.X + box.Width / 5, box.Y + box.Height / 2), new Point(box.X + box.Width * 2 / 5, box.Bottom - box.Height / 4), new Point(box.Right - box.Width / 5, box.Y + box.Height / 4) });
            TextRenderer.DrawText(g, Options[i], Font, new Rectangle(box.Right + Dpi.S(k, 10), r.Y, r.Width - box.Width - Dpi.S(k, 10), r.Height), DarkDialog.Tx, TextFormatFlags.VerticalCenter);
        }
        if (error != null)
            TextRenderer.DrawText(g, error, Font, new Rectangle(Dpi.S(k, 24), ClientSize.Height - foot - Dpi.S(k, 44), ClientSize.Width - Dpi.S(k, 48), Dpi.S(k, 40)), Color.FromArgb(237, 66, 69), TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    // Sihirbazın ilk sayfasının ya da (done) biten sayfasının resmi.
    public static void Snapshot(string file, bool done)
    {
        using (var f = new SetupForm())
        {
            // ShowDone works on a form that is never shown, so the finished page can be drawn
            // directly.
            if (done) f.ShowDone();
            f.SavePng(file);
        }
    }
}
