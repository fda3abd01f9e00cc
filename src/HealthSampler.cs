/*
 * Builds a JSON health report of CPU share, private memory and process count per process kind,
 * covering this process and the WebView2 environment's processes. The constructor tracks the
 * current process. ProcessInfosChanged sets dirty, so the next Sample rescans: it opens handles
 * for new pids and closes those no longer reported. CPU share is the difference between successive
 * kernel plus user times, so Sample must be called repeatedly, and its first call only records
 * baselines and returns null. Lower sets gpu, utility and renderer processes to BelowNormal
 * priority and later restores what each had.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;

// Sağlık paneli için küçük araçlar. Hiçbir girdi içeriği, tıklanan yer, yazı ya da
// hafıza dökümü yok — yalnızca "bu uygulama şu anda ne kadar vuruyor".
class HealthSampler
{
    /// <summary>
    /// Sample's lag field subtracts this same 5000 from the measured gap between calls.
    /// </summary>
    public const int Interval = 5000;
    readonly CoreWebView2Environment env;
    /// <summary>
    /// Maps each pid to its open handle, kind, last CPU time and saved priority. An entry and its
    /// handle are dropped only when a rescan no longer sees the pid.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, P> procs = new System.Collections.Generic.Dictionary<int, P>();
    readonly Stopwatch clock = Stopwatch.StartNew();
    bool dirty = true;                  // süreç taraması ağır; süreç listesi değişmedikçe açılmaz
    /// <summary>
    /// lastIdle of -1 means no system-time reading yet. lastAt of 0 means Sample has not run
    /// before.
    /// </summary>
    long lastIdle = -1, lastTotal, lastAt;

    /// <summary>
    /// This order fixes the order of keys in the report. Every value KindOf returns, plus "app", is
    /// listed, so the dictionary lookups in Sample always find their key.
    /// </summary>
    static readonly string[] Kinds = { "app", "browser", "renderer", "gpu", "utility", "other" };

    [DllImport("kernel32")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32")] static extern bool GetProcessTimes(IntPtr h, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32", EntryPoint = "K32GetProcessMemoryInfo")] static extern bool GetProcessMemoryInfo(IntPtr h, out PMC pmc, int cb);

    /// <summary>
    /// Mirrors PROCESS_MEMORY_COUNTERS_EX. The nuint fields track pointer size, so the layout
    /// matches in both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PMC
    {
        public int cb, PageFaultCount;
        public nuint PeakWorkingSetSize, WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage;
        public nuint PagefileUsage, PeakPagefileUsage;
        public nuint PrivateUsage;
    }

    class P
    {
        public IntPtr h;
        public string kind;
        public long cpu = -1;                                     // 100 ns, bir önceki örnek
        public System.Diagnostics.ProcessPriorityClass? prio;      // indirmeden önceki öncelik
    }

    public HealthSampler(CoreWebView2Environment env)
    {
        this.env = env;
        // If subscribing throws, dirty is only true at start, so the process list is scanned just
        // once.
        try { env.ProcessInfosChanged += (s, e) => { dirty = true; }; }
        catch { }
        Track(Process.GetCurrentProcess().Id, "app");
    }

    // Yalnız gpu, utility ve renderer süreçlerine dokunur; geri alınca eski öncelik yerine konur.
    public void Lower(bool on)
    {
        foreach (var e in new List<KeyValuePair<int, P>>(procs))
        {
            var k = e.Value.kind;
            // App, browser and other processes keep their priority.
            if (k != "gpu" && k != "utility" && k != "renderer") continue;
            try
            {
                // GetProcessById throws once a process has exited. The catch lets the loop go on,
                // and any saved prio stays in place.
                using (var pr = System.Diagnostics.Process.GetProcessById(e.Key))
                {
                    if (on)
                    {
                        // The original is saved only on the first lowering. A second Lower(true)
                        // therefore cannot overwrite it with BelowNormal.
                        if (e.Value.prio == null) e.Value.prio = pr.PriorityClass;
                        pr.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
                    }
                    else if (e.Value.prio != null)
                    {
                        pr.PriorityClass = e.Value.prio.Value;
                        e.Value.prio = null;
                    }
                }
            }
            catch { }
        }
    }

    void Track(int pid, string kind)
    {
        P p;
        if (procs.TryGetValue(pid, out p)) { p.kind = kind; return; }  // çocuk süreçler tür değiştirebiliyor
        var h = OpenProcess(0x1000, false, pid);                       // QUERY_LIMITED_INFORMATION; 128 sekmede yüzlerce açılabiliyor
        // A process that cannot be opened is skipped. The next rescan tries it again.
        if (h == IntPtr.Zero) return;
        procs[pid] = new P { h = h, kind = kind };
    }

    static string KindOf(CoreWebView2ProcessKind k)
    {
        switch (k)
        {
            case CoreWebView2ProcessKind.Browser: return "browser";
            case CoreWebView2ProcessKind.Renderer: return "renderer";
            case CoreWebView2ProcessKind.Gpu: return "gpu";
            case CoreWebView2ProcessKind.Utility: return "utility";
            default: return "other";    // crashpad, uzantı vb. — çok değil
        }
    }

    /// <summary>
    /// Formats with at most one decimal and always a '.' separator, as JSON needs: 12.34 gives
    /// "12.3" and 3.0 gives "3".
    /// </summary>
    static string F(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

    // Bir dize döndürür; henüz bir önceki örnek yoksa (CPU oranı çıkmadı) null — o tur rapor atlanır.
    public string Sample()
    {
        var now = clock.ElapsedTicks;
        var nms = clock.ElapsedMilliseconds;
        // Milliseconds since the previous call, or 0 on the first call.
        long within = lastAt == 0 ? 0 : nms - lastAt;
        lastAt = nms;

        if (dirty)
        {
            dirty = false;
            try
            {
                var seen = new System.Collections.Generic.HashSet<int>();
                // The current process is always marked as seen, so its handle is never closed by
                // the stale sweep.
                seen.Add(Process.GetCurrentProcess().Id);
                foreach (var info in env.GetProcessInfos())
                {
                    seen.Add(info.ProcessId);
                    Track(info.ProcessId, KindOf(info.Kind));
                }
                // The keys are copied because stale entries are removed from procs inside the
                // loop.
                foreach (var stale in new List<int>(procs.Keys))
                    if (!seen.Contains(stale)) { CloseHandle(procs[stale].h); procs.Remove(stale); }
            }
            catch { }
        }

        int n = Environment.ProcessorCount;
        // Sabit sayıda ayrı karta dağıt; bilinmeyen bir WebView2 süreç türü
        // gelirse "other"a katılır.
        var cpu = new System.Collections.Generic.Dictionary<string, double>();
        var mem = new System.Collections.Generic.Dictionary<string, double>();
        var cnt = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var k in Kinds) { cpu[k] = 0; mem[k] = 0; cnt[k] = 0; }
        foreach (var p in procs.Values)
        {
            long k, u;
            if (GetProcessTimes(p.h, out _, out _, out k, out u))
            {
                long t = k + u;
                // Times are in 100 ns units. Dividing by 10,000 gives ms, then by within gives the
                // share of one core, then by n the share of all cores, then times 100 a percent.
                // For example, 2,000,000 units is 200 ms, and over 5000 ms on 4 cores that is
                // 200/5000/4*100 = 1%.
                if (p.cpu >= 0 && within > 0) cpu[p.kind] += (t - p.cpu) / 10_000.0 / within / n * 100;
                p.cpu = t;
            }
            var m = new PMC { cb = Marshal.SizeOf(typeof(PMC)) };
            // PrivateUsage is in bytes, and dividing by 1048576 gives MiB.
            if (GetProcessMemoryInfo(p.h, out m, m.cb)) mem[p.kind] += (ulong)m.PrivateUsage / 1048576.0;
            // A process is counted even if both the time and memory calls failed.
            cnt[p.kind]++;
        }
        // GpuMeter is handed every tracked pid on each sample.
        GpuMeter.SetPids(procs.Keys);

        long ti, lk, lu;
        double sys = -1;
        if (GetSystemTimes(out ti, out lk, out lu))
        {
            long total = lk + lu;
            // GetSystemTimes counts idle time inside kernel time, so busy is 1 minus idle over
            // total. For example, an idle delta of 300 against a total delta of 400 gives 25%. sys
            // stays -1 until a second reading and is clamped to 0 in the output.
            if (lastIdle >= 0 && total > lastTotal) sys = 100.0 * (1 - (double)(ti - lastIdle) / (total - lastTotal));
            lastIdle = ti; lastTotal = total;
        }
        // The return happens after the CPU baselines and system times are stored, so the next call
        // can report real deltas.
        if (within <= 0) return null;

        // lag is how far the gap exceeded 5000 ms: a gap of 5300 reports 300, and shorter gaps
        // report 0.
        var sb = new StringBuilder("{\"t\":\"health\",\"sid\":\"" + Health.Sid + "\",\"n\":" + n + ",\"sys\":" + F(Math.Max(0, sys))
            + ",\"lag\":" + Math.Max(0, within - 5000) + ",\"p\":{");
        bool first = true;
        foreach (var k in Kinds)
        {
            // Kinds with no processes are left out of the "p" object.
            if (cnt[k] == 0) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append("\"" + k + "\":[" + F(cpu[k]) + "," + F(mem[k]) + "," + cnt[k] + "]");
        }
        double ms = (clock.ElapsedTicks - now) * 1000.0 / Stopwatch.Frequency;  // örneklemenin kendi süresi
        // GpuMeter.Json runs after ms is taken, so its time is not part of the reported sampling
        // cost.
        var gpu = GpuMeter.Json();
        sb.Append("}");
        if (gpu != null) sb.Append(",\"gpu\":" + gpu);
        sb.Append(",\"ms\":" + ms.ToString("0.###", CultureInfo.InvariantCulture) + "}");
        return sb.ToString();
    }
}
