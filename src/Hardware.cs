/*
 * Decides whether GPU acceleration is off, either by the user's choice or automatically after
 * repeated GPU process crashes, and keeps that state in two files under Program.Root. The static
 * constructor reads both files once. GpuCrashed, CleanExit and SetGpu write them, and their
 * changes take effect on the next start. The trouble file holds "strikes|until|next".
 */
using System;
using System.Globalization;
using System.IO;

internal static class Hardware
{
    public static readonly bool UserOff;
    public static readonly bool AutoOff;
    private static int strikes;
    private static int gpuCrashes;

    private static string Flag
    {
        get { return Path.Combine(Program.Root, "gpu-kapali"); }
    }

    private static string Trouble
    {
        get { return Path.Combine(Program.Root, "gpu-sorun"); }
    }

    public static bool GpuOff
    {
        get { return UserOff || AutoOff; }
    }

    /// <summary>
    /// UserOff comes from the user's flag file, written by SetGpu(false) for the next start.
    /// </summary>
    static Hardware()
    {
        try
        {
            UserOff = File.Exists(Flag);
        }
        catch
        {
        }

        try
        {
            if (!File.Exists(Trouble))
                return;
            string[] parts = File.ReadAllText(Trouble).Trim().Split('|');
            int.TryParse(parts[0], out strikes);
            DateTime until = DateTime.MinValue;
            bool hasUntil = parts.Length > 1 && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until);
            // Three cases. An unexpired until date keeps acceleration off. An expired one resets
            // the count and deletes the file. Otherwise, a next flag of 1 turns acceleration off
            // for this start only and is rewritten as 0, keeping the strike count.
            if (hasUntil && until > DateTime.Now)
            {
                AutoOff = true;
            }
            else if (hasUntil)
            {
                strikes = 0;
                File.Delete(Trouble);
            }
            else if (parts.Length > 2 && parts[2] == "1")
            {
                AutoOff = true;
                Save(null, false);
            }
        }
        catch
        {
        }
    }

    private static void Save(DateTime? until, bool next)
    {
        File.WriteAllText(Trouble, strikes + "|" + (until.HasValue ? until.Value.ToString("o") : "") + "|" + (next ? "1" : "0"));
    }

    /// <summary>
    /// Only the second crash in a session counts as a strike. The first strike writes "1||1", so
    /// one safe-mode start follows. A second strike in a later session sets until to now plus 7
    /// days.
    /// </summary>
    public static void GpuCrashed()
    {
        if (GpuOff)
            return;
        gpuCrashes++;
        if (gpuCrashes != 2)
            return;
        strikes++;
        try
        {
            if (strikes >= 2)
                Save(DateTime.Now.AddDays(7d), false);
            else
                Save(null, true);
        }
        catch
        {
        }
        Diag.Log("ekran kartı süreci tekrar tekrar çöktü: " + (strikes >= 2 ? "ekran kartı 7 gün kullanılmayacak" : "sonraki açılış güvenli modda"));
    }

    /// <summary>
    /// A session that ran with acceleration on and had no GPU crash clears the file, resetting the
    /// strike count.
    /// </summary>
    public static void CleanExit()
    {
        if (GpuOff || gpuCrashes > 0 || !File.Exists(Trouble))
            return;
        try
        {
            File.Delete(Trouble);
        }
        catch
        {
        }
    }

    public static void SetGpu(bool on)
    {
        try
        {
            if (on)
            {
                File.Delete(Flag);
                // Turning acceleration on also clears any automatic block.
                File.Delete(Trouble);
            }
            else
            {
                File.WriteAllText(Flag, "1");
            }
        }
        catch
        {
        }
        Diag.Log("donanım hızlandırma " + (on ? "açık" : "kapalı") + " (kullanıcı, yeniden başlatınca)");
    }
}
