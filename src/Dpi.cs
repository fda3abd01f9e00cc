/*
 * Turns Windows DPI readings into scale factors over 96 DPI, never below 1, for the system, a
 * window or a monitor. Window and monitor lookups fall back to the system value, and a test
 * override takes precedence over all three.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

static class Dpi
{
    static float? test;
    [DllImport("user32")] static extern uint GetDpiForSystem();
    [DllImport("user32")] static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32")] static extern IntPtr MonitorFromPoint(Point p, uint flags);
    [DllImport("shcore")] static extern int GetDpiForMonitor(IntPtr mon, int type, out uint x, out uint y);

    /// <summary>
    /// Read once and cached. An override applies only when SOHBETCI_DATA is set and TALKIE_TEST_DPI
    /// parses invariantly to a value from 1 to 5; otherwise 0 means none.
    /// </summary>
    static float Test => test ?? (test =
        Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null
        && float.TryParse(Environment.GetEnvironmentVariable("TALKIE_TEST_DPI"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var t) && t >= 1 && t <= 5 ? t : 0f).Value;

    /// Sistemin kendi DPI'ı.
    public static float Sys
    {
        get
        {
            if (Test > 0) return Test;
            // If this call throws, GDI's screen DpiX is tried next, then 1.
            try { return Math.Max(1f, GetDpiForSystem() / 96f); } catch {}
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiX / 96f); }
            catch { return 1f; }
        }
    }

    public static float Of(IntPtr h) { if (Test > 0) return Test; try { var d = GetDpiForWindow(h); if (d > 0) return Math.Max(1f, d / 96f); } catch {} return Sys; }
    /// <summary>
    /// Flag 2 picks the nearest monitor and type 0 the effective DPI; only x is used.
    /// </summary>
    public static float At(Point p) { if (Test > 0) return Test; try { if (GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out var x, out _) == 0 && x > 0) return Math.Max(1f, x / 96f); } catch {} return Sys; }
    /// <summary>
    /// Math.Round rounds halves to even, so S(1.25f, 10) gives 12 and S(1.5f, 10) gives 15.
    /// </summary>
    public static int S(float k, int v) => (int)Math.Round(v * k);
    /// <summary>
    /// Converts points to pixels, then scales: 9 pt at k = 1.5 is 9 × 96 / 72 × 1.5 = 18 px.
    /// </summary>
    public static Font Px(string family, float pt, float k, FontStyle st = FontStyle.Regular) => new Font(family, pt * 96f / 72f * k, st, GraphicsUnit.Pixel);
}
