/*
 * Runs a loopback-only HTTP listener that lets an external bot post chat input and receive chat
 * events as a server-sent stream. Start makes a fresh random token and writes it to bot-token.txt,
 * and an accept thread hands each connection to its own handler thread. Handle checks the Host
 * header, the browser headers and X-Talkie-Token before routing. POST /send forwards the body to
 * the page through MainForm.ToPage, while GET /events leaves the socket open in the sse list.
 * Broadcast queues encoded events for a single sender thread that writes them to every subscriber
 * and drops any stream whose write fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

// Harici bot koprusu: bot POST ile yollar (/send), sohbet SSE ile gelir (/events).
// "SOHBETCI_DATA" ve "TALKIE_BOT_PORT" birlikte set ise port 3737 yerine TALKIE_BOT_PORT olur.
class BotApi
{
    /// <summary>
    /// Evaluated once at type initialization, so changing the environment variables after startup
    /// does not move the port.
    /// </summary>
    static readonly int Port = Environment.GetEnvironmentVariable("SOHBETCI_DATA") != null &&
        Environment.GetEnvironmentVariable("TALKIE_BOT_PORT") != null
        ? int.Parse(Environment.GetEnvironmentVariable("TALKIE_BOT_PORT")) : 3737;
    /// <summary>
    /// Limits handler threads running at once. An SSE subscriber stops counting as soon as Handle
    /// returns, even though its socket stays open.
    /// </summary>
    const int MaxConn = 16;
    readonly MainForm form;
    System.Net.Sockets.TcpListener listener;
    string token;
    int active;
    // SSE: bagli panellere sunucu-gonderimli olay akisi
    readonly List<NetworkStream> sse = new List<NetworkStream>();
    /// <summary>
    /// Shared by Broadcast and SendLoop and guarded by a lock on itself, which is also the Monitor
    /// object used for Wait and Pulse.
    /// </summary>
    readonly Queue<byte[]> outbox = new Queue<byte[]>();
    /// <summary>
    /// Created at most once, under the outbox lock, by the first Broadcast that actually has a
    /// subscriber.
    /// </summary>
    Thread sender;
    // Lokal koruma: ayni makine surecleri (tarayici URL'si dahil) erisemesin diye X-Talkie-Token gerekir
    public BotApi(MainForm f) { form = f; }
    // JSON string kacisi
    public static string JsonStr(string v)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in v)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20 || c == 0x2028 || c == 0x2029) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
    /// <summary>
    /// ORs the XOR of every character pair, so the loop always runs the full length instead of
    /// stopping at the first mismatch. Before Start sets token, every comparison is false.
    /// </summary>
    bool SameToken(string t)
    {
        if (token == null || t.Length != token.Length) return false;
        int d = 0;
        for (int i = 0; i < t.Length; i++) d |= t[i] ^ token[i];
        return d == 0;
    }
    public void Start()
    {
        // Her acilista yeni token (dosyaya da yazilir)
        var tb = new byte[24];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(tb);
        // 24 random bytes give a 48-character lowercase hex string.
        token = BitConverter.ToString(tb).Replace("-", "").ToLowerInvariant();
        // A failed write is ignored and the listener still starts, but bots then cannot read the
        // token from the file.
        try { File.WriteAllText(Path.Combine(Program.Root, "bot-token.txt"), token); } catch {}
        try { listener = new TcpListener(IPAddress.Loopback, Port); listener.Start(); }
        catch { listener = null; return; } // port mesgulse sadece bot kanali olmaz
        var t = new Thread(Accept); t.IsBackground = true; t.Start();
    }
    public void Stop() { try { if (listener != null) listener.Stop(); } catch {} }
    void Accept()
    {
        while (true)
        {
            TcpClient c;
            // AcceptTcpClient throws once Stop closes the listener, which ends this thread.
            try { c = listener.AcceptTcpClient(); } catch { break; }
            // Increments first and then checks. For example, with 16 already active, the 17th
            // connection raises the count to 17, is decremented back and is closed without a
            // response.
            if (Interlocked.Increment(ref active) > MaxConn)
                { Interlocked.Decrement(ref active); try { c.Close(); } catch {} continue; }
            // The decrement sits in finally so the count falls even if Handle throws.
            var t = new Thread(() => { try { Handle(c); } finally { Interlocked.Decrement(ref active); } });
            t.IsBackground = true; t.Start();
        }
    }
    void Handle(TcpClient c)
    {
        var s = c.GetStream();
        try
        {
            // This timeout bounds each blocking read. ReadHead additionally gives up after 5 s of
            // total header time.
            s.ReadTimeout = 5000;
            string head = ReadHead(s);
            if (head == null) { c.Close(); return; }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] req = lines[0].Split(' ');
            int len = 0;
            string tok = null, hostHdr = null; bool browserSourced = false;
            foreach (string h in lines)
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(h.Substring(15).Trim(), out len);
                else if (h.StartsWith("X-Talkie-Token:", StringComparison.OrdinalIgnoreCase)) tok = h.Substring(15).Trim();
                else if (h.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) hostHdr = h.Substring(5).Trim().ToLowerInvariant();
                else if (h.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase) ||
                         h.StartsWith("Sec-Fetch-Site:", StringComparison.OrdinalIgnoreCase)) browserSourced = true;
            // Tarayicidan gelen istekler (Origin/Sec-Fetch-Site basligi) ve DNS rebinding (Host basligi) reddedilir;
            // botlar token basligiyla gonderir, aksi halde 403.
            if (browserSourced || hostHdr != ("127.0.0.1:" + Port) && hostHdr != ("localhost:" + Port)
                || tok == null || !SameToken(tok))
            {
                // Reads and discards up to len bytes, for at most 5 s, before writing the 403, so
                // the request body is not left unread on the socket.
                if (len > 0 && len < 100000) { var junk = new byte[len]; int r0 = 0; var t0 = System.Diagnostics.Stopwatch.StartNew(); while (r0 < len && t0.ElapsedMilliseconds < 5000) { int n0 = s.Read(junk, r0, len - r0); if (n0 <= 0) break; r0 += n0; } }
                Reply(s, "403 Forbidden", "{\"error\":\"X-Talkie-Token gerekli (bot-token.txt); tarayicidan erisilemez\"}");
                c.Close(); return;
            }
            if (req.Length > 1 && req[0] == "GET" && req[1] == "/events")
            {
                // Sunucu-gonderimli olay (SSE): ham soket uzerinden
                Write(s, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-cache\r\nConnection: keep-alive\r\n\r\n: baglandi\n\n");
                // A stalled subscriber makes SendLoop's write throw after 3 s, and it is then
                // removed.
                s.WriteTimeout = 3000;
                // At most 8 subscribers. A ninth has already received the 200 header, then is
                // closed.
                lock (sse) { if (sse.Count >= 8) { c.Close(); return; } sse.Add(s); }
                return; // soket acik kalir; SendLoop yazar, kopan baglanti yazarken dusurulur
            }
            // Content-Length must be between 1 and 99999. Otherwise even POST /send falls through
            // to 404.
            if (req.Length > 1 && req[0] == "POST" && req[1] == "/send" && len > 0 && len < 100000)
            {
                var body = new byte[len]; int r = 0;
                var dl = System.Diagnostics.Stopwatch.StartNew();
                // An early EOF ends the loop with r < len, and only the r bytes received are
                // forwarded.
                while (r < len)
                {
                    // A 10 s overall deadline closes the connection without a reply.
                    if (dl.ElapsedMilliseconds > 10000) { c.Close(); return; }
                    int n = s.Read(body, r, len - r); if (n <= 0) break; r += n;
                }
                // govde ham haliyle sayfaya iletilir
                form.ToPage("{\"t\":\"bot\",\"raw\":" + JsonStr(Encoding.UTF8.GetString(body, 0, r)) + "}");
                Reply(s, "200 OK", "{\"ok\":true}");
            }
            else Reply(s, "404 Not Found", "{\"error\":\"POST /send veya GET /events\"}");
        } catch {}
        // Only the non-SSE paths reach here; /events returned earlier with its socket still open.
        c.Close();
    }
    /// <summary>
    /// Reads one byte at a time and casts each byte to char, until the blank line that ends the
    /// headers. Returns null on EOF, on more than 8192 bytes, or when a byte arrives after the 5 s
    /// deadline. A blocked ReadByte is instead ended by ReadTimeout throwing, which Handle catches.
    /// </summary>
    static string ReadHead(NetworkStream s)
    {
        var sb = new StringBuilder();
        int b;
        var dl = System.Diagnostics.Stopwatch.StartNew();
        while ((b = s.ReadByte()) != -1)
        {
            if (dl.ElapsedMilliseconds > 5000) return null;
            sb.Append((char)b);
            if (sb.Length > 8192) return null;
            if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") return sb.ToString();
        }
        return null;
    }
    static void Write(NetworkStream s, string text)
    {
        byte[] d = Encoding.UTF8.GetBytes(text);
        s.Write(d, 0, d.Length);
        s.Flush();
    }
    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters, and Connection: close matches the caller
    /// closing the socket afterwards.
    /// </summary>
    static void Reply(NetworkStream s, string status, string body)
    {
        byte[] d = Encoding.UTF8.GetBytes(body);
        Write(s, "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + d.Length +
                 "\r\nConnection: close\r\n\r\n");
        s.Write(d, 0, d.Length);
    }
    // Sohbet olayi -> bagli panellere (SSE). Yavas panel cagiraniı bekletmemeli:
    // ayri gonderici thread + sinirli kuyruk
    public void Broadcast(string json)
    {
        // With no subscribers the event is discarded before encoding, so nothing accumulates while
        // no panel is connected.
        lock (sse) { if (sse.Count == 0) return; }
        byte[] d = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
        lock (outbox)
        {
            if (outbox.Count >= 500) return; // kuyruk doluysa olay dusurulur
            outbox.Enqueue(d); Monitor.Pulse(outbox);
            if (sender == null) { sender = new Thread(SendLoop); sender.IsBackground = true; sender.Start(); }
        }
    }
    void SendLoop()
    {
        while (true)
        {
            byte[] d;
            // Waits in a loop until the queue is non-empty; Monitor.Wait releases the lock
            // meanwhile, so Broadcast can enqueue.
            lock (outbox) { while (outbox.Count == 0) Monitor.Wait(outbox); d = outbox.Dequeue(); }
            NetworkStream[] subs;
            // Writes to a snapshot outside the sse lock, so a slow subscriber does not block
            // Handle from adding or rejecting new ones.
            lock (sse) subs = sse.ToArray();
            foreach (NetworkStream ns in subs)
                try { ns.Write(d, 0, d.Length); ns.Flush(); }
                catch { lock (sse) sse.Remove(ns); try { ns.Close(); } catch {} }
        }
    }

}
