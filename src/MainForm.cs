/*
 * Hosts the web interface in a WebView2 control and bridges it to native services. The constructor
 * builds the window, tray icon, bot, audio and background updaters, then StartWeb creates the
 * browser environment, attaches handlers and navigates. Serve answers every request under the page
 * address from Web.TryGet; Navigated hides the boot cover and sends a one-time hello; FromPage
 * dispatches the page's pipe-separated commands. Results go back through ToPage, which marshals to
 * the UI thread. A second instance reaches this window through WndProc messages, and OnFormClosed
 * stops what the constructor started.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Ana pencere: arayüz WebView2'deki sayfa (https://chatkie.local/). Sayfa yerel hizmetleri "ad|arg|arg"
// mesajlarıyla çağırır; yanıtlar ve olaylar sayfaya JSON olarak gider.
class MainForm : Form
{
    const string Page = "https://chatkie.local/";
    readonly WebView2 web = new WebView2();
    readonly BootCover cover = new BootCover();
    readonly NotifyIcon tray = new NotifyIcon();
    readonly BotApi bot;
    readonly AppAudio audio;
    /// <summary>
    /// Index 0 is the executable path, so the "&gt; 0" flag tests only match real arguments.
    /// </summary>
    readonly string[] args = Environment.GetCommandLineArgs();
    bool hidden;        // --tray: ilk gösterimde pencere açılmaz, yalnız tepsi simgesi kalır
    bool navigated;     // hello yalnız ilk NavigationCompleted'da gider
    CoreWebView2Environment env;
    HealthSampler sampler;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread, where sampler and ToPage are used directly.
    /// </summary>
    System.Windows.Forms.Timer sampling;
    /// <summary>
    /// Created on the first in-range glow request and then reused; it stays null if no frame is
    /// ever shown.
    /// </summary>
    GlowFrame glow;

    public MainForm()
    {
        float k = Dpi.Sys;
        Text = "Chatkie";
        BackColor = Color.FromArgb(17, 18, 20);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Dpi.S(k, 1120), Dpi.S(k, 720));
        MinimumSize = new Size(Dpi.S(k, 720), Dpi.S(k, 480));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // IndexOf gives -1 when the flag is absent, and 0 would be the executable path itself.
        hidden = Array.IndexOf(args, "--tray") > 0;

        web.Dock = DockStyle.Fill;
        cover.Dock = DockStyle.Fill;
        Controls.Add(web);
        Controls.Add(cover);
        // Sayfa ilk kez yüklenene kadar açılış kapağı WebView2'nin üstünde durur.
        cover.BringToFront();

        // Reuses the icon read above; if extraction failed, the tray gets the form's default icon.
        tray.Icon = Icon;
        tray.Text = "Chatkie";
        tray.MouseClick += (s, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowMe();
            else if (e.Button == MouseButtons.Right) new TrayMenu(ShowMe, Close).ShowAt(Cursor.Position);
        };
        tray.Visible = true;

        bot = new BotApi(this);
        bot.Start();
        // AppAudio is handed ToPage, so whatever it reports reaches the page through the same
        // thread-marshalling path.
        audio = new AppAudio(ToPage);
        GpuMeter.Start();
        Updater.StartBackground();
        // info.Text is escaped by BotApi.JsonStr before it is spliced into the JSON.
        Updater.Ready += info => ToPage("{\"t\":\"update\",\"state\":\"ready\",\"ver\":" + BotApi.JsonStr(info.Text) + "}");
        // StartWeb is async void: the constructor returns at its first await, and StartWeb catches
        // its own exceptions.
        StartWeb();
    }

    async void StartWeb()
    {
        try
        {
            // CapSources.Pick'in başlığa koyduğu işaret, tarayıcının paylaşılacak pencereyi kendiliğinden seçmesini sağlar.
            string browserArgs = "--auto-select-desktop-capture-source=" + CapSources.Mark + (Hardware.GpuOff ? " --disable-gpu" : "");
            // A null browser folder selects the installed WebView2 runtime; the profile lives
            // under Program.Root.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "WebView2"), new CoreWebView2EnvironmentOptions(browserArgs));
            await web.EnsureCoreWebView2Async(env);
            CoreWebView2 core = web.CoreWebView2;
            string data = Store.Script();
            // Registered before Navigate, so the script is in place when the first document is
            // created; skipped when Store.Script returns null.
            if (data != null) await core.AddScriptToExecuteOnDocumentCreatedAsync(data);
            // The trailing * routes every address under the page to Serve.
            core.AddWebResourceRequestedFilter(Page + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Serve;
            core.WebMessageReceived += FromPage;
            core.ProcessFailed += Failed;
            core.NavigationCompleted += Navigated;
            // The sampler needs the environment, so it can only be built after CreateAsync has
            // finished.
            sampler = new HealthSampler(env);
            sampling = new System.Windows.Forms.Timer { Interval = HealthSampler.Interval };
            // A null sample means there is nothing to send this tick.
            sampling.Tick += (s, e) => { string j = sampler.Sample(); if (j != null) ToPage(j); };
            sampling.Start();
            // Navigate comes last so every handler is attached before the first request and
            // NavigationCompleted arrive.
            core.Navigate(Page);
        }
        catch (Exception ex)
        {
            // WebView2 çalışma zamanı yoksa ya da açılamazsa pencere açık kalır; neden günlüğe yazılır.
            Diag.Log("WebView2 açılamadı: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // Sayfa dosyaları yalnız gömülü arşivden gelir; bulunamayan her adres 404 alır.
    void Serve(object s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        byte[] body; string type;
        // A found file is wrapped in a MemoryStream with a single "Content-Type: <type>" header;
        // anything else gets a 404 with no body.
        e.Response = Web.TryGet(e.Request.Uri, out body, out type)
            ? env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK", "Content-Type: " + type)
            : env.CreateWebResourceResponse(null, 404, "Not Found", "");
    }

    void Navigated(object s, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Later navigations, such as reloads, neither re-hide the cover nor resend hello or the
        // start link.
        if (navigated) return;
        navigated = true;
        cover.Visible = false;
        // Only ver is a string and is escaped; every other field is a literal true or false from
        // B.
        ToPage("{\"t\":\"hello\",\"ver\":" + BotApi.JsonStr(Updater.CurrentText) + ",\"light\":" + B(Look.Light)
            + ",\"gpuOff\":" + B(Hardware.GpuOff) + ",\"autoOff\":" + B(Hardware.AutoOff) + ",\"crashed\":" + B(Diag.LastCrashed)
            + ",\"installed\":" + B(Installer.IsInstalledCopy) + ",\"noAutostart\":" + B(Array.IndexOf(args, "--setup-noautostart") > 0)
            + ",\"audio\":" + B(AppAudio.Supported) + "}");
        // A link given at start-up is sent right after hello, once the page can receive it.
        if (Program.StartLink != null) ToPage(Link(Program.StartLink));
    }

    void Failed(object s, CoreWebView2ProcessFailedEventArgs e)
    {
        Diag.Log("tarayıcı süreci hatası: " + e.ProcessFailedKind);
        Health.Event("{\"type\":\"process-failed\",\"kind\":\"" + e.ProcessFailedKind + "\"}");
        // Only a GPU process exit reaches Hardware; every other kind is just logged and recorded.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.GpuProcessExited) Hardware.GpuCrashed();
    }

    static string B(bool b) { return b ? "true" : "false"; }
    static string Link(string link) { return "{\"t\":\"link\",\"link\":" + BotApi.JsonStr(link) + "}"; }
    /// <summary>
    /// Invariant parsing with NumberStyles.Integer accepts a sign, so "-1" parses; null or text
    /// fails and returns false.
    /// </summary>
    static bool Num(string s, out long n) { return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n); }

    // Sayfanın mesajı: "ad" ya da "ad|arg|arg". Bölme, mesajın argüman sayısı kadar yapılır;
    // son argüman (JSON, metin) içinde "|" taşıyabilir.
    void FromPage(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string m;
        // WebView2 throws ArgumentException when the page posted a non-string message; such
        // messages are dropped.
        try { m = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
        int bar = m.IndexOf('|');
        // Example: "cap-pick|Notes|1234" gives name "cap-pick", arg "Notes|1234", two[0] "Notes"
        // and arg2 "1234"; a bare "cap-list" gives an empty arg.
        string name = bar < 0 ? m : m.Substring(0, bar), arg = bar < 0 ? "" : m.Substring(bar + 1);
        // With a count of 2, every bar after the first stays inside two[1].
        string[] two = arg.Split(new[] { '|' }, 2);
        string arg2 = two.Length > 1 ? two[1] : null;
        // on is true only when the whole argument is exactly "1"; anything else counts as off.
        bool on = arg == "1";
        long n;
        try
        {
            switch (name)
            {
                case "save": Store.Save(arg); break;
                case "bot": bot.Broadcast(arg); break;
                case "google": GoogleSignIn.Start(two[0], arg2, ToPage); break;
                case "cap-list": OffUi(CapSources.ListJson); break;
                case "cap-pick":
                    // The second argument is a window handle; a reply is sent only when it parses.
                    if (Num(arg2, out n)) ToPage("{\"t\":\"cap-pick\",\"ok\":" + B(CapSources.Pick(two[0], (IntPtr)n)) + "}");
                    break;
                case "cap-open":
                    // The open-and-check runs on the thread pool, and its JSON reply comes back
                    // through OffUi.
                    if (Num(arg, out n)) OffUi(() => "{\"t\":\"cap-open\",\"ok\":" + B(CapSources.OpenAndCheck((IntPtr)n)) + "}");
                    break;
                // -1 is always out of range, so Glow hides the frame.
                case "cap-stop": CapSources.Restore(); Glow(-1); break;
                case "glow": if (Num(arg, out n)) Glow((int)n); break;
                // 0 is accepted without a check; any other number must be a source that CapSources
                // has listed.
                case "aud": if (Num(arg, out n) && (n == 0 || CapSources.Listed((int)n))) audio.Start((int)n); break;
                case "aud-stop": audio.Stop(); break;
                case "game":
                    uint pid;
                    string game = CapSources.ForegroundGame(out pid);
                    // A missing game becomes JSON null, and pid is written as a bare number.
                    ToPage("{\"t\":\"game\",\"name\":" + (game == null ? "null" : BotApi.JsonStr(game)) + ",\"pid\":" + pid + "}");
                    break;
                case "lower": if (sampler != null) sampler.Lower(on); break;
                case "health": Health.FromPage(arg); break;
                case "health-panel": GpuMeter.Want = on; break;
                case "health-tail": ToPage("{\"t\":\"health-tail\",\"d\":" + BotApi.JsonStr(Health.ReadTail(65536)) + "}"); break;
                case "export":
                    string path = Health.Export(arg);
                    ToPage("{\"t\":\"export\",\"path\":" + (path == null ? "null" : BotApi.JsonStr(path)) + "}");
                    break;
                case "light": Look.Light = on; break;
                case "gpu": Hardware.SetGpu(on); break;
                case "autostart": Installer.SetAutostart(on); break;
                case "update": OffUi(() => "{\"t\":\"update\",\"state\":\"" + Updater.CheckNow() + "\"}"); break;
                // The flag is set before Close, so it is already true while the form is closing.
                case "restart": Updater.RestartRequested = true; Close(); break;
                case "folder": Installer.OpenFolder(); break;
                case "uninstall": Installer.StartUninstall(); break;
                // A message without a second part shows an empty body.
                case "notify": new NotifyCard(two[0], arg2 ?? "", ShowMe).Show(); break;
            }
        }
        catch (Exception ex)
        {
            // Any command that throws is logged with its name, and the page gets no reply for it.
            Diag.Log("sayfa mesajı işlenemedi (" + name + "): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // Uzun süren işler arayüz iş parçacığını bekletmez; sonucu sayfaya gider.
    void OffUi(Func<string> work)
    {
        // The work and ToPage both run on a pool thread; ToPage then posts the result to the UI
        // thread.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { ToPage(work()); }
            catch (Exception ex) { Diag.Log("arka plan işi başarısız: " + ex.GetType().Name + ": " + ex.Message); }
        });
    }

    // Paylaşılan ekranın çevresine çerçeve; geçersiz sıra (-1) çerçeveyi gizler.
    void Glow(int i)
    {
        Screen[] all = Screen.AllScreens;
        // Covers both -1 and an index beyond the screens present now; hiding needs no frame if
        // none was ever made.
        if (i < 0 || i >= all.Length) { if (glow != null) glow.Hide(); return; }
        if (glow == null) glow = new GlowFrame();
        glow.Around(all[i].Bounds);
    }

    /// <summary>
    /// Callable from any thread: the JSON is posted on the UI thread, and dropped while there is no
    /// CoreWebView2 yet or once the window is gone.
    /// </summary>
    public void ToPage(string json)
    {
        try
        {
            // BeginInvoke returns without waiting, so worker threads are not blocked on the UI
            // thread.
            if (InvokeRequired) BeginInvoke(new Action<string>(ToPage), json);
            else if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch (InvalidOperationException) { }
    }

    void ShowMe()
    {
        Show();
        // The window is restored from minimised before Activate, so it comes up visible at its
        // normal size.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void SetVisibleCore(bool value)
    {
        // --tray ile açılışta Application.Run'ın ilk gösterimi atlanır; tutamaç yine yaratılır ki
        // ikinci açılışın mesajları ve tepsi simgesi pencereyi bulabilsin.
        if (hidden) { hidden = false; value = false; if (!IsHandleCreated) CreateHandle(); }
        // hidden is cleared on the first call, so every later Show or ShowMe passes value through
        // unchanged.
        base.SetVisibleCore(value);
    }

    protected override void WndProc(ref Message m)
    {
        // Custom messages from Program let another instance show or close this window.
        if (m.Msg == Program.WM_SHOW_ME) { ShowMe(); return; }
        if (m.Msg == Program.WM_QUIT_ME) { Close(); return; }
        if (m.Msg == 0x4A)  // WM_COPYDATA: ikinci açılışın bağlantısı
        {
            var d = (Program.COPYDATA)Marshal.PtrToStructure(m.LParam, typeof(Program.COPYDATA));
            // Only copies tagged with LINK_TAG and carrying data are handled; any other
            // WM_COPYDATA falls through to base.
            if (d.dwData == (IntPtr)Program.LINK_TAG && d.lpData != IntPtr.Zero && d.cbData > 0)
            {
                // cbData bayt sayısıdır ve sondaki boş karakteri de sayar.
                string link = Program.CleanLink(Marshal.PtrToStringUni(d.lpData, d.cbData / 2).TrimEnd('\0'));
                // CleanLink returning null drops the link, but the copy is still answered as
                // handled.
                if (link != null) ToPage(Link(link));
                m.Result = (IntPtr)1;
                return;
            }
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // sampling is still null if StartWeb failed before creating it, and glow is null if no
        // frame was ever shown.
        if (sampling != null) sampling.Stop();
        bot.Stop();
        audio.Stop();
        CapSources.Restore();
        if (glow != null) glow.Close();
        // Disposing the NotifyIcon removes the icon from the notification area.
        tray.Dispose();
        base.OnFormClosed(e);
    }
}
