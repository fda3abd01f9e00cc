using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Kendi kendini kurma, güncelleme hesabı ve kaldırma — hepsi %LOCALAPPDATA%\Programs\Lordanex altında,
// Windows'un "Programlar ve Özellikler" listesine olduğu gibi görünecek şekilde.
static class Installer
{
    // Sınama kurulum kökü (TALKIE_INSTALL_ROOT): klasör ve kısayollar oraya, kayıt adları "-test" ekiyle yazılır.
    static readonly string TestRoot = Environment.GetEnvironmentVariable("TALKIE_INSTALL_ROOT");
    static readonly string Programs = Path.Combine(TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    public static readonly string Dir = Path.Combine(Programs, "Lordanex");
    public static string Exe { get { return Path.Combine(Dir, "Lordanex.exe"); } }
    static readonly string LegacyDir = Path.Combine(Programs, "Talkie");
    static string LegacyExe { get { return Path.Combine(LegacyDir, "Talkie.exe"); } }
    static readonly string UninstKey = UninstRoot + "Lordanex" + (TestRoot != null ? "-test" : "");
    static readonly string LegacyUninstKey = UninstRoot + "Talkie" + (TestRoot != null ? "-test" : "");
    const string UninstRoot = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    static readonly string RunName = TestRoot != null ? "Lordanex-test" : "Lordanex";
    static readonly string LegacyRunName = TestRoot != null ? "Talkie-test" : "Talkie";
    static readonly string[] ProtoKeys = new[] { "Software\\Classes\\chatkie", "Software\\Classes\\talkie" };
    // Başlat menüsü / masaüstü kısayolları.
    static string StartDir { get { return TestRoot != null ? TestRoot : Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
    static string DeskDir { get { return TestRoot != null ? Path.Combine(TestRoot, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
    static string StartLnk { get { return Path.Combine(StartDir, "Lordanex.lnk"); } }
    static string DesktopLnk { get { return Path.Combine(DeskDir, "Lordanex.lnk"); } }
    static string OldStartLnk { get { return Path.Combine(StartDir, "Talkie.lnk"); } }
    static string OldDesktopLnk { get { return Path.Combine(DeskDir, "Talkie.lnk"); } }

    static void RenameShortcuts()
    {
        // Yeni marka Talkie'nin menü girdilerini devralır.
        if (File.Exists(OldStartLnk)) { Shortcut(StartLnk); try { File.Delete(OldStartLnk); } catch { } }
        // The new shortcut is written before the old one is deleted, so the menu entry is replaced
        // rather than lost.
        if (File.Exists(OldDesktopLnk)) { Shortcut(DesktopLnk); try { File.Delete(OldDesktopLnk); } catch { } }
    }

    // Çalışan ana pencere, başlığına göre bulunur: Chatkie; geri dönüşleri Lordanex, Talkie.
    public static IntPtr MainWindow()
    {
        IntPtr h = FindWindow(null, "Chatkie");
        if (h == IntPtr.Zero) h = FindWindow(null, "Lordanex");
        return h == IntPtr.Zero ? FindWindow(null, "Talkie") : h;
    }

    static bool SamePath(string a, string b)
    {
        // GetFullPath throws on malformed paths. Those paths count as different.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Eski Talkie kurulumunun izlerini Lordanex'ye taşır: girişte başlatma, kaldırma kaydı, kısayollar.
    // Bunlar kalırsa Ayarlar > Uygulamalar, masaüstü ve Başlat Talkie'yi göstermeye devam eder.
    static void Migrate()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                if (k.GetValue(LegacyRunName) != null)
                {
                    // A Lordanex Run entry is created only if Talkie had one, which keeps the
                    // user's start-at-login choice.
                    k.SetValue(RunName, "\"" + Exe + "\" --tray");
                    k.DeleteValue(LegacyRunName, false);
                }
        }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstKey, false); } catch { }
        RenameShortcuts();
        // Görev çubuğu sabitlemeleri yalnızca gerçek kurulumda düzeltilir.
        if (TestRoot == null) RetargetPins();
        // Eski Talkie klasörü, oradan çalışmıyorsak arka planda temizlenir.
        if (Directory.Exists(LegacyDir) && !SamePath(Application.ExecutablePath, LegacyExe)) RemoveLegacyDir();
    }

    // Görev çubuğu sabitlemeleri `%APPDATA%\...\TaskBar\*.lnk` dosyalarıdır;
    // Talkie döneminden kalanlar hâlâ Talkie'nin yoluna yönlenir. Onları Lordanex'ye çevir.
    static void RetargetPins()
    {
        string pins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar");
        if (!Directory.Exists(pins)) return;
        foreach (string f in Directory.GetFiles(pins, "*.lnk"))
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { f });
                Type lt = link.GetType();
                // A missing TargetPath becomes "", which never matches the legacy exe, so that pin
                // is left unchanged.
                if (SamePath((lt.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string) ?? "", LegacyExe))
                {
                    lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Exe });
                    lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Dir });
                    lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Exe + ",0" });
                    lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Lordanex" });
                    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                }
                Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
            catch { }
        }
    }

    // Eski klasörü arka planda siler; dosyalar kilitliyse saniyede bir, en çok 60 kez yeniden dener.
    static void RemoveLegacyDir()
    {
        new Thread(delegate()
        {
            // About one minute of retries at most. The directory is removed only when nothing but
            // the Talkie.exe* files was in it.
            for (int i = 0; i < 60 && Directory.Exists(LegacyDir); i++)
            {
                try
                {
                    // The pattern also matches leftovers such as Talkie.exe.new next to the main
                    // exe.
                    foreach (string f in Directory.GetFiles(LegacyDir, "Talkie.exe*"))
                        File.Delete(f);
                    if (Directory.GetFileSystemEntries(LegacyDir).Length == 0) Directory.Delete(LegacyDir);
                    // One pass that throws nothing ends the loop, even if other files keep the
                    // directory alive.
                    break;
                }
                catch { }
                Thread.Sleep(1000);
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so SOHBETCI_DATA only switches installing off when no test
    /// root is set. The --portable check needs an index above 0 because index 0 is the exe path
    /// itself.
    /// </summary>
    static bool Off { get { return Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null && TestRoot == null || Environment.GetEnvironmentVariable("TALKIE_NO_INSTALL") != null || Array.IndexOf(Environment.GetCommandLineArgs(), "--portable") > 0; } }

    public static bool IsInstalledCopy { get { return !Off && RunningInstalled; } }

    // Yalnızca kurulu exe'nin path'inden çalışınca true. İndirilen kopyalarda false kalır.
    static bool RunningInstalled
    {
        get
        {
            try { return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }

    // sonuc true = iş kurulu kopyaya ya da sihirbaza devredildi, bu süreç kapanır;
    // false = bu süreç olduğu gibi çalışmaya devam eder. Başka yerden çalışan kopya kendini
    // kurar (ya da kurulu olandan yeniyse günceller) ve kurulu olanı açar.
    public static bool AtStartup()
    {
        if (Off) return false;
        // An installed copy re-registers on every start. Registration or migration errors never
        // block the app from running.
        if (RunningInstalled) { try { Register(); } catch { } try { Migrate(); } catch { } return false; }

        // Kurulu sürüm okunamazsa (exe yok ya da bozuk) null kalır.
        Version installed = null;
        // A missing FileVersion makes the Version constructor throw, so installed stays null.
        if (File.Exists(Exe)) { try { installed = new Version(FileVersionInfo.GetVersionInfo(Exe).FileVersion); } catch { } }
        if (installed == null && File.Exists(LegacyExe))
        {
            // Yalnızca eski Talkie kuruluysa: kendini Lordanex olarak kur, eski parçaları taşı ve kurulu olanı aç.
            try
            {
                // A desktop shortcut is created only if the Talkie install had one.
                CopySelf(File.Exists(OldDesktopLnk));
                Migrate();
                // "--tray" is passed on so a login start stays in the tray. Index 0 is the exe
                // path, so it must be above 0.
                Launch(Array.IndexOf(Environment.GetCommandLineArgs(), "--tray") > 0 ? "--tray" : "");
                return true;
            }
            catch { return false; }
        }

        // Sınamada (SOHBETCI_DATA varken) sihirbazın anlık görüntüsü üretilir.
        string snap = Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null ? Environment.GetEnvironmentVariable("TALKIE_SETUP_SNAPSHOT") : null;
        if (snap != null)
        {
            // The snapshot value is "name" or "name|done". For example, "wizard|done" renders
            // "wizard" in its finished state.
            SetupForm.Snapshot(snap.Split('|')[0], snap.EndsWith("|done"));
            return true;
        }

        if (installed == null)
        {
            SetupForm f = new SetupForm();
            Application.Run(f);
            // The installed copy is launched only if the wizard finished and the user chose to
            // open it. Without autostart, the installed copy is told not to register.
            if (f.Installed && f.OpenNow) Launch(f.Autostart ? "" : "--setup-noautostart");
            return true;
        }
        // İndirilen kopya kurulu olandan yeniyse önce üzerine kur, sonra kurulu olanı aç.
        try
        {
            // If the versions are equal or the installed one is newer, nothing is copied and the
            // installed copy is just opened.
            if (Updater.Current > installed) CopySelf(false);
            Launch("");
            return true;
        }
        catch { return false; }
    }

    // Kendini geçici dosyaya kopyalar, eski exe'yi silip yerine taşır ve artık .new kalıntılarını temizler.
    public static void CopySelf(bool desktop)
    {
        Directory.CreateDirectory(Dir);
        string tmp = Exe + ".tmp";
        // The copy goes to a temp file first, so a failed copy leaves the installed exe untouched.
        File.Copy(Application.ExecutablePath, tmp, true);
        // The old exe is deleted before the move because File.Move will not overwrite an existing
        // file.
        if (File.Exists(Exe)) File.Delete(Exe);
        File.Move(tmp, Exe);
        foreach (string stale in new[] { Exe + ".new", Exe + ".new.txt", Exe + ".new.part" }) { try { File.Delete(stale); } catch { } }
        Shortcut(StartLnk);
        if (desktop) { Directory.CreateDirectory(Path.GetDirectoryName(DesktopLnk)); Shortcut(DesktopLnk); }
        Register();
    }

    static void Launch(string extra)
    {
        string link = Program.StartLink;
        // An invite link this process was started with is handed to the installed copy.
        if (link != null) extra = extra + " --link \"" + link + "\"";
        // Trim drops the trailing space when extra is empty, giving just "--installed".
        Process.Start(new ProcessStartInfo(Exe, ("--installed " + extra).Trim()) { UseShellExecute = true, WorkingDirectory = Dir, WindowStyle = StartedMinimized() ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal });
    }

    // Girişte başlatmayı hemen açar/kapatır; kurulu kopya koşulu aranmaz.
    public static void AutostartNow(bool on)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue(RunName, "\"" + Exe + "\" --tray");
                else k.DeleteValue(RunName, false);
            }
        }
        catch { }
    }

    public static void OpenFolder()
    {
        try { Process.Start("explorer.exe", "\"" + Dir + "\""); } catch { }
    }
    public static void StartUninstall()
    {
        if (!IsInstalledCopy) return;
        // Only the installed exe runs the uninstall, so this copy can exit while that one asks the
        // questions.
        try { Process.Start(new ProcessStartInfo(Exe, "--uninstall") { UseShellExecute = false }); } catch { }
    }
    // Kurulu kopya değilken no-op: test/portable başlatmaları HKCU Run'a register etmez.
    public static void SetAutostart(bool on)
    {
        if (Off || !RunningInstalled) return;
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue(RunName, "\"" + Exe + "\" --tray");
                else k.DeleteValue(RunName, false);
            }
        }
        catch { }
    }

    // Bu süreç simge durumunda başlatıldıysa true; açılan kurulu kopya da öyle açılır.
    // (Win32: STARTF_USESHOWWINDOW + küçültülmüş wShowWindow değerleri.)
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern void GetStartupInfo(ref STARTUPINFO si);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb; public IntPtr lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    static bool StartedMinimized()
    {
        // cb must hold the struct size before the call.
        STARTUPINFO si = new STARTUPINFO(); si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        try { GetStartupInfo(ref si); } catch { return false; }
        return (si.dwFlags & 1) != 0 && (si.wShowWindow == 2 || si.wShowWindow == 6 || si.wShowWindow == 7 || si.wShowWindow == 11);  // SW_SHOWMINIMIZED/MINIMIZE/SHOWMINNOACTIVE/FORCEMINIMIZE
    }

    // chatkie:// ve talkie:// davet bağlantılarını kurulu exe'ye bağlar (yalnız HKCU, sınamada atlanır).
    static void RegisterProtocol()
    {
        if (TestRoot != null) return;
        foreach (string root in ProtoKeys)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root))
            {
                k.SetValue("", "URL:Lordanex davet bağlantısı");
                // An empty "URL Protocol" value is what marks the key as a URL scheme.
                k.SetValue("URL Protocol", "");
                using (RegistryKey icon = k.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", "\"" + Exe + "\",0");
                using (RegistryKey cmd = k.CreateSubKey("shell\\open\\command"))
                    cmd.SetValue("", "\"" + Exe + "\" --link \"%1\"");
            }
        }
    }

    // Kısayolları yeniler ve Explorer'a simgeleri yeniden okutur (SHCNE_UPDATEITEM, ardından SHCNE_ASSOCCHANGED).
    static void RefreshIcons()
    {
        RenameShortcuts();
        // Existing shortcuts are rewritten so their target and icon follow the current exe.
        foreach (string p in new[] { StartLnk, DesktopLnk }) if (File.Exists(p)) Shortcut(p);
        foreach (string p in new[] { Exe, StartLnk, DesktopLnk }) SHChangeNotify(0x00002000, 0x0005, p, IntPtr.Zero);
        // A global association change is sent after the per-item updates so Explorer drops cached
        // icons.
        SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
    }

    static void Register()
    {
        try { RegisterProtocol(); } catch { }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
        {
            // The old DisplayVersion is compared before the new one is written below. Icons are
            // refreshed only when the version changes.
            if (TestRoot == null && k.GetValue("DisplayVersion") as string != Updater.CurrentText)
                try { RefreshIcons(); } catch { }
            k.SetValue("DisplayName", "Lordanex");
            k.SetValue("DisplayVersion", Updater.CurrentText);
            k.SetValue("Publisher", "Lordanex");
            k.SetValue("DisplayIcon", "\"" + Exe + "\",0");
            k.SetValue("InstallLocation", Dir);
            k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
            // These hide Modify and Repair in the installed-apps list, leaving only Uninstall.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes. For example, 5,242,880 bytes is stored as 5120.
            try { k.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord); } catch { }
        }
    }

    static void Shortcut(string path)
    {
        try
        {
            // WScript.Shell — özel bir yazım kitaplığı gerektirmiyor, doğrudan ikili olarak mevcut.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Exe });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Dir });
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Exe + ",0" });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Lordanex" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
        catch { }
    }

    [DllImport("shell32", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(int ev, int flags, string a, IntPtr b);
    // FindWindow + PostMessage — Uninstall bunlarla canlı örneği WM_CLOSE ediyor.
    [DllImport("user32", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    // Kurulu kopyayı kaldırır. Veriler (Program.Root) yalnızca kullanıcı isterse silinir.
    public static void Uninstall(string mutexName)
    {
        // Cancelling here leaves everything untouched.
        if (!DarkDialog.Ask("Lordanex kaldırılsın mı?", "Lordanex bu bilgisayardan kaldırılacak. Açıksa kapatılır.", "Kaldır", "Vazgeç")) return;

        // Canlı örneğin kapanmasını bekle — çalışan exe silinemez.
        using (Mutex m = new Mutex(false, mutexName))
        {
            bool close = false;
            // At most 40 tries of 250 ms each, so about 10 seconds, before going on anyway.
            for (int i = 0; i < 40 && !close; i++)
            {
                // Getting the mutex at once means no live instance holds it. An abandoned mutex
                // means the owner died, so it also counts as closed.
                try { close = m.WaitOne(0); }
                catch (AbandonedMutexException) { close = true; }
                if (close) break;
                // WM_CLOSE — ana pencereye kapatma isteği.
                IntPtr h = MainWindow();
                if (h != IntPtr.Zero) PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero);
                Thread.Sleep(250);
            }
            // Only a mutex this thread actually acquired is released.
            if (close) m.ReleaseMutex();
        }

        // Uygulama verileri: önce sorulur — silinirse geri alınamaz.
        bool data = DarkDialog.Ask("Verilerin de silinsin mi?", "Kişilerin, mesajların ve arkadaş kodun bu bilgisayardan silinir. Geri alınamaz. Saklarsan Lordanex'yi tekrar kurduğunda her şey yerinde olur.", "Verileri de sil", "Verileri sakla");

        // Önce kısayollar ve kayıtlar, ardından istenirse veriler silinir.
        foreach (string lnk in new[] { StartLnk, DesktopLnk, OldStartLnk, OldDesktopLnk })
            try { File.Delete(lnk); } catch { }
        // Hem Lordanex'nin hem geçirilmiş eski Talkie'nin kaldırma kayıt ve başlatma girişini sil.
        foreach (string key in new[] { UninstKey, LegacyUninstKey }) try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
        // Protocol keys are removed only outside test runs, matching RegisterProtocol.
        if (TestRoot == null) foreach (string root in ProtoKeys) try { Registry.CurrentUser.DeleteSubKeyTree(root, false); } catch { }
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (k != null) { k.DeleteValue(RunName, false); k.DeleteValue(LegacyRunName, false); } } catch { }
        // Data is deleted after the registrations so a failure here still leaves the app
        // unregistered.
        if (data) try { Directory.Delete(Program.Root, true); } catch { }

        foreach (string dir in new[] { Dir, LegacyDir })
        {
            foreach (string f in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
                if (!string.Equals(f, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(f); } catch { }
        }
        // Eski Talkie klasörü tamamen boş kaldıysa silinir.
        try { if (Directory.Exists(LegacyDir) && Directory.GetFileSystemEntries(LegacyDir).Length == 0) Directory.Delete(LegacyDir); } catch { }

        // Çalışan exe kendini silemez; kullanıcıya klasörü açıp elle silmesi önerilir.
        if (RunningInstalled && Directory.Exists(Dir))
            if (DarkDialog.Ask("Lordanex kaldırıldı", "Kısayollar ve kayıtlar silindi. Çalışırken kendini silemediği için Lordanex.exe şu klasörde kaldı:\n" + Dir + "\nKlasörü açıp silebilirsin.", "Klasörü aç", "Kapat"))
                try { Process.Start("explorer.exe", "/select,\"" + Exe + "\""); } catch { }
    }
}
