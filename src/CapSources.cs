/*
 * Lists top-level windows and monitors, with icons and JPEG thumbnails, for a capture-source
 * picker, and temporarily retitles windows so that a chosen one carries the word in Mark. Windows
 * filters EnumWindows results. ListJson builds the cap-list JSON from those results and every
 * screen, and records the listed PIDs for Listed. Pick first calls Restore, then replaces Mark in
 * other windows' titles and appends it to the target's title, recording each change in changed and
 * setTo. Restore reverts only titles still equal to what was written, either on the next Pick or
 * when the timer fires. OpenAndCheck and ForegroundGame use Covers to recognize full-screen
 * windows.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

// Yakalama kaynagi secimi: onizlemeli pencere/ekran listesi + secilen hedef pencerenin gecici baslik isareti.
static class CapSources
{
    /// <summary>
    /// Callback type for EnumWindows; returning false stops the enumeration.
    /// </summary>
    delegate bool EnumProc(IntPtr h, IntPtr p);
    [DllImport("user32")] static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32")] static extern bool IsHungAppWindow(IntPtr h);
    [DllImport("user32")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32")] static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, string l, uint flags, uint ms, out IntPtr res);
    [DllImport("user32")] static extern bool PrintWindow(IntPtr h, IntPtr dc, uint flags);
    [DllImport("user32")] static extern bool ShowWindow(IntPtr h, int cmd);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [DllImport("user32")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    // gizlenmis (cloaked) pencereler listelenmez
    [DllImport("dwmapi")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
    const int DWMWA_CLOAKED = 14;
    [DllImport("kernel32")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder sb, ref int n);
    [DllImport("user32")] static extern bool ShowWindowAsync(IntPtr h, int cmd);
    [DllImport("user32")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32")] static extern IntPtr GetForegroundWindow();
    // son listede gorunen surecler
    static readonly HashSet<int> listed = new HashSet<int>();
    public static bool Listed(int pid) { lock (listed) return listed.Contains(pid); }
    /// <summary>
    /// Tests whether the rectangle contains one monitor's full bounds. For example, a window at
    /// (-8,-8)-(1928,1088) covers a 1920x1080 primary screen at the origin.
    /// </summary>
    static bool Covers(RECT r) // pencere bir monitoru tamamen kapliyor mu (tam ekran)
    {
        foreach (Screen s in Screen.AllScreens)
        {
            Rectangle b = s.Bounds;
            if (r.L <= b.Left && r.T <= b.Top && r.R >= b.Right && r.B >= b.Bottom) return true;
        }
        return false;
    }
    // Hedef pencereyi one getirir ve tam ekran olana kadar kisa sure bekler.
    public static bool OpenAndCheck(IntPtr h)
    {
        if (!IsWindow(h)) return false;
        // ShowWindowAsync only posts the restore, so the loop below polls for its result.
        if (IsIconic(h)) ShowWindowAsync(h, 9); // SW_RESTORE.
        SetForegroundWindow(h);
        // Polls up to 30 times at 100 ms intervals, about 3 s, and returns true as soon as the
        // window is restored and covers a monitor.
        for (int i = 0; i < 30; i++) // animasyonu bekle
        {
            RECT r;
            if (!IsIconic(h) && GetWindowRect(h, out r) && Covers(r)) return true;
            System.Threading.Thread.Sleep(100);
        }
        return false;
    }
    // Ondeki tam ekran pencere oyun gibi gorunuyorsa urun adini (ve PID'ini) dondurur.
    public static string ForegroundGame(out uint pid)
    {
        IntPtr h = GetForegroundWindow();
        pid = 0;
        RECT r;
        // Null when there is no foreground window, or it is minimized, or its rectangle cannot be
        // read, or it covers no monitor.
        if (h == IntPtr.Zero || IsIconic(h) || !GetWindowRect(h, out r) || !Covers(r)) return null;
        GetWindowThreadProcessId(h, out pid);
        // The program's own window never counts, and ExePath returns null when the process cannot
        // be opened.
        string exe = (int)pid == Process.GetCurrentProcess().Id ? null : ExePath(pid);
        if (exe == null) return null;
        string fn = Path.GetFileNameWithoutExtension(exe);
        if (NotGames.Contains(fn)) return null;
        string name = null;
        // Prefers ProductName, then FileDescription, then the bare file name; version-read
        // exceptions are ignored.
        try { var vi = FileVersionInfo.GetVersionInfo(exe); name = !string.IsNullOrWhiteSpace(vi.ProductName) ? vi.ProductName : vi.FileDescription; } catch {}
        if (string.IsNullOrWhiteSpace(name)) name = fn;
        name = name.Replace("™", "").Replace("®", "").Replace("©", "").Trim();
        // Trademark symbols are stripped and the name is cut to 40 characters.
        return name.Length > 40 ? name.Substring(0, 40) : name;
    }

    static string Title(IntPtr h) { var sb = new StringBuilder(512); GetWindowText(h, sb, 512); return sb.ToString(); }
    static bool SetTitle(IntPtr h, string t)
    {
        IntPtr r;
        // SMTO_BLOCK plus SMTO_ABORTIFHUNG with a 500 ms limit, so a hung or slow window yields
        // false instead of stalling the caller.
        return SendMessageTimeout(h, 0x000C /*WM_SETTEXT*/, IntPtr.Zero, t, 0x0002 | 0x0001, 500, out r) != IntPtr.Zero;
    }
    static string ExePath(uint pid)
    {
        // The process handle is always closed in finally; a null result means no path was
        // obtained.
        IntPtr hp = OpenProcess(0x1000 /*QUERYLIMITED*/, false, pid);
        if (hp == IntPtr.Zero) return null;
        // n carries the buffer capacity in and the written length out.
        try { var sb = new StringBuilder(1024); int n = sb.Capacity;
            return QueryFullProcessImageName(hp, 0, sb, ref n) ? sb.ToString() : null; }
        finally { CloseHandle(hp); }
    }
    /// <summary>
    /// One listed window; Full is always false for a minimized window.
    /// </summary>
    class Win { public IntPtr H; public string Title, Exe; public bool Min, Full; public uint Pid; }
    static List<Win> Windows()
    {
        uint me = (uint)Process.GetCurrentProcess().Id;
        var list = new List<Win>();
        EnumWindows((h, p) =>
        {
            // Returning true skips this window and keeps enumerating; invisible windows and
            // windows with an owner are skipped.
            if (!IsWindowVisible(h) || GetWindow(h, 4 /*GW_OWNER*/) != IntPtr.Zero) return true;
            if ((GetWindowLong(h, -20 /*EXSTYLE*/) & 0x80 /*TOOLWINDOW*/) != 0) return true;
            int cloaked;
            // A result of 0 means the attribute was read; if the call fails, the window is kept.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
            string t = Title(h);
            // Untitled windows and the desktop shell window are skipped.
            if (t.Length == 0 || t == "Program Manager") return true;
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (pid == me) return true;
            bool min = IsIconic(h); RECT r = new RECT();
            // Minimized windows skip the size check, and r stays zeroed for them. Other windows
            // need a readable rectangle of at least 120x80.
            if (!min) { if (!GetWindowRect(h, out r) || r.R - r.L < 120 || r.B - r.T < 80) return true; } // icon/tiny
            list.Add(new Win { H = h, Title = t, Exe = ExePath(pid), Min = min, Pid = pid, Full = !min && Covers(r) });
            // Returning false after 40 entries stops EnumWindows, so the list never exceeds 40
            // windows.
            return list.Count < 40;
        }, IntPtr.Zero);
        return list;
    }
    /// <summary>
    /// Letterboxes src into w x h. For example, 1920x1080 into 320x180 gives k = 1/6 and fills the
    /// frame, while 1000x1000 gives k = 0.18 and a 180x180 image centred at x = 70 on the dark
    /// background. The JPEG is saved at quality 72.
    /// </summary>
    static string Jpeg(Bitmap src, int w, int h)
    {
        using (var dst = new Bitmap(w, h))
        using (Graphics g = Graphics.FromImage(dst))
        {
            g.Clear(Color.FromArgb(17, 18, 20));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            double k = Math.Min((double)w / src.Width, (double)h / src.Height);
            int w2 = Math.Max(1, (int)(src.Width * k)), h2 = Math.Max(1, (int)(src.Height * k));
            g.DrawImage(src, (w - w2) / 2, (h - h2) / 2, w2, h2);
            ImageCodecInfo jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg");
            var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
            using (var mem = new MemoryStream())
            {
                dst.Save(mem, jpg, ep);
                return "data:image/jpeg;base64," + Convert.ToBase64String(mem.ToArray());
            }
        }
    }
    // PrintWindow (2=PW_RENDERFULLCONTENT) ile onizleme; alinamazsa "" doner, UI simgeye dusebilsin
    static string Thumb(IntPtr h)
    {
        if (IsIconic(h) || IsHungAppWindow(h)) return "";
        RECT r;
        if (!GetWindowRect(h, out r)) return "";
        // The capture bitmap is capped at 3840x2160, so a larger window contributes only its
        // top-left region.
        int w = Math.Min(r.R - r.L, 3840), hh = Math.Min(r.B - r.T, 2160);
        if (w < 8 || hh < 8) return "";
        try
        {
            using (var shot = new Bitmap(w, hh, PixelFormat.Format32bppRgb))
            {
                using (Graphics gs = Graphics.FromImage(shot))
                {
                    // The HDC is released in finally, even on the early return, before Jpeg uses
                    // the bitmap.
                    IntPtr dc = gs.GetHdc();
                    try { if (!PrintWindow(h, dc, 2)) return ""; }
                    finally { gs.ReleaseHdc(dc); }
                }
                return Jpeg(shot, 320, 180);
            }
        }
        catch { return ""; }
    }
    // exe simgesi onbellegi (PNG data URL)
    static readonly Dictionary<string, string> icons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Results are cached per path, case-insensitively. A failed extraction is cached as "" too, so
    /// it is not retried.
    /// </summary>
    static string Icon(string exe)
    {
        if (string.IsNullOrEmpty(exe)) return "";
        string d;
        if (icons.TryGetValue(exe, out d)) return d;
        d = "";
        try
        {
            using (System.Drawing.Icon ic = System.Drawing.Icon.ExtractAssociatedIcon(exe))
            using (var bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawIcon(ic, new Rectangle(0, 0, 32, 32)); }
                using (var ms = new MemoryStream())
                { bmp.Save(ms, ImageFormat.Png); d = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); }
            }
        }
        catch {}
        return icons[exe] = d;
    }
    /// <summary>
    /// Same escaping as BotApi.JsonStr, except that null yields "".
    /// </summary>
    public static string Js(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s ?? "")
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20 || c == 0x2028 || c == 0x2029) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
    public static string ListJson()
    {
        var sb = new StringBuilder("{\"t\":\"cap-list\",\"wins\":[");
        bool first = true;
        var wins = Windows();
        // Listed reflects exactly the windows in this message.
        lock (listed) { listed.Clear(); foreach (Win x in wins) listed.Add((int)x.Pid); }
        foreach (Win w in wins)
        {
            if (!first) sb.Append(',');
            first = false;
            // Undoes Pick's changes for display: the appended " (ekran)" suffix is dropped and
            // Neutral is turned back into Mark, so titles look unmodified while a pick is active.
            string title = w.Title.Replace(" (" + Mark + ")", "").Replace(Neutral, Mark);
            // The handle is sent as a decimal string from ToInt64; Pick expects that value back as
            // an IntPtr.
            sb.Append("{\"h\":\"").Append(w.H.ToInt64()).Append("\",\"title\":").Append(Js(title))
              .Append(",\"app\":").Append(Js(w.Exe == null ? "" : Path.GetFileNameWithoutExtension(w.Exe)))
              .Append(",\"min\":").Append(w.Min ? "true" : "false").Append(",\"pid\":").Append(w.Pid)
              .Append(",\"full\":").Append(w.Full ? "true" : "false")
              .Append(",\"icon\":").Append(Js(Icon(w.Exe)))
              .Append(",\"thumb\":").Append(Js(Thumb(w.H))).Append('}');
        }
        sb.Append("],\"screens\":[");
        Screen[] scrs = Screen.AllScreens;
        for (int i = 0; i < scrs.Length; i++)
        {
            Screen s = scrs[i];
            string thumb = "";
            try
            {
                // A screen whose capture fails is still listed, with an empty thumbnail.
                using (var bmp = new Bitmap(s.Bounds.Width, s.Bounds.Height, PixelFormat.Format32bppRgb))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(s.Bounds.Location, Point.Empty, s.Bounds.Size);
                    thumb = Jpeg(bmp, 320, 180);
                }
            }
            catch {}
            if (i > 0) sb.Append(',');
            // The index i follows the order of Screen.AllScreens at the moment of the call.
            sb.Append("{\"i\":").Append(i).Append(",\"primary\":").Append(s.Primary ? "true" : "false")
              .Append(",\"w\":").Append(s.Bounds.Width).Append(",\"h\":").Append(s.Bounds.Height)
              .Append(",\"thumb\":").Append(Js(thumb)).Append('}');
        }
        return sb.Append("]}").ToString();
    }
    // oyun sayilmayan uygulamalar (tarayicilar, oynaticilar, ofis, sistem kabugu vb.)
    static readonly HashSet<string> NotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "explorer", "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore",
      "vlc", "mpc-hc", "mpc-hc64", "mpv", "potplayer", "potplayermini64", "wmplayer", "video.ui",
      "powerpnt", "winword", "excel", "acrord32", "acrobat", "applicationframehost", "searchhost",
      "shellexperiencehost", "startmenuexperiencehost", "lockapp", "textinputhost",
      "discord", "spotify", "obs64", "devenv", "code", "windowsterminal", "cmd", "mstsc",
      "vmware", "virtualboxvm", "steamwebhelper" };
    // Secilen pencerenin basligina gecici isaret eklenir; diger pencerelerdeki ayni kelime notrlenir.
    // Zamanlayici dolunca ya da yeni secimde basliklar geri alinir.
    public const string Mark = "ekran";
    const string Neutral = "еkran"; // U+0435 Kiril 'е' - Mark ile eslesmez
    /// <summary>
    /// Pairs each modified window with its original title; setTo holds the text written, so Restore
    /// can tell whether the window has changed its own title since.
    /// </summary>
    static readonly List<KeyValuePair<IntPtr, string>> changed = new List<KeyValuePair<IntPtr, string>>();
    static readonly Dictionary<IntPtr, string> setTo = new Dictionary<IntPtr, string>();
    /// <summary>
    /// Created on the first Pick. As a WinForms timer, its Tick runs through the message loop of
    /// the creating thread.
    /// </summary>
    static System.Windows.Forms.Timer safety;
    /// <summary>
    /// For kind "win", every other window containing Mark is neutralized and the target gains Mark.
    /// Other kinds only neutralize. Returns false when a needed retitle failed, but for "native"
    /// failures on other windows are ignored. For example, with kind "win", a target titled "Notes"
    /// becomes "Notes (ekran)".
    /// </summary>
    public static bool Pick(string kind, IntPtr hwnd)
    {
        Restore(); // once onceki degisiklikleri geri al
        bool ok = true;
        foreach (Win w in Windows())
        {
            if (kind == "win" && w.H == hwnd) continue; // hedef pencere atlanir
            if (w.Title.IndexOf(Mark, StringComparison.Ordinal) < 0) continue;
            string nt = w.Title.Replace(Mark, Neutral); // isaret Kiril 'е' ile notrlenir
            // Only successful retitles are recorded, so Restore never writes a title it did not
            // change.
            if (SetTitle(w.H, nt)) { changed.Add(new KeyValuePair<IntPtr, string>(w.H, w.Title)); setTo[w.H] = nt; }
            else if (kind != "native") ok = false;
        }
        if (kind == "win")
        {
            if (!IsWindow(hwnd)) { Restore(); return false; } // kapanmis hedef: notrlenen basliklar hemen geri alinir
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9 /*SW_RESTORE*/);
            string t = Title(hwnd);
            // A target whose title already contains Mark is left alone and not recorded.
            if (t.IndexOf(Mark, StringComparison.Ordinal) < 0)
            {
                string nt = t + " (" + Mark + ")";
                if (!SetTitle(hwnd, nt)) ok = false; else { changed.Add(new KeyValuePair<IntPtr, string>(hwnd, t)); setTo[hwnd] = nt; }
            }
        }
        // For the other kinds a minimized handle is restored, but its title is not marked.
        if (kind != "win" && hwnd != IntPtr.Zero && IsWindow(hwnd) && IsIconic(hwnd))
            ShowWindow(hwnd, 9 /*SW_RESTORE*/); // hedef simge durumundaysa geri getir
        if (safety == null) { safety = new System.Windows.Forms.Timer(); safety.Tick += (s, e) => Restore(); }
        // Restarted on each Pick, so the revert happens 120 s (native) or 10 s after the latest
        // Pick.
        safety.Stop(); safety.Interval = kind == "native" ? 120000 : 10000; safety.Start(); // native icin daha uzun sure
        return ok;
    }
    /// <summary>
    /// Stops the timer, then reverts each recorded window that still exists and still shows the
    /// title written.
    /// </summary>
    public static void Restore()
    {
        if (safety != null) safety.Stop();
        foreach (var kv in changed)
        {
            string critical;
            // baslik hala bizim yazdigimizsa eskisine dondur
            if (IsWindow(kv.Key) && setTo.TryGetValue(kv.Key, out critical) && Title(kv.Key) == critical)
                SetTitle(kv.Key, kv.Value);
        }
        // Both records are cleared even when a revert was skipped or failed, so a later call does
        // not retry it.
        changed.Clear(); setTo.Clear();
    }
}
