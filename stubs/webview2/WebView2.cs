// Stand-in for this machine (Linux): the WebView2 browser is Windows'. These are only the members of
// Microsoft.Web.WebView2.Core and .WinForms that MainForm and HealthSampler use, in the same
// namespaces and with the same signatures; Chatkie.csproj compiles them into the exe when it does not
// build for Windows. No browser runs: Navigate asks the WebResourceRequested handler and prints
// "# navigate <url> <status> <content type> <bytes>" before NavigationCompleted; the browser arguments
// and the document-created scripts are printed as "# ..." lines; PostWebMessageAsJson prints the JSON
// on its own line. Each line read from standard input is raised as a string WebMessageReceived on the
// UI thread, except "!<CoreWebView2ProcessFailedKind>", which raises ProcessFailed of that kind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessKind { Browser, Renderer, Utility, SpareRenderer, Gpu, PpapiPlugin, PpapiBroker }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
        UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited,
        PpapiBrokerProcessExited, UnknownProcessExited
    }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2ProcessInfo
    {
        /// <summary>
        /// Both properties stay at their defaults (0 and Browser) in this stub.
        /// </summary>
        public int ProcessId { get; }
        public CoreWebView2ProcessKind Kind { get; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored and nothing is written to disk, unlike WebView2, which
        /// keeps its profile in the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            Stdout.Line("# args " + (options == null ? "" : options.AdditionalBrowserArguments));
            return Task.FromResult(new CoreWebView2Environment());
        }

        // No browser process starts here, so the list never changes.
#pragma warning disable 67
        public event EventHandler<object> ProcessInfosChanged;
#pragma warning restore 67

        /// <summary>
        /// Always empty here, where WebView2 lists its running browser processes.
        /// </summary>
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() { return new CoreWebView2ProcessInfo[0]; }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, headers = Headers ?? "" };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal string headers;
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }

        internal string ContentType
        {
            get
            {
                foreach (string h in headers.Split('\n'))
                    if (h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)) return h.Substring(13).Trim().Replace(" ", "");
                return "-";
            }
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// Always returns the text; WebView2 throws ArgumentException for a message not posted as a
        /// string, so MainForm's catch never runs against this stub.
        /// </summary>
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly SynchronizationContext ui;
        readonly List<string> filters = new List<string>();

        internal CoreWebView2(SynchronizationContext ui)
        {
            this.ui = ui;
            new Thread(ReadInput) { IsBackground = true, Name = "sayfa" }.Start();
        }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The resource context is ignored; only the address pattern is kept.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { filters.Add(uri); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Stdout.Line("# script " + javaScript);
            return Task.FromResult(javaScript.GetHashCode().ToString("x"));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Stdout.Line(webMessageAsJson); }

        public void Navigate(string uri)
        {
            // The request handler runs, and NavigationCompleted is queued, before Navigate
            // returns, whereas WebView2's Navigate returns first and requests arrive later.
            var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
            // A filter ending in * matches every address that starts with the part before it.
            if (WebResourceRequested != null && filters.Exists(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*')) : uri == f))
                WebResourceRequested(this, e);
            var r = e.Response;
            long bytes = 0;
            if (r != null && r.Content != null) { var m = new MemoryStream(); r.Content.CopyTo(m); bytes = m.Length; }
            Stdout.Line("# navigate " + uri + " " + (r == null ? "0 - 0" : r.StatusCode + " " + r.ContentType + " " + bytes));
            ui.Post(_ => { var h = NavigationCompleted; if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs()); }, null);
        }

        void ReadInput()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string l = line;
                ui.Post(_ => Raise(l), null);
            }
        }

        void Raise(string line)
        {
            CoreWebView2ProcessFailedKind kind;
            if (line.StartsWith("!") && Enum.TryParse(line.Substring(1), out kind))
            {
                var h = ProcessFailed;
                if (h != null) h(this, new CoreWebView2ProcessFailedEventArgs(kind));
            }
            else
            {
                var h = WebMessageReceived;
                if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(line));
            }
        }
    }

    static class Stdout
    {
        static readonly TextWriter w = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        public static void Line(string s) { lock (w) w.WriteLine(s); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            return Task.FromResult(0);
        }
    }
}
