/*
 * Samples the Windows "GPU Engine" performance counter on a background thread and publishes a
 * small JSON summary of engine load. Start launches Loop once. While Want is true, Loop runs
 * Measure about every two seconds. Measure reads every engine instance and sums load per physical
 * engine across processes, and separately for the process ids given by SetPids. Json hands out the
 * stored string only while it is under 15 seconds old. The lock L guards latest, latestAt and the
 * pids reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class GpuMeter
{
    private const uint PDH_FMT_DOUBLE = 512u;
    /// <summary>
    /// Status returned by the size query when the buffer is too small; here that is expected,
    /// because the first call passes no buffer.
    /// </summary>
    private const uint PDH_MORE_DATA = 2147485650u;

    public static volatile bool Want;
    private static string latest;
    private static long latestAt;
    private static Thread th;
    private static readonly object L = new object();
    private static HashSet<int> pids = new HashSet<int>();
    /// <summary>
    /// Splits instance names of the form pid_…_luid_…_phys_…_eng_…_engtype_… into process id,
    /// adapter, physical index, engine index and engine type.
    /// </summary>
    private static readonly Regex Rx = new Regex("pid_(\\d+)_luid_(\\S+?)_phys_(\\d+)_eng_(\\d+)_engtype_(.+)$", RegexOptions.Compiled);

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string source, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounter", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArray", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr buffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>
    /// One entry of the formatted-counter array: a pointer to the instance name, the value's
    /// status, and the double value, which default sequential layout aligns to 8 bytes.
    /// </summary>
    private struct Item
    {
        public IntPtr name;
        public uint status;
        public double value;
    }

    private static string Fd(double x)
    {
        return x.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps an engine type to 1 for 3D, 2 for encode, 3 for decode and 0 for anything else,
    /// ignoring case: "VideoEncode" gives 2 and "Copy" gives 0.
    /// </summary>
    private static int Kind(string type)
    {
        if (string.IsNullOrEmpty(type))
            return 0;
        string t = type.ToLowerInvariant();
        if (t == "3d" || t.StartsWith("3d_") || t.StartsWith("3d "))
            return 1;
        if (t.Contains("encode") || t.Contains("venc"))
            return 2;
        if (t.Contains("decode") || t.Contains("vdec"))
            return 3;
        return 0;
    }

    /// <summary>
    /// Builds a new set and swaps the reference, so Measure can keep reading its own snapshot
    /// without holding the lock.
    /// </summary>
    public static void SetPids(IEnumerable<int> p)
    {
        HashSet<int> set = new HashSet<int>(p);
        lock (L)
        {
            pids = set;
        }
    }

    public static void Start()
    {
        if (th != null)
            return;
        th = new Thread(Loop) { IsBackground = true, Name = "gpu-sayac" };
        th.Start();
    }

    public static string Json()
    {
        lock (L)
        {
            // TickCount counts milliseconds; a result older than 15000 ms is treated as stale, for
            // example after Want was turned off or while Measure keeps failing.
            return latest != null && Environment.TickCount - latestAt < 15000L ? latest : null;
        }
    }

    private static void Loop()
    {
        while (true)
        {
            // When nobody wants data, the old result is cleared so a later Json call cannot return
            // figures from before the pause.
            if (!Want)
            {
                lock (L)
                {
                    latest = null;
                }
                Thread.Sleep(500);
                continue;
            }
            try
            {
                Measure();
            }
            catch
            {
                lock (L)
                {
                    latest = null;
                }
                // After a failure, such as a missing counter, the loop waits 3 s plus the usual 1
                // s before retrying.
                Thread.Sleep(3000);
            }
            Thread.Sleep(1000);
        }
    }

    private static void Measure()
    {
        IntPtr query;
        if (PdhOpenQuery(null, IntPtr.Zero, out query) != 0u)
            throw new Exception("pdh");
        try
        {
            IntPtr counter;
            if (PdhAddEnglishCounter(query, "\\GPU Engine(*)\\Utilization Percentage", IntPtr.Zero, out counter) != 0u)
                throw new Exception("gpu sayaci yok");
            // Utilization is a rate counter, so it needs two collections; the one-second gap
            // between them is the sampling window.
            PdhCollectQueryData(query);
            Thread.Sleep(1000);
            PdhCollectQueryData(query);

            uint size = 0u;
            uint count = 0u;
            // The first call passes a null buffer and only reports the needed size in bytes.
            if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE, ref size, out count, IntPtr.Zero) != PDH_MORE_DATA)
                throw new Exception("boyut");

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE, ref size, out count, buffer) != 0u)
                    throw new Exception("okuma");

                HashSet<int> own;
                lock (L)
                {
                    own = pids;
                }

                // When this environment variable equals "1", the first raw entries and every
                // nonzero sample go to gpu-dump.txt, which is overwritten on each pass.
                StringBuilder dump = Environment.GetEnvironmentVariable("CHATKIE_GPU_DEBUG") == "1" ? new StringBuilder() : null;
                Dictionary<string, double> engines = new Dictionary<string, double>();
                Dictionary<string, string> types = new Dictionary<string, string>();
                double own3d = 0d;
                double ownEncode = 0d;
                int itemSize = Marshal.SizeOf(typeof(Item));

                for (int idx = 0; idx < count; idx++)
                {
                    Item item = (Item)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (long)idx * itemSize), typeof(Item));
                    string name = Marshal.PtrToStringUni(item.name);
                    // Status 0 and 1 mark valid and new data; every other entry is skipped.
                    if (name == null || (item.status != 0u && item.status != 1u))
                        continue;

                    if (dump != null && idx < 6)
                        dump.Append("ham[" + idx + "] '" + name + "' durum=" + item.status + " değer=" + Fd(item.value) + "\r\n");

                    Match match = Rx.Match(name);
                    if (!match.Success)
                        continue;

                    // The key leaves out the process id, so each process's share of one engine
                    // lands in the same sum: two processes at 30 and 25 on one 3D engine give 55.
                    string key = match.Groups[2].Value + "_" + match.Groups[3].Value + "_" + match.Groups[4].Value + "_" + match.Groups[5].Value;
                    string engineType = match.Groups[5].Value;
                    double value = item.value;
                    double sum;
                    engines.TryGetValue(key, out sum);
                    engines[key] = sum + value;
                    types[key] = engineType;

                    int pid = int.Parse(match.Groups[1].Value);
                    if (dump != null && value > 0d)
                        dump.Append(name + " = " + Fd(value) + (own.Contains(pid) ? "  [chatkie]" : "") + "\r\n");

                    // Only processes in the SetPids snapshot add to the own totals, summed over
                    // all of their 3D or encode engines.
                    if (own.Contains(pid))
                    {
                        int kind = Kind(engineType);
                        if (kind == 1)
                            own3d += value;
                        else if (kind == 2)
                            ownEncode += value;
                    }
                }

                double max3d = 0d;
                double maxEncode = 0d;
                double maxDecode = 0d;

                if (dump != null)
                {
                    HashSet<string> kinds = new HashSet<string>(types.Values);
                    dump.Append("-- " + count + " örnek; motor türleri: " + string.Join(", ", new List<string>(kinds).ToArray()) + "\r\n");
                    try
                    {
                        File.WriteAllText(Path.Combine(Program.Root, "gpu-dump.txt"), dump.ToString());
                    }
                    catch
                    {
                    }
                }

                foreach (KeyValuePair<string, double> engine in engines)
                {
                    // Per-engine sums can exceed 100, so each one is clamped before the highest
                    // value per kind is taken.
                    double load = Math.Min(100d, engine.Value);
                    int kind = Kind(types[engine.Key]);
                    if (kind == 1)
                        max3d = Math.Max(max3d, load);
                    else if (kind == 2)
                        maxEncode = Math.Max(maxEncode, load);
                    else if (kind == 3)
                        maxDecode = Math.Max(maxDecode, load);
                }

                lock (L)
                {
                    // d3, enc and dec hold the busiest engine of each kind; m3 and me hold the
                    // listed processes' 3D and encode totals, each capped at 100.
                    latest = "{\"d3\":" + Fd(max3d) + ",\"enc\":" + Fd(maxEncode) + ",\"dec\":" + Fd(maxDecode) + ",\"m3\":" + Fd(Math.Min(100d, own3d)) + ",\"me\":" + Fd(Math.Min(100d, ownEncode)) + "}";
                    latestAt = Environment.TickCount;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            PdhCloseQuery(query);
        }
    }
}
