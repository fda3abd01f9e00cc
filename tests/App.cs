using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests share one X display and its focus: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A temporary HOME (Mono keeps HKCU and the local application data under it) with a data folder.
sealed class Temp : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "chatkie-test-" + Guid.NewGuid().ToString("n"));
    public Temp() { Directory.CreateDirectory(Dir); }
    public string Data { get { return Path.Combine(Dir, "data"); } }
    public string Path2(params string[] parts) { return Path.Combine(new[] { Dir }.Concat(parts).ToArray()); }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

// One run of the built Chatkie.exe under Mono, as the README starts it: page messages go to its standard
// input, what the host posts comes back on its standard output.
sealed class App : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string Bin = Path.Combine(Root, "bin/Debug/net48");
    public static readonly string OldExe = Path.Combine(Root, "tests/bin/old/Chatkie.exe");
    public readonly Process P;
    readonly List<string> lines = new List<string>(), errors = new List<string>();
    int seen;
    bool closed, errorsClosed;

    // env: added to (or, with a null value, removed from) HOME, SOHBETCI_DATA and LD_LIBRARY_PATH.
    public App(Temp t, string[] args = null, string exe = null, params string[] env)
    {
        var si = new ProcessStartInfo("mono", "\"" + (exe ?? Path.Combine(Bin, "Chatkie.exe")) + "\" " + string.Join(" ", args ?? new string[0]))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8
        };
        si.EnvironmentVariables["HOME"] = t.Dir;
        si.EnvironmentVariables["SOHBETCI_DATA"] = t.Data;
        si.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
        for (int i = 0; i < env.Length; i += 2)
            if (env[i + 1] == null) si.EnvironmentVariables.Remove(env[i]); else si.EnvironmentVariables[env[i]] = env[i + 1];
        P = Process.Start(si);
        P.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); else closed = true; Monitor.PulseAll(lines); } };
        P.ErrorDataReceived += (s, e) => { lock (errors) { if (e.Data != null) errors.Add(e.Data); else errorsClosed = true; Monitor.PulseAll(errors); } };
        P.BeginOutputReadLine();
        P.BeginErrorReadLine();
    }

    // What the run printed and its standard error (all of it, once the run has ended), for a failure's message.
    public string Said
    {
        get
        {
            string err;
            lock (errors)
            {
                if (P.HasExited) while (!errorsClosed && Monitor.Wait(errors, 2000)) { }
                err = string.Join("\n", errors);
            }
            return "output:\n" + All + "\nstandard error:\n" + err + (P.HasExited ? "\nexited with " + P.ExitCode : "");
        }
    }

    public void Send(string line)
    {
        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
        P.StandardInput.BaseStream.Write(b, 0, b.Length);
        P.StandardInput.BaseStream.Flush();
    }

    // The next output line, after the last one returned, that contains every part; fails after ms.
    public string Wait(int ms, params string[] parts)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        lock (lines)
            while (true)
            {
                for (int i = seen; i < lines.Count; i++)
                    if (parts.All(lines[i].Contains)) { seen = i + 1; return lines[i]; }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) Assert.Fail("no line with " + string.Join(" + ", parts) + " in " + Said);
                Monitor.Wait(lines, left);
            }
    }

    public string Wait(params string[] parts) { return Wait(20000, parts); }

    // Every output line, now.
    public string All { get { lock (lines) return string.Join("\n", lines); } }

    // Waits until nothing writes to the output any more: this run and the copies that it started.
    public void WaitClosed()
    {
        lock (lines) while (!closed) Assert.True(Monitor.Wait(lines, 20000), "output stayed open");
    }

    // "restart" with the updater off is the page's way to end the program cleanly.
    public void Quit()
    {
        Send("restart");
        Assert.True(P.WaitForExit(15000), "did not exit");
    }

    public void Dispose()
    {
        try { if (!P.HasExited) P.Kill(); P.WaitForExit(5000); } catch { }
    }

    public static string Tool(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
        {
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }

    // The colour of one pixel of the screen, as "#RRGGBB".
    public static string Pixel(int x, int y) { return Regex.Match(Tool("import", "-window root -crop 1x1+" + x + "+" + y + " -depth 8 txt:-"), "#[0-9A-F]{6}").Value; }

    public static int[] ScreenSize()
    {
        string o = Tool("xwininfo", "-root");
        return new[] { int.Parse(Regex.Match(o, @"Width: (\d+)").Groups[1].Value), int.Parse(Regex.Match(o, @"Height: (\d+)").Groups[1].Value) };
    }

    // Polls up to ms for a condition.
    public static bool Until(Func<bool> f, int ms = 15000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(200)) if (f()) return true;
        return f();
    }

    public static string VisibleWindow(string title) { return Tool("xdotool", "search --onlyvisible --name ^" + title + "$").Split('\n')[0].Trim(); }

    // This run's visible window of that title. A slow or busy machine gets a minute, while the run lives;
    // a run that has ended fails at once, with what it printed.
    string WaitWindow(string title)
    {
        string w = null;
        if (!Until(() => (w = VisibleWindow(title)).Length > 0 || P.HasExited, 60000) || w.Length == 0) Assert.Fail("no window " + title + ", " + Said);
        return w;
    }

    // Clicks at x, y inside the visible window of that title.
    public void Click(string title, int x, int y)
    {
        string w = WaitWindow(title);
        var at = Regex.Match(Tool("xdotool", "getwindowgeometry " + w), @"Position: (\d+),(\d+)").Groups;
        Tool("xdotool", "mousemove " + (int.Parse(at[1].Value) + x) + " " + (int.Parse(at[2].Value) + y) + " click 1");
    }

    // Answers the visible window of that title with a key, as a user would, until done() holds (by
    // default: that window is gone). A key that comes while the new window is still being set up is
    // lost, so it is pressed again after a few seconds without effect.
    public void Key(string title, string key, Func<bool> done = null)
    {
        string w = WaitWindow(title);
        done = done ?? (() => VisibleWindow(title) != w);
        for (int i = 0; i < 5 && !done(); i++)
        {
            Tool("xdotool", "windowfocus --sync " + w + " key " + key);
            Until(done, 3000);
        }
        Assert.True(done(), key + " had no effect on " + title);
    }
}
