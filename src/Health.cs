/*
 * Appends one JSON object per line to saglik.jsonl, each stamped with time, session id, version,
 * OS and GPU state, and reads or exports that history. Start sets the file and writes a start
 * record; Event, FromPage and Stop feed Write. ReadTail and Export read the current file plus its
 * single backup under the same lock used for writing.
 */
using System;
using System.IO;
using System.Text;

internal static class Health
{
    private const long MaxBytes = 2097152L;
    private static string file;
    private static readonly object gate = new object();
    /// <summary>
    /// Hex of the UTC tick count at class initialization, shared by every record of this process.
    /// </summary>
    public static readonly string Sid = DateTime.UtcNow.Ticks.ToString("x");

    public static void Start()
    {
        file = Path.Combine(Program.Root, "saglik.jsonl");
        Write("{\"type\":\"start\",\"cores\":" + Environment.ProcessorCount + (Diag.LastCrashed ? ",\"prevCrashed\":true" : "") + "}");
    }

    public static void Stop()
    {
        Write("{\"type\":\"end\"}");
    }

    public static void Event(string json)
    {
        Write(json);
    }

    public static void FromPage(string json)
    {
        // Accepts only single-line text of 3 to 32768 characters that starts with { and ends with
        // }; the content itself is not parsed.
        if (json == null || json.Length < 3 || json.Length > 32768 || json[0] != '{' || json[json.Length - 1] != '}' || json.IndexOf('\n') >= 0 || json.IndexOf('\r') >= 0)
            return;
        Write(json);
    }

    private static void Write(string obj)
    {
        if (file == null)
            return;
        string head = "{\"at\":\"" + DateTime.Now.ToString("s")
            + "\",\"sid\":\"" + Sid
            + "\",\"ver\":\"" + Updater.CurrentText.Replace("\"", "")
            + "\",\"os\":\"" + Environment.OSVersion.Version
            + "\",\"hw\":" + (Hardware.GpuOff ? "false" : "true");
        // Splices the header into the caller's object by dropping its opening brace, so
        // {"type":"end"} becomes {"at":…,"hw":true,"type":"end"}; an object of two characters
        // yields the header alone.
        string line = (obj.Length > 2 ? head + "," + obj.Substring(1) : head + "}") + "\n";
        lock (gate)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                // Above 2 MiB, the current file becomes the only backup, saglik.1.jsonl.
                if (info.Exists && info.Length > MaxBytes)
                {
                    string old = Path.Combine(Program.Root, "saglik.1.jsonl");
                    File.Delete(old);
                    File.Move(file, old);
                }
                File.AppendAllText(file, line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }

    private static string Read(string name)
    {
        try
        {
            string path = Path.Combine(Program.Root, name);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns at most max characters from the end of backup plus current and drops the partial
    /// first line. With max 100 and 250 characters, it keeps the last 100 and cuts through the
    /// first newline, or returns empty if none remains.
    /// </summary>
    public static string ReadTail(int max)
    {
        string text;
        lock (gate)
        {
            text = Read("saglik.1.jsonl") + Read("saglik.jsonl");
        }
        if (text.Length > max)
        {
            text = text.Substring(text.Length - max);
            int newline = text.IndexOf('\n');
            text = newline >= 0 ? text.Substring(newline + 1) : "";
        }
        return text;
    }

    public static string Export(string summary)
    {
        try
        {
            bool custom = Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null;
            // The desktop is the target unless this environment variable is set or the desktop
            // folder is missing; in either case Program.Root is used.
            string folder = custom ? Program.Root : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Program.Root;
            string path = Path.Combine(folder, "Chatkie-saglik-raporu-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");

            StringBuilder sb = new StringBuilder();
            sb.Append("Chatkie sağlık raporu\r\n");
            sb.Append("Oluşturma: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " · sürüm " + Updater.CurrentText
                + " · Windows " + Environment.OSVersion.Version
                + " · " + Environment.ProcessorCount
                + " çekirdek · " + (Environment.Is64BitOperatingSystem ? "64" : "32")
                + " bit · donanım hızlandırma " + (Hardware.GpuOff ? "kapalı" : "açık")
                + "\r\n");
            sb.Append("Bu dosyada yalnızca teknik ölçümler var: mesaj, ad, kullanıcı kodu, IP adresi yok.\r\n\r\n");
            sb.Append("===== Özet =====\r\n").Append(summary.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n\r\n");

            string metrics;
            lock (gate)
            {
                metrics = Read("saglik.1.jsonl") + Read("saglik.jsonl");
            }
            sb.Append("===== Ölçümler (saglik.jsonl) =====\r\n").Append(metrics.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n");
            sb.Append("===== Tanı günlüğü (gunluk.txt) =====\r\n").Append(Read("gunluk.1.txt")).Append(Read("gunluk.txt"));

            string report = sb.ToString();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string user = Environment.UserName;
            // The profile path is replaced first, turning whole paths into %USERPROFILE% before
            // the name replacement runs; names shorter than three characters are left unchanged.
            if (!string.IsNullOrEmpty(profile))
                report = report.Replace(profile, "%USERPROFILE%");
            if (!string.IsNullOrEmpty(user) && user.Length >= 3)
                report = report.Replace(user, "<kullanıcı>");

            // Written as UTF-8 with a byte order mark; any failure in the method yields null
            // instead of a path.
            File.WriteAllText(path, report, new UTF8Encoding(true));
            Diag.Log("sağlık raporu dışa aktarıldı");
            return path;
        }
        catch
        {
            return null;
        }
    }
}
