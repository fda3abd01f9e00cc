/*
 * Starts the program as a single instance per data folder. A named mutex built from the data root
 * decides whether this process runs, or instead forwards a link and a show or quit request to the
 * running copy by window message. A first copy lets Installer and Updater end startup early,
 * resolves helper assemblies from embedded resources, writes the native loader DLL and clears a
 * cache folder before running the main form. After the form closes, it stops helpers in order,
 * clears the cache again with retries and may apply an update and restart.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// Both values lie in the WM_APP range, from 0x8000 up, clear of system message numbers.
    /// </summary>
    public const int WM_SHOW_ME = 0x8001;   // kayan örnek → ilk kopya, ana panele dön
    public const int WM_QUIT_ME = 0x8002;   // --quit → ilk kopya çıksın
    public const int LINK_TAG = 0x544C;     // "TL" — WM_COPYDATA ile gelen bağlantı

    public static string StartLink;         // bu örneğe verilen bağlantı (chatkie://ekle/<id> ya da chatkie://oda/<id>)

    /// <summary>
    /// Matches the Win32 COPYDATASTRUCT layout, so it can be passed by reference with WM_COPYDATA.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATA { public IntPtr dwData; public int cbData; public IntPtr lpData; }

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibrary(string path);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32")]
    static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32")]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref COPYDATA l);
    delegate bool WinEnum(IntPtr h, IntPtr p);
    [DllImport("user32")]
    static extern bool EnumWindows(WinEnum cb, IntPtr p);
    [DllImport("user32")]
    static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

    /// Bu exe'nin başka süreçlerine ait, başlığı "Chatkie" ya da "Talkie" olan pencereler.
    static List<IntPtr> OwnWindows()
    {
        var found = new List<IntPtr>();
        string me = Application.ExecutablePath;
        int self = Process.GetCurrentProcess().Id;
        // The callback returns true every time, so all top-level windows are visited. Windows of
        // this process are skipped, and titles are read into a 32-character buffer and compared
        // exactly.
        EnumWindows((h, p) =>
        {
            GetWindowThreadProcessId(h, out uint pid);
            if (pid == self) return true;
            var sb = new StringBuilder(32);
            GetWindowText(h, sb, 32);
            if (sb.ToString() != "Chatkie" && sb.ToString() != "Talkie") return true;
            // Reading another process's module path can throw, and such windows are skipped. Only
            // windows whose process runs this same executable path, compared case-insensitively,
            // are collected.
            try
            {
                if (string.Equals(Process.GetProcessById((int)pid).MainModule.FileName, me, StringComparison.OrdinalIgnoreCase))
                    found.Add(h);
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// Verilen bağlantı (chatkie://ekle/<id>, chatkie://oda/<id>) biçime uymuyorsa null
    public static string CleanLink(string s)
    {
        if (s == null) return null;
        s = s.Trim();
        // Accepts either scheme, oda or ekle, and an id of 1 to 24 letters, digits or hyphens with
        // an optional trailing slash, ignoring case. A 25-character id or any query string gives
        // null.
        return Regex.IsMatch(s, @"^(chatkie|talkie)://(oda|ekle)/[A-Za-z0-9-]{1,24}/?$", RegexOptions.IgnoreCase) ? s : null;
    }
    static string LinkArg(string[] args)
    {
        // The index must be above 0 because args[0] is the executable path. A --link given as the
        // last argument has no value and gives null.
        int i = Array.IndexOf(args, "--link");
        return i > 0 && i + 1 < args.Length ? CleanLink(args[i + 1]) : null;
    }

    /// Bağlantıyı açık pencereye WM_COPYDATA ile unicode aktar
    static void SendLink(IntPtr h, string link)
    {
        // The copy carries a terminating null, so cbData counts Length + 1 UTF-16 units of 2
        // bytes; a 20-character link sends 42 bytes. SendMessage waits for the receiver, so the
        // buffer is freed only after it has been read.
        IntPtr p = Marshal.StringToHGlobalUni(link);
        try
        {
            var d = new COPYDATA { dwData = (IntPtr)LINK_TAG, cbData = (link.Length + 1) * 2, lpData = p };
            SendMessage(h, 0x4A, IntPtr.Zero, ref d);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// Also switches on the test paths in Main and Dpi when SOHBETCI_DATA is set.
    /// </summary>
    public static readonly string Root = Environment.GetEnvironmentVariable("SOHBETCI_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sohbetci");

    [STAThread]
    static void Main()
    {
        string[] cmd = Environment.GetCommandLineArgs();
        bool updated = Array.IndexOf(cmd, "--updated") > 0;
        bool installed = Array.IndexOf(cmd, "--installed") > 0;

        // Test ortamında (SOHBETCI_DATA tanımlı) anlık görüntü alıp çık
        if (Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null)
        {
            string snap = Environment.GetEnvironmentVariable("TALKIE_GLOW_SNAPSHOT");
            if (snap != null)
            {
                // Only the text before the first '|' is passed here, while the other snapshot
                // variables are passed whole. Every snapshot run returns before the mutex exists.
                GlowFrame.Snapshot(snap.Split('|')[0]);
                return;
            }
            snap = Environment.GetEnvironmentVariable("TALKIE_DIALOG_SNAPSHOT");
            if (snap != null)
            {
                DarkDialog.Snapshot(snap);
                return;
            }
            snap = Environment.GetEnvironmentVariable("TALKIE_TRAYMENU_SNAPSHOT");
            if (snap != null)
            {
                TrayMenu.Snapshot(snap);
                return;
            }
            snap = Environment.GetEnvironmentVariable("TALKIE_NOTIFY_SNAPSHOT");
            if (snap != null)
            {
                NotifyCard.Snapshot(snap);
                return;
            }
        }

        // Tek kopya adı veri klasöründen türüyor — başka veri klasörüyle çalışan kopyayla çakışmasın.
        string me = "Sohbetci_TekKopya_" + Root.ToLowerInvariant().GetHashCode().ToString("x");
        // Uninstall runs before the single-instance mutex is created and receives its name.
        if (Array.IndexOf(cmd, "--uninstall") > 0)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Installer.Uninstall(me);
            return;
        }
        bool first;
        // With initialOwner true, a first copy owns the mutex from here on; the later ReleaseMutex
        // calls give that ownership up.
        Mutex single = new Mutex(true, me, out first);
        if (!first && (updated || installed))
        {
            // After an update or install, this waits up to 15 s for the running copy to release
            // the mutex. An abandoned mutex still grants ownership, so that case counts as first
            // too.
            try { first = single.WaitOne(15000); } catch (AbandonedMutexException) { first = true; }
        }
        if (!first)
        {
            // Zaten çalışan var: o pencereyi öne getir ya da --quit ile çıkmasını iste
            IntPtr h = Installer.MainWindow();
            if (h == IntPtr.Zero) h = FindWindow(null, "Sohbetçi");
            // --quit posts WM_QUIT_ME to every window found by OwnWindows, whether or not h was
            // found, then exits.
            if (Array.IndexOf(cmd, "--quit") > 0)
            {
                foreach (IntPtr w in OwnWindows()) PostMessage(w, WM_QUIT_ME, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (h != IntPtr.Zero)
            {
                // The link is sent synchronously before WM_SHOW_ME is queued, so the running copy
                // already has it when it comes forward. With no window found, both requests are
                // silently dropped.
                string verilen = LinkArg(cmd);
                if (verilen != null) SendLink(h, verilen);
                PostMessage(h, WM_SHOW_ME, IntPtr.Zero, IntPtr.Zero);
            }
            return;
        }
        // A first copy started with --quit has nothing to stop, so it releases the mutex it just
        // took and exits.
        if (Array.IndexOf(cmd, "--quit") > 0)
        {
            single.ReleaseMutex();
            return;
        }
        StartLink = LinkArg(cmd);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The mutex is released before returning, so a later copy can become first.
        if (Installer.AtStartup()) { single.ReleaseMutex(); return; }

        // Yardımcı dll'ler gömülü kaynaktan belleğe yükleniyor
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;

        // The root must exist before ExtractResources writes into it and before the loader DLL is
        // loaded from it by full path.
        Directory.CreateDirectory(Root);
        ExtractResources();
        LoadLibrary(Path.Combine(Root, "WebView2Loader.dll"));

        Updater.Cleanup();
        // The mutex is released before Restart, so the relaunched copy can acquire it.
        if (Updater.AtStartup(updated))
        {
            single.ReleaseMutex();
            Updater.Restart();
            return;
        }

        // Önceki çalışmadan kalan kod önbelleği atılıyor
        ClearCodeCache(0);

        Diag.Start();
        Health.Start();
        Application.ThreadException += (s, e) => Diag.Log("yakalanmamış hata: " + e.Exception.GetType().Name + ": " + e.Exception.Message);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Diag.Log("ölümcül hata: " + e.ExceptionObject);
        // Blocks until the main form closes. The cache clear after it allows up to 3000 ms of
        // retries.
        Run();
        Health.Stop();
        Hardware.CleanExit();
        Diag.Stop();
        ClearCodeCache(3000);
        // Restarts only when Apply returns true and a restart was requested, releasing the mutex
        // first.
        if (Updater.Apply() && Updater.RestartRequested) { single.ReleaseMutex(); Updater.Restart(); }
        // local değişkenler erken toplanmasın (Mutex GC ile serbest kaldığı için tekil sinyali kayboluyordu)
        GC.KeepAlive(single);
    }

    /// WebView2 kod önbelleğini siler; silinemezse waitMs dolana kadar 200 ms arayla yeniden dener
    static void ClearCodeCache(int waitMs)
    {
        string cache = Path.Combine(Root, "WebView2", "EBWebView", "Default", "Code Cache");
        var sw = Stopwatch.StartNew();
        // The do-while runs at least once, so waitMs 0 gives a single attempt. A missing folder or
        // a successful delete ends the loop; each failure sleeps 200 ms, so 3000 ms allows about
        // 15 tries.
        do
        {
            try { if (Directory.Exists(cache)) Directory.Delete(cache, true); break; }
            catch { Thread.Sleep(200); }
        } while (sw.ElapsedMilliseconds < waitMs);
    }

    /// <summary>
    /// NoInlining keeps Run a separate method, so the types MainForm needs are loaded when Run is
    /// compiled, after Resolve is registered in Main.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run() { Application.Run(new MainForm()); }

    static byte[] ReadRes(string name)
    {
        // Returns null when no resource has that name; otherwise the whole stream is copied into a
        // new array.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) return null;
            MemoryStream m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
        }
    }

    // Gömülü lib.<ad>.dll kaynağından yükler
    static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs e)
    {
        // Only the simple name is used, so version and culture in the request are ignored; an
        // assembly named X maps to lib.X.dll. Null leaves the load unresolved.
        string ad = new AssemblyName(e.Name).Name;
        byte[] b = ReadRes("lib." + ad + ".dll");
        return b == null ? null : Assembly.Load(b);
    }

    public static void ExtractResources()
    {
        string dest = Path.Combine(Root, "WebView2Loader.dll");
        byte[] want = ReadRes("WebView2Loader.dll");
        try
        {
            // The DLL is rewritten only when it is absent, differs in length or differs in any
            // byte. IO and access errors are ignored, leaving the file on disk as it is.
            if (!File.Exists(dest) || new FileInfo(dest).Length != want.Length || !Same(File.ReadAllBytes(dest), want))
                File.WriteAllBytes(dest, want);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }

        // Each subfolder of Root named web or starting with app- is deleted recursively, ignoring
        // failures; the WebView2 folder and other folders stay.
        foreach (string d in Directory.GetDirectories(Root))
        {
            string n = Path.GetFileName(d);
            // web ve app-* dizinleri siliniyor
            if (n == "web" || n.StartsWith("app-"))
                try { Directory.Delete(d, true); } catch { }
        }
    }

    internal static byte[] Res(string name) { return ReadRes(name); }

    /// <summary>
    /// Length is checked first, then each byte in order; the first mismatch returns false.
    /// </summary>
    static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
