/*
 * A small card that slides in at the bottom right of the primary screen's working area, showing a
 * title and a wrapped message. Its height is measured from the text when it is constructed. A
 * six-second timer starts when the card is shown, and a click closes it early and runs the given
 * action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Çalışma alanının sağ altında beliren bildirim kartı: başlık ve metin. Birkaç saniye sonra kendiliğinden,
// tıklanınca hemen kapanır; tıklama ana pencereyi gösterir.
class NotifyCard : DrawnForm
{
    readonly string title, text;
    /// <summary>
    /// The 6000 ms lifetime counts from OnShown, not from construction.
    /// </summary>
    readonly System.Windows.Forms.Timer life = new System.Windows.Forms.Timer { Interval = 6000 };

    public NotifyCard(string title, string text, Action click)
    {
        this.title = title; this.text = text;
        int w = Dpi.S(k, 340);
        // Metin en çok dört satır kadar yer alır; fazlası kesilir.
        int th = Math.Min(TextRenderer.MeasureText(text, Font, new Size(w - Dpi.S(k, 36), 0), TextFormatFlags.WordBreak).Height, Font.Height * 4);
        // Height is a 44-unit title band, the clipped text height and a 16-unit bottom margin; at
        // k=1, text measuring 40 px gives 44+40+16 = 100 px.
        ClientSize = new Size(w, Dpi.S(k, 44) + th + Dpi.S(k, 16));
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(wa.Right - Width - Dpi.S(k, 16), wa.Bottom - Height - Dpi.S(k, 16));
        Cursor = Cursors.Hand;
        life.Tick += (s, e) => Close();
        // The card closes before the action runs; with a null action, as in Snapshot, a click only
        // closes it.
        Click += (s, e) => { Close(); if (click != null) click(); };
        // The timer is disposed with the card, so a Tick cannot fire after closing.
        FormClosed += (s, e) => life.Dispose();
    }

    // Kart odağı çalmaz: kullanıcı ne yazıyorsa yazmaya devam eder.
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        life.Start();
    }

    protected override void Draw(Graphics g)
    {
        using (var p = new Pen(DarkDialog.NoBg)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        // A 4-unit accent bar runs down the left edge.
        using (var b = new SolidBrush(Accent)) g.FillRectangle(b, 0, 0, Dpi.S(k, 4), Height);
        using (var f = Dpi.Px("Segoe UI Semibold", 11f, k))
            TextRenderer.DrawText(g, title, f, new Rectangle(Dpi.S(k, 18), Dpi.S(k, 14), Width - Dpi.S(k, 36), f.Height), DarkDialog.Tx, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, text, Font, new Rectangle(Dpi.S(k, 18), Dpi.S(k, 44), Width - Dpi.S(k, 36), Height - Dpi.S(k, 56)), DarkDialog.Tx2, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    public static void Snapshot(string file)
    {
        using (var c = new NotifyCard("Deniz", "Merhaba! Akşam oyuna geliyor musun? Sesli odadayız.", null)) c.SavePng(file);
    }
}
