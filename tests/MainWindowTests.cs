/*
 * Starts the program as it runs from the build folder and checks each feature through the JSON
 * lines it posts, the files it leaves in the data folder, and what appears on the X screen. Each
 * test waits for hello before sending page messages, because messages sent earlier are not
 * checked, and ends with Quit so the program's closing steps run. Several tests start two or three
 * runs in one Temp to check what one run hands to the next: saved data, light mode, the GPU
 * switch, crash reports. Windows of other programs are stood in for by xmessage, and screen pixels
 * are read with ImageMagick's import.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class MainWindowTests
{
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port; the listener is stopped so the program or a
    /// test server can bind that number.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void Starts_serves_the_page_address_says_hello_and_logs_the_start()
    {
        using (var t = new Temp())
        using (var a = new App(t))
        {
            // The first output line the test waits for reports the page navigation.
            a.Wait("# navigate https://chatkie.local/ 404");
            // A run from the build folder is not an install, so hello reports installed false.
            Assert.Contains("\"installed\":false", a.Wait("{\"t\":\"hello\",\"ver\":\"1.0.0\""));
            // The log file records the opening with the version, the health file gets a start
            // record, and the closing line is written only by a clean quit.
            Assert.Contains("açılış 1.0.0", File.ReadAllText(Path.Combine(t.Data, "gunluk.txt")));
            Assert.Contains("\"type\":\"start\"", File.ReadAllText(Path.Combine(t.Data, "saglik.jsonl")));
            a.Quit();
            Assert.Contains("kapanış", File.ReadAllText(Path.Combine(t.Data, "gunluk.txt")));
        }
    }

    [Fact]
    public void Save_seals_the_private_part_keeps_a_backup_and_hands_it_back_next_start()
    {
        using (var t = new Temp())
        {
            string data = Path.Combine(t.Data, "data.json");
            using (var a = new App(t))
            {
                a.Wait("\"t\":\"hello\"");
                // A pipe inside the JSON shows that only the first pipe separates the command from
                // its payload.
                a.Send("save|{\"code\":\"K1\",\"priv\":{\"k\":\"s3cr3t\"},\"note\":\"a|b\"}");
                Assert.True(App.Until(() => File.Exists(data)));
                // The second save turns the first file into the .bak, so the backup holds K1's
                // note.
                a.Send("save|{\"code\":\"K2\",\"priv\":{\"k\":\"s3cr3t\"}}");
                Assert.True(App.Until(() => File.Exists(data + ".bak")));
                // A JSON array instead of an object is not saved: the file read after quitting
                // still holds K2.
                a.Send("save|[1]");
                a.Quit();
            }
            string saved = File.ReadAllText(data);
            Assert.Contains("\"code\":\"K2\"", saved);
            // The private object is written as one sealed string with a dpapi1: prefix, and its
            // plain text never reaches the file.
            Assert.Contains("\"priv\":\"dpapi1:", saved);
            Assert.DoesNotContain("s3cr3t", saved);
            Assert.Contains("\"note\":\"a|b\"", File.ReadAllText(data + ".bak"));
            using (var a = new App(t))
            {
                // The next start puts the unsealed private part into the page script it emits.
                Assert.Contains("s3cr3t", a.Wait("# script "));
                a.Quit();
            }
        }
    }

    [Fact]
    public void An_invite_link_follows_hello_and_a_malformed_one_is_dropped()
    {
        using (var t = new Temp())
        {
            // A link with the accepted scheme reaches the page right after hello; the same path
            // with another scheme is dropped without a link message.
            using (var a = new App(t, new[] { "--link", "chatkie://oda/abc" }))
            {
                a.Wait("\"t\":\"hello\"");
                a.Wait("{\"t\":\"link\",\"link\":\"chatkie://oda/abc\"}");
                a.Quit();
            }
            using (var a = new App(t, new[] { "--link", "lordanex://oda/abc" }))
            {
                a.Wait("\"t\":\"hello\"");
                a.Quit();
                Assert.DoesNotContain("\"t\":\"link\"", a.All);
            }
        }
    }

    [Fact]
    public void Bot_channel_needs_the_token_and_streams_broadcasts_to_event_clients()
    {
        int port = FreePort();
        // Without this, HttpWebRequest would hold the POST body back for a 100-continue answer
        // before sending it.
        ServicePointManager.Expect100Continue = false;
        using (var t = new Temp())
        using (var a = new App(t, env: new[] { "TALKIE_BOT_PORT", port.ToString() }))
        {
            a.Wait("\"t\":\"hello\"");
            string token = File.ReadAllText(Path.Combine(t.Data, "bot-token.txt"));
            var post = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/send");
            post.Method = "POST";
            using (var s = post.GetRequestStream()) s.Write(new byte[] { 0x7B, 0x7D }, 0, 2);
            // A POST without the token header is refused with 403 Forbidden.
            var refused = Assert.Throws<WebException>(() => post.GetResponse());
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);

            using (var wc = new WebClient())
            {
                wc.Headers["X-Talkie-Token"] = token;
                wc.UploadString("http://127.0.0.1:" + port + "/send", "{\"text\":\"selam\"}");
            }
            // With the token, the request body reaches the page as a string field, so its quotes
            // arrive escaped.
            a.Wait("{\"t\":\"bot\",\"raw\":\"{\\\"text\\\":\\\"selam\\\"}\"}");

            // The events stream is read over a raw socket, so the test can read its lines one by
            // one while the program still holds it open.
            using (var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 })
            {
                var s = c.GetStream();
                byte[] req = Encoding.ASCII.GetBytes("GET /events HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nX-Talkie-Token: " + token + "\r\n\r\n");
                s.Write(req, 0, req.Length);
                var r = new StreamReader(s, Encoding.UTF8);
                // Everything up to the stream's comment line, headers included, is skipped.
                while (r.ReadLine() != ": baglandi") { }
                Thread.Sleep(500);  // the subscriber joins the list just after that line
                a.Send("bot|{\"text\":\"merhaba|dünya\"}");
                string line;
                // Blank lines between events are skipped; the first line with content must be the
                // broadcast, with its pipe and non-ASCII text unchanged.
                while ((line = r.ReadLine()) == "") { }
                Assert.Equal("data: {\"text\":\"merhaba|dünya\"}", line);
            }
            a.Quit();
        }
    }

    [Fact]
    public void Sharing_lists_this_screen_picks_it_and_frames_it_with_the_glow()
    {
        using (var t = new Temp())
        using (var a = new App(t))
        {
            a.Wait("\"t\":\"hello\"");
            int[] size = App.ScreenSize();
            a.Send("cap-list");
            // This display has no other windows and one primary screen; its size must equal what
            // xwininfo reports, and it comes with a JPEG thumbnail.
            a.Wait("{\"t\":\"cap-list\",\"wins\":[],\"screens\":[{\"i\":0,\"primary\":true,\"w\":" + size[0] + ",\"h\":" + size[1], "\"thumb\":\"data:image/jpeg;base64,/9j/");
            a.Send("cap-pick|screen|0");
            a.Wait("{\"t\":\"cap-pick\",\"ok\":true}");
            a.Send("glow|0");
            // The glow is checked at the middle of the screen's left edge, for example y = 540 on
            // a screen 1080 pixels high, and it must go away after cap-stop.
            Assert.True(App.Until(() => App.Pixel(0, size[1] / 2) == "#3B6CF6"), "no glow at the screen's edge");
            a.Send("cap-stop");
            Assert.True(App.Until(() => App.Pixel(0, size[1] / 2) != "#3B6CF6"), "glow stayed");
            // Audio capture of pid 0 fails with ok false.
            a.Send("aud|0");
            a.Wait("{\"t\":\"aud-state\",\"ok\":false}");
            // A pid that the last listing did not show starts no capture: no second aud-state before the game's reply.
            a.Send("aud|1");
            // The game reply marks the point after which any stray aud-state would already have
            // arrived.
            a.Send("game");
            a.Wait("{\"t\":\"game\",\"name\":null,\"pid\":0}");
            // Exactly one aud-state line in all output proves that aud|1 answered nothing.
            Assert.Single(a.All.Split('\n'), l => l.Contains("aud-state"));
            a.Quit();
        }
    }

    // Another program's windows are X windows here: xmessage stands for the window to share and the game.
    static Process Xmessage(string title, string geometry, out string window)
    {
        // Polls the visible window by its exact title, so each call must use a title no other
        // window has.
        var p = Process.Start(new ProcessStartInfo("xmessage", "-title " + title + " -geometry " + geometry + " " + title) { UseShellExecute = false });
        string w = null;
        Assert.True(App.Until(() => (w = App.VisibleWindow(title)).Length > 0), "no xmessage");
        window = w;
        return p;
    }

    /// <summary>
    /// Reads a window's current title, used to see the marks the program writes into other windows'
    /// titles.
    /// </summary>
    static string Title(string window) { return App.Tool("xdotool", "getwindowname " + window).Trim(); }

    [Fact]
    public void Window_share_lists_another_program_marks_its_title_and_opens_it_as_a_game()
    {
        string h, o;
        using (var t = new Temp())
        using (var x = Xmessage("xmessage", "400x200+10+10", out h))
        using (var other = Xmessage("ekran-kaydi", "300x200+500+10", out o))
        using (var a = new App(t))
            try
            {
                a.Wait("\"t\":\"hello\"");
                a.Send("cap-list");
                string list = a.Wait("{\"t\":\"cap-list\"");
                // The listed entry carries the window handle as a string, the title and program
                // name, the process id, and not minimised and not full screen.
                Assert.Contains("{\"h\":\"" + h + "\",\"title\":\"xmessage\",\"app\":\"xmessage\",\"min\":false,\"pid\":" + x.Id + ",\"full\":false,", list);
                // The program's own window is never offered for sharing.
                Assert.DoesNotContain("\"title\":\"Chatkie\"", list);
                // The chosen window gets the mark; another window's mark is neutralised, until cap-stop.
                a.Send("cap-pick|win|" + h);
                a.Wait("{\"t\":\"cap-pick\",\"ok\":true}");
                Assert.Equal("xmessage (ekran)", Title(h));
                // The other window's expected title differs from the one it was created with: its
                // first letter is a look-alike character.
                Assert.Equal("еkran-kaydi", Title(o));
                a.Send("cap-stop");
                Assert.True(App.Until(() => Title(h) == "xmessage"), "title not restored");
                // After cap-stop both titles are back to exactly what they were.
                Assert.Equal("ekran-kaydi", Title(o));
                // Only a window that fills the screen opens as a game; an unknown handle is refused.
                foreach (string w in new[] { "12345", h })
                {
                    // A made-up handle and the 400 by 200 window are both refused.
                    a.Send("cap-open|" + w);
                    a.Wait(10000, "{\"t\":\"cap-open\",\"ok\":false}");
                }
                int[] size = App.ScreenSize();
                // Only after the window is moved to 0,0 and given the screen's full size does
                // cap-open accept it.
                App.Tool("xdotool", "windowmove " + h + " 0 0 windowsize " + h + " " + size[0] + " " + size[1]);
                a.Send("cap-open|" + h);
                a.Wait(10000, "{\"t\":\"cap-open\",\"ok\":true}");
                a.Send("game");
                // The opened window's program becomes the game, reported by name and pid.
                a.Wait("{\"t\":\"game\",\"name\":\"xmessage\",\"pid\":" + x.Id + "}");
                a.Quit();
            }
            finally { x.Kill(); other.Kill(); }
    }

    [Fact]
    public void Health_is_sampled_from_proc_recorded_read_back_and_exported()
    {
        using (var t = new Temp())
        using (var a = new App(t))
        {
            a.Wait("\"t\":\"hello\"");
            // The GPU meter reads the GPU Engine counter, which has no instances here: every engine is idle.
            a.Send("health-panel|1");
            // The health message arrives within 15 seconds and reports every GPU engine as zero.
            a.Wait(3 * 5000, "{\"t\":\"health\",", "\"p\":{\"app\":[", "\"gpu\":{\"d3\":0,\"enc\":0,\"dec\":0,\"m3\":0,\"me\":0}");
            // A valid record is appended and "nope" is not, so the file holds the start record and
            // x: two lines.
            a.Send("health|{\"type\":\"x\",\"v\":1}");
            a.Send("health|nope");
            a.Send("health-tail");
            Assert.Contains("\\\"type\\\":\\\"x\\\",\\\"v\\\":1}", a.Wait("{\"t\":\"health-tail\",\"d\":\""));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(t.Data, "saglik.jsonl")).Length);
            a.Send("export|özet satırı");
            // Splitting the line at quotes gives { t : export , path : and then the path, which is
            // item 7.
            string path = a.Wait("{\"t\":\"export\",\"path\":\"").Split('"')[7];
            // The export file is written into the data folder and holds the summary line and the
            // recorded events.
            Assert.Equal(t.Data, Path.GetDirectoryName(path));
            string report = File.ReadAllText(path);
            Assert.Contains("özet satırı", report);
            Assert.Contains("\"type\":\"x\"", report);
            a.Quit();
        }
    }

    [Fact]
    public void Light_mode_holds_for_the_next_start_and_autostart_leaves_a_copy_that_is_not_installed_alone()
    {
        using (var t = new Temp())
        {
            using (var a = new App(t))
            {
                Assert.Contains("\"light\":false", a.Wait("\"t\":\"hello\""));
                // Both switches are sent before quitting; light mode persists as a marker file in
                // the data folder.
                a.Send("light|1");
                a.Send("autostart|1");
                a.Quit();
            }
            Assert.True(File.Exists(Path.Combine(t.Data, "acik-mod")));
            // On a copy that is not installed, autostart|1 writes nothing to the registry.
            Assert.False(Directory.Exists(t.Path2(".mono", "registry")));
            using (var a = new App(t))
            {
                Assert.Contains("\"light\":true", a.Wait("\"t\":\"hello\""));
                a.Quit();
            }
        }
    }

    [Fact]
    public void The_user_gpu_switch_takes_effect_on_the_next_start_and_back()
    {
        using (var t = new Temp())
        {
            // The GPU switch sent in one run only changes the next start's browser arguments.
            using (var a = new App(t)) { a.Wait("\"t\":\"hello\""); a.Send("gpu|0"); a.Quit(); }
            using (var a = new App(t))
            {
                // autoOff false shows that the user turned it off, not the crash rule.
                Assert.EndsWith("--disable-gpu", a.Wait("# args "));
                Assert.Contains("\"gpuOff\":true,\"autoOff\":false", a.Wait("\"t\":\"hello\""));
                a.Send("gpu|1");
                a.Quit();
            }
            // The log's opening line notes that hardware acceleration is off.
            Assert.Contains(File.ReadAllLines(Path.Combine(t.Data, "gunluk.txt")), l => l.Contains("açılış") && l.EndsWith(" · donanım hızlandırma kapalı"));
            using (var a = new App(t))
            {
                // With the switch back on, the arguments line holds only the capture-source flag.
                Assert.Equal("# args --auto-select-desktop-capture-source=ekran", a.Wait("# args "));
                Assert.Contains("\"gpuOff\":false", a.Wait("\"t\":\"hello\""));
                a.Quit();
            }
        }
    }

    [Fact]
    public void Gpu_process_crashing_twice_puts_the_next_start_in_safe_mode()
    {
        using (var t = new Temp())
        {
            using (var a = new App(t))
            {
                a.Wait("\"t\":\"hello\"");
                // Each such line is recorded as a process-failed health record for the GPU
                // process, as the count of two checks.
                a.Send("!GpuProcessExited");
                a.Send("!GpuProcessExited");
                a.Quit();
            }
            // The crash counter file must hold exactly what the two failures left.
            Assert.Equal("1||1", File.ReadAllText(Path.Combine(t.Data, "gpu-sorun")));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(t.Data, "saglik.jsonl")).Count(l => l.Contains("\"type\":\"process-failed\",\"kind\":\"GpuProcessExited\"")));
            using (var a = new App(t))
            {
                Assert.EndsWith("--disable-gpu", a.Wait("# args "));
                // The next start turns the GPU off by itself, which autoOff true tells apart from
                // the user's switch.
                Assert.Contains("\"gpuOff\":true,\"autoOff\":true", a.Wait("\"t\":\"hello\""));
                a.Quit();
            }
        }
    }

    [Fact]
    public void Update_check_rejects_an_unsigned_notice_and_fails_without_any()
    {
        int port = FreePort();
        // A local server hands out one notice under /good/ and 404 for anything else.
        var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        new Thread(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext c;
                try { c = server.GetContext(); } catch { return; }
                // /good/ has a notice whose signature is not the maker's; /none/ has neither notice.
                byte[] body = Encoding.UTF8.GetBytes("version=9.0.0\nsha256=" + new string('a', 64) + "\nsize=10\nsig=AAAA\n");
                if (c.Request.Url.AbsolutePath == "/good/chatkie.txt") c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        try
        {
            foreach (var dir in new[] { "good", "none" })
                using (var t = new Temp())
                using (var a = new App(t, env: new[] { "TALKIE_UPDATE_URL", "http://127.0.0.1:" + port + "/" + dir }))
                {
                    a.Wait("\"t\":\"hello\"");
                    a.Send("update");
                    // A notice with a wrong signature counts as no update, while a missing notice
                    // is a failed check.
                    a.Wait("{\"t\":\"update\",\"state\":\"" + (dir == "good" ? "none" : "fail") + "\"}");
                    a.Quit();
                    // Neither case may leave a downloaded update next to the build.
                    Assert.False(File.Exists(Path.Combine(App.Bin, "Chatkie.exe.new")));
                }
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Google_sign_in_refuses_malformed_settings()
    {
        using (var t = new Temp())
        using (var a = new App(t))
        {
            a.Wait("\"t\":\"hello\"");
            // A malformed Google settings message is answered with the error code ayar.
            a.Send("google|bad|x");
            a.Wait("{\"t\":\"google\",\"err\":\"ayar\"}");
            a.Quit();
        }
    }

    [Fact]
    public void Tray_start_opens_no_window()
    {
        using (var t = new Temp())
        {
            // Both runs share one data folder; a tray start must show no window within 3 seconds,
            // a normal start one within 15.
            foreach (bool tray in new[] { true, false })
                using (var a = new App(t, tray ? new[] { "--tray" } : null))
                {
                    a.Wait("\"t\":\"hello\"");
                    bool shown = App.Until(() => App.VisibleWindow("Chatkie").Length > 0, tray ? 3000 : 15000);
                    Assert.Equal(!tray, shown);
                    a.Quit();
                }
        }
    }

    [Fact]
    public void Notify_shows_a_card_at_the_bottom_right_that_closes_itself()
    {
        using (var t = new Temp())
        using (var a = new App(t))
        {
            a.Wait("\"t\":\"hello\"");
            int[] s = App.ScreenSize();
            a.Send("notify|Deniz|Merhaba|nasılsın");
            // The card's accent bar: 16 px in from the working area's corner, 340 px wide.
            Assert.True(App.Until(() => App.Pixel(s[0] - 16 - 340 + 1, s[1] - 16 - 20) == "#3B6CF6"), "no card");
            // The card must close by itself within 10 seconds.
            Assert.True(App.Until(() => App.Pixel(s[0] - 16 - 340 + 1, s[1] - 16 - 20) != "#3B6CF6", 10000), "card stayed");
            a.Quit();
        }
    }

    [Fact]
    public void A_killed_run_is_reported_by_the_next_start()
    {
        using (var t = new Temp())
        {
            // Killing the process skips the closing log line, so the log's last line is the last
            // one the run wrote.
            using (var a = new App(t)) { a.Wait("\"t\":\"hello\""); a.P.Kill(); a.P.WaitForExit(); }
            // The next start quotes this line in its report.
            string last = File.ReadAllLines(Path.Combine(t.Data, "gunluk.txt")).Last();
            using (var a = new App(t))
            {
                // Hello tells the page that the previous session crashed.
                Assert.Contains("\"crashed\":true", a.Wait("\"t\":\"hello\""));
                a.Quit();
            }
            // The report is the second line of the log, after the new opening line.
            Assert.EndsWith("ÖNCEKİ OTURUM DÜZGÜN KAPANMADI, son kayıt: " + last, File.ReadAllLines(Path.Combine(t.Data, "gunluk.txt"))[1]);
        }
    }
}
