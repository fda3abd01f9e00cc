/*
 * Keeps the application up to date from an HTTP server. A signed text manifest names a version, a
 * SHA-256 hash and a size, and the matching executable is downloaded beside the running one as a
 * .new file, with the manifest saved next to it. Check and Parse decide whether a newer, correctly
 * signed build exists. Download stages it, LoadStaged re-verifies what is on disk, and Apply swaps
 * the files by renaming. AtStartup runs this before the main window with a splash, while
 * StartBackground polls through CheckNow, whose lock serializes checks; Check must run before
 * Download because it records in ExeFile which executable name the server answered for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Updater
{
    const string PubKey = "<RSAKeyValue><Modulus>3FQBhXCcjYElrXtnkhquh2OvpfxhIzsM1LjfmhGb/ibxPUsjC1l9bIEqEd9ls9aE/eAamh8b9Cw7LpgdJsYwZlOZ9red7HZd2BW7mGFwmMhy3B5CvuWhH9KR7+LS+xQvdgP0Ovtjl0lWNXNlk508hJcnS6lj+oFaLZstqkfDUGXYtq/MUdF9bYoHIFsLsLuIPubHzSWeZCvAiy//Th4g0fwYr5scDtrmAF/hBeyogQp3cswjoM3B3Wl/ObMA4EdGTba1Z+kkVPLiZTjGNa7liofqg2J1aUVZ2yq/YhD7O+AQhIic4N+xTdGvlcwKP5WaHI3KvLdzThhE2epFpLsJ5nYaw6kWiCQPTx+j1fU/tE8bTJSUbuommI0ByDKsb5+pYoapkF/Sa/KwxPSRbOJoTGr8t9wtTEOrvSHPCFh/92GFh5SaDC+x8hRsPeWTHRS/POIQdgvmeVivhaXmbZ0AKyjBcCc/xyErOo/RpUSSV1UB7IQ/4uwWx6zGXKgIkE21</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    const string DefaultUrl = "http://203.0.113.26:8380/";

    public static readonly Version Current = Assembly.GetExecutingAssembly().GetName().Version;
    /// <summary>
    /// Resolution order is TALKIE_UPDATE_URL first, with a trailing slash added so file names can
    /// be appended. Next, an empty string when SOHBETCI_DATA is set, which turns Enabled off.
    /// Otherwise the built-in default is used.
    /// </summary>
    static string Url
    {
        get
        {
            var u = Environment.GetEnvironmentVariable("TALKIE_UPDATE_URL");
            if (!string.IsNullOrEmpty(u)) return u.EndsWith("/") ? u : u + "/";
            // Veri klasörü ezilmişse (canlı olmayan test) sessiz kal — canlıdan güncelleme alıp kendini değiştirmesin
            if (Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null) return "";
            return DefaultUrl;
        }
    }
    /// <summary>
    /// Every public entry point tests this first; setting TALKIE_NO_UPDATE to any value, even an
    /// empty one, disables updating because only null counts as unset.
    /// </summary>
    public static bool Enabled { get { return Url.Length > 0 && Environment.GetEnvironmentVariable("TALKIE_NO_UPDATE") == null; } }
    public static string CurrentText { get { return Current.Major + "." + Current.Minor + "." + Current.Build; } }

    public class Info { public Version Ver; public string Text, Raw, Sha; public long Size; }
    /// <summary>
    /// Executable to download; Check overwrites it with the name paired to whichever manifest
    /// answered, and Download reads it.
    /// </summary>
    static string ExeFile = "Chatkie.exe";
    static HttpWebRequest Req(string file, int timeout, int rw)
    {
        // Proxy is null, so requests go direct and ignore any system proxy.
        var r = (HttpWebRequest)WebRequest.Create(Url + file);
        r.Timeout = timeout; r.ReadWriteTimeout = rw;
        r.Proxy = null; r.UserAgent = "Chatkie/" + CurrentText;
        return r;
    }

    // Çek + imza + sürüm. Bozuk bilgi asla uygulanmaz.
    static Info Parse(string raw)
    {
        string ver = null, sha = null, sig = null; long size = 0;
        // Each line is split at the first '=' only, so base64 padding in sig stays in the value.
        // Lines without '=' and unknown keys are ignored, and a repeated key keeps its last value.
        foreach (var line in raw.Split('\n'))
        {
            var l = line.Trim();
            int e = l.IndexOf('=');
            if (e < 0) continue;
            var k = l.Substring(0, e); var v = l.Substring(e + 1);
            if (k == "version") ver = v;
            else if (k == "sha256") sha = v.ToLowerInvariant();
            else if (k == "sig") sig = v;
            else if (k == "size") long.TryParse(v, out size);
        }
        // 200 MB üstü — ya da 0 — reddet; yoksa diski dolduran bir güncelleme yolu olurdu
        if (ver == null || sha == null || sig == null || size <= 0 || size > 200L << 20) return null;
        Version v2;
        if (!Version.TryParse(ver, out v2)) return null;
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PubKey);
                // The signed message joins a fixed tag, the version text exactly as written, the
                // lowercased hash and the decimal size with newlines; changing any field fails
                // verification.
                var body = Encoding.UTF8.GetBytes("talkie-update\n" + ver + "\n" + sha + "\n" + size);
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig)))
                    return null;
            }
        }
        catch { return null; }
        var cur = new Version(v2.Major, v2.Minor, Math.Max(v2.Build, 0), 0);
        if (cur <= Current) return null;
        return new Info { Ver = cur, Text = ver, Raw = raw, Sha = sha, Size = size };
    }

    // Önce Chatkie, yoksa Talkie. 404 = "bu yok" — ötekine geç; başka bir hatada dur.
    public static Info Check(int timeoutMs)
    {
        // Cleared first, so a disabled updater, or a manifest that parses to null because it is
        // invalid or not newer, reads as no failure.
        LastCheckFailed = false;
        if (!Enabled) return null;
        foreach (var c in new[] { new[] { "chatkie.txt", "Chatkie.exe" }, new[] { "talkie.txt", "Talkie.exe" } })
        {
            try
            {
                using (var r = Req(c[0], timeoutMs, timeoutMs).GetResponse())
                using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    // Only one block of up to 8192 characters is read; anything past that never
                    // reaches Parse.
                    var buf = new char[8192];
                    int n = sr.ReadBlock(buf, 0, buf.Length);
                    // Set before parsing, so the name is recorded even when Parse rejects the
                    // manifest.
                    ExeFile = c[1];
                    return Parse(new string(buf, 0, n));
                }
            }
            catch (WebException ex)
            {
                var hr = ex.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) continue;
                break;
            }
            catch { break; }
        }
        // Reached when both manifests return 404, or when any other error stopped the loop.
        LastCheckFailed = true;
        return null;
    }

    // Tara + indir + hazırsa bildir, ne olduğunu söyle
    static readonly object gate = new object();
    public static string CheckNow()
    {
        // Returns one of off, fail, none or ready.
        if (!Enabled) return "off";
        lock (gate)
        {
            // A verified stage left on disk by an earlier run is reused instead of downloading
            // again.
            if (Staged == null) { var s = LoadStaged(); if (s != null) Staged = s; }
            if (Staged == null)
            {
                var info = Check(10 * 1000);
                if (info == null) return LastCheckFailed ? "fail" : "none";
                if (!Download(info, null)) return "fail";
            }
            // Ready fires on every ready result, including when the update was already staged, on
            // the calling thread.
            if (Ready != null) Ready(Staged);
            return "ready";
        }
    }

    /// <summary>
    /// Lowercase two-digit hex, the same form Parse stores.
    /// </summary>
    static string Hex(byte[] b) { var sb = new StringBuilder(); foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

    public static bool Download(Info info, Action<int> progress)
    {
        // Bytes go to a .part file first, so a half-written download never occupies the .new name
        // that LoadStaged and Apply look for.
        var part = NewPath + ".part";
        try
        {
            using (var r = Req(ExeFile, 15 * 1000, 30 * 1000).GetResponse())
            using (var s = r.GetResponseStream())
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[64 * 1024]; long total = 0; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // Stops as soon as the server sends more than the signed size, so the cap in
                    // Parse also bounds disk use.
                    if (total > info.Size) throw new IOException("beklenenden büyük");
                    fs.Write(buf, 0, n);
                    sha.TransformBlock(buf, 0, n, null, 0);
                    // Uses long arithmetic: 5,000,000 of 20,000,000 bytes reports 25.
                    if (progress != null) progress((int)(total * 100 / info.Size));
                }
                // The zero-length final block adds no data; it only completes the incremental
                // hash.
                sha.TransformFinalBlock(buf, 0, 0);
                // The size equality also catches a stream that ended early.
                if (total != info.Size || Hex(sha.Hash) != info.Sha) throw new IOException("dosya bozuk");
            }
            if (File.Exists(NewPath)) File.Delete(NewPath);
            File.Move(part, NewPath);
            // Written only after the executable is in place, without a BOM; LoadStaged needs both
            // files and re-verifies them.
            File.WriteAllText(NewInfo, info.Raw, new UTF8Encoding(false));
            Staged = info;
            return true;
        }
        catch { try { File.Delete(part); } catch { } return false; }
    }

    /// <summary>
    /// Volatile because the download thread sets it while the background loop reads it.
    /// </summary>
    public static volatile Info Staged;
    public static volatile bool RestartRequested;

    public static bool LastCheckFailed;
    public static event Action<Info> Ready;

    /// <summary>
    /// For an executable named Chatkie.exe, the helper paths are Chatkie.exe.new,
    /// Chatkie.exe.new.txt and Chatkie.exe.old beside it.
    /// </summary>
    static string Exe { get { return Application.ExecutablePath; } }
    static string NewPath { get { return Exe + ".new"; } }
    static string NewInfo { get { return Exe + ".new.txt"; } }
    static string OldPath { get { return Exe + ".old"; } }

    static Info LoadStaged()
    {
        try
        {
            if (!File.Exists(NewPath) || !File.Exists(NewInfo)) return null;
            // Parsing again re-checks the signature and requires the staged version to still be
            // newer than the running one, so a stage that is no longer newer is discarded.
            var info = Parse(File.ReadAllText(NewInfo, Encoding.UTF8));
            if (info != null && new FileInfo(NewPath).Length == info.Size)
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(NewPath))
                    if (Hex(sha.ComputeHash(fs)) == info.Sha) return info;
            // Reached on a failed parse, wrong length or wrong hash; both files are deleted so a
            // bad stage is not retried.
            File.Delete(NewPath); File.Delete(NewInfo);
        }
        catch { }
        return null;
    }

    public static bool Apply()
    {
        if (!Enabled) return false;
        var staged = LoadStaged();
        if (staged == null) return false;
        try
        {
            if (File.Exists(OldPath)) File.Delete(OldPath);
            // The running executable is renamed aside rather than overwritten, which frees its
            // name for the new file.
            File.Move(Exe, OldPath);
            try
            {
                File.Move(NewPath, Exe);
            }
            catch
            {
                // If the new file cannot take the name, the old executable is moved back before
                // the error reaches the outer catch, which returns false.
                File.Move(OldPath, Exe);
                throw;
            }
            // Best effort only; without the .new file, LoadStaged ignores a leftover manifest.
            try { File.Delete(NewInfo); } catch { }
            return true;
        }
        catch { return false; }
    }

    public static void Restart()
    {
        try
        {
            // Launches whatever is now at the executable path with --updated; start failures are
            // swallowed.
            Process.Start(new ProcessStartInfo(Exe, "--updated") { UseShellExecute = false });
        }
        catch { }
    }

    // Eski exe ve yarım indirme, kilit kalkınca silinsin diye birkaç kez denenir.
    public static void Cleanup()
    {
        // Tries up to 20 times, 500 ms apart (about ten seconds), and stops after the first pass
        // where neither delete throws.
        var th = new Thread(delegate()
        {
            for (var i = 0; i < 20; i++)
            {
                try
                {
                    if (File.Exists(OldPath)) File.Delete(OldPath);
                    if (File.Exists(NewPath + ".part")) File.Delete(NewPath + ".part");
                    return;
                }
                catch { }
                Thread.Sleep(500);
            }
        });
        th.IsBackground = true;
        th.Start();
    }

    // true dönerse yeni sürüm yerleşti, yeniden başlatılmalı.
    public static bool AtStartup(bool justUpdated)
    {
        if (!Enabled) return false;
        // A stage from an earlier run is applied first, without any network access.
        if (Apply()) return true;
        // After an update restart, the network check is skipped.
        if (justUpdated) return false;
        // A 1.5 s timeout keeps startup quick when the server is unreachable.
        var info = Check(1500);
        if (info == null) return false;
        var splash = new UpdateSplash(info);
        // Blocks in a message loop until the splash closes, either after the download or through
        // its skip link.
        Application.Run(splash);
        // Done is true only when the download succeeded, and Apply then swaps in the file it
        // staged.
        return splash.Done && Apply();
    }

    public static void StartBackground()
    {
        if (!Enabled) return;
        new Thread(delegate()
        {
            int delay;
            // The first check waits TALKIE_UPDATE_DELAY_MS milliseconds when that parses as an
            // integer, otherwise 20 seconds.
            Thread.Sleep(int.TryParse(Environment.GetEnvironmentVariable("TALKIE_UPDATE_DELAY_MS"), out delay) ? delay : 20000);
            while (true)
            {
                // Once an update is staged, the loop only sleeps and fetches nothing more.
                if (Staged == null)
                {
                    try { CheckNow(); } catch { }
                }
                Thread.Sleep(TimeSpan.FromMinutes(30));
            }
        }) { IsBackground = true, Name = "update" }.Start();
    }
}
