/*
 * Keeps a plain-text diagnostic log and detects sessions that ended without Stop. Start sets the
 * paths, reads the marker file left by the previous run, recreates it and logs a start line. Stop
 * logs and deletes the marker. Log appends timestamped single-line entries under a lock, with one
 * rotated backup. Start must run before Log writes anything.
 */
using System;
using System.IO;
using System.Text;

internal static class Diag
{
    private static string file;
    private static string mark;
    public static bool LastCrashed;
    private static readonly object gate = new object();
    public static string LastLine = "";

    public static void Start()
    {
        file = Path.Combine(Program.Root, "gunluk.txt");
        mark = Path.Combine(Program.Root, "calisiyor");
        try
        {
            // The marker survives only when the earlier session never reached Stop, so finding it
            // counts as a crash; the last log line then shows the final recorded step.
            if (File.Exists(mark))
            {
                LastCrashed = true;
                if (File.Exists(file))
                {
                    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                    if (lines.Length > 0)
                        LastLine = lines[lines.Length - 1];
                }
            }
            File.WriteAllText(mark, DateTime.Now.ToString("s"));
        }
        catch
        {
        }

        string mode = Hardware.UserOff
            ? " · donanım hızlandırma kapalı"
            : Hardware.AutoOff ? " · güvenli mod (ekran kartı sorunu, otomatik)" : "";
        string crashed = LastCrashed ? " · ÖNCEKİ OTURUM DÜZGÜN KAPANMADI, son kayıt: " + LastLine : "";
        Log("açılış " + Updater.CurrentText + " · Windows " + Environment.OSVersion.Version + mode + crashed);
    }

    public static void Stop()
    {
        Log("kapanış");
        try
        {
            File.Delete(mark);
        }
        catch
        {
        }
    }

    public static void Log(string s)
    {
        // Calls made before Start are dropped silently.
        if (file == null)
            return;
        lock (gate)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                // Past 256 KiB (262144 bytes), the current file replaces the single backup, so at
                // most two log files exist.
                if (info.Exists && info.Length > 262144L)
                {
                    string old = Path.Combine(Program.Root, "gunluk.1.txt");
                    File.Delete(old);
                    File.Move(file, old);
                }
                // Line breaks are flattened so that every entry stays on one line, which Start
                // relies on when it reads the last line.
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s.Replace("\r", " ").Replace("\n", " ") + "\r\n", Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
