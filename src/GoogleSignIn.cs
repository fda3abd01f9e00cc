/*
 * Runs a Google sign-in in the browser and posts the resulting ID token, or an error code, as JSON
 * through a callback. Start checks the client id and secret, cancels any earlier attempt and runs
 * Run on a background thread. Run listens on a random loopback port, opens the authorization URL
 * with PKCE and a random state, and waits up to five minutes for the browser's redirect. It checks
 * the state, answers the browser with a small HTML page, and exchanges the code at the token
 * endpoint. The static current field ties one listener to the active attempt, so a newer Start
 * makes an older run stop with err iptal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// "Google ile devam et" için yerel-loopback OAuth 2.0 akışı (RFC 8252), PKCE ve isteğe bağlı istemci
// gizli anahtarıyla. Akış TAMAMEN LOKAL: Chatkie dinleyici soketi açar, varsayılan tarayıcıda Google
// sayfasına gider, sayfa `http://127.0.0.1:<port>/?code=…&state=…` adresine döner.
internal static class GoogleSignIn
{
  /// <summary>
  /// Each polling pass compares this field with the run's own listener. A mismatch means the
  /// attempt was superseded.
  /// </summary>
  private static volatile TcpListener current;

  public static void Start(string clientId, string secret, Action<string> post)
  {
    // The client id must end in .apps.googleusercontent.com and start with 1–100 word or dash
    // characters. An empty secret is accepted and is then left out of the token request.
    if (clientId == null || !Regex.IsMatch(clientId, @"^[\w\-]{1,100}\.apps\.googleusercontent\.com$")
      || secret == null || !Regex.IsMatch(secret, @"^[\w\-]{0,100}$"))
    { post(Err("ayar")); return; }
    // current is cleared before stopping the old listener, so the older run's next check sees the
    // mismatch.
    var stale = current; current = null;
    if (stale != null) { try { stale.Stop(); } catch { } }
    new Thread(() => Run(clientId, secret, post)) { IsBackground = true, Name = "google" }.Start();
  }

  private static string Err(string e) { return "{\"t\":\"google\",\"err\":\"" + e + "\"}"; }

  private static string B64u(byte[] b)
  {
    // Produces base64url without padding. For example, 16 bytes give 24 base64 characters ending
    // in "==", which become 22.
    return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }

  private static byte[] Rand(int n)
  {
    var b = new byte[n];
    using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
    return b;
  }

  private static string E(string s) { return Uri.EscapeDataString(s); }

  private static void Run(string clientId, string secret, Action<string> post)
  {
    TcpListener lis = null;
    try
    {
      // Port 0 lets the OS pick a free port. The redirect URI built from it is reused unchanged in
      // the token request.
      lis = new TcpListener(IPAddress.Loopback, 0); // rastgele boş port
      lis.Start();
      current = lis;
      string redir = "http://127.0.0.1:" + ((IPEndPoint)lis.LocalEndpoint).Port + "/";
      // The state is 22 characters. The verifier comes from 32 bytes and is 43 characters, which
      // is within PKCE's 43–128 range.
      var state = B64u(Rand(16));
      var verifier = B64u(Rand(32));
      string challenge;
      using (var sha = SHA256.Create()) challenge = B64u(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

      // state and challenge are appended without escaping because base64url characters are
      // unreserved in URLs.
      string url = "https://accounts.google.com/o/oauth2/v2/auth"
        + "?client_id=" + E(clientId)
        + "&redirect_uri=" + E(redir)
        + "&response_type=code"
        + "&scope=" + E("openid email profile")
        + "&code_challenge=" + challenge + "&code_challenge_method=S256"
        + "&state=" + state
        + "&prompt=select_account";
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

      var deadline = DateTime.UtcNow.AddMinutes(5);
      string code = null;
      while (code == null)
      {
        if (!ReferenceEquals(current, lis)) { post(Err("iptal")); return; }
        if (DateTime.UtcNow > deadline) { post(Err("zaman")); return; }
        // Polling every 100 ms instead of blocking in Accept lets each pass check for cancellation
        // and the deadline.
        if (!lis.Pending()) { Thread.Sleep(100); continue; }
        using (var c = lis.AcceptTcpClient())
        {
          // With these timeouts, a connection that never sends ends with ReadLine returning null
          // and gets a 404 instead of stalling the loop.
          c.ReceiveTimeout = 5000; c.SendTimeout = 5000;
          var st = c.GetStream();
          var first = ReadLine(st);
          // Only a GET to the root with a query string matches; other paths get an empty 404 and
          // listening continues.
          var m = Regex.Match(first ?? "", @"^GET /\?([^ #]*) HTTP/1\.[01]$");
          if (!m.Success) { Respond(st, 404, ""); continue; } // /favicon.ico vb → yoksay, dinlemeye devam
          var q = Query(m.Groups[1].Value);
          string stv; q.TryGetValue("state", out stv);
          // A missing or wrong state is answered with 400, and the attempt keeps waiting.
          if (stv != state) { Respond(st, 400, "Bu giriş isteği Chatkie'den gelmedi."); continue; }
          // If the state matches but there is no acceptable code, for example an error redirect,
          // the page says so and the run ends with iptal.
          if (q.ContainsKey("code") && Regex.IsMatch(q["code"], @"^[\w\-/\.]{1,512}$")) code = q["code"];
          Respond(st, 200, code != null
            ? "Giriş tamamlandı. Chatkie'ye dönebilirsin; bu sekmeyi kapatabilirsin."
            : "Giriş tamamlanmadı. Chatkie'ye dönüp tekrar deneyebilirsin.");
          if (code == null) { post(Err("iptal")); return; } // google reddi → iptal
        }
      }

      // The OR adds TLS 1.2 without removing protocols that are already enabled.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // TLS 1.2'yi etkinleştir
      // The verifier is base64url and goes in unescaped; redir must be identical to the one sent
      // in the authorization URL.
      string body = "code=" + E(code) + "&client_id=" + E(clientId)
        + (secret.Length > 0 ? "&client_secret=" + E(secret) : "")
        + "&redirect_uri=" + E(redir) + "&grant_type=authorization_code&code_verifier=" + verifier;
      var req = (HttpWebRequest)WebRequest.Create("https://oauth2.googleapis.com/token");
      req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded";
      req.Timeout = 15000; req.ReadWriteTimeout = 15000;
      var bytes = Encoding.ASCII.GetBytes(body);
      using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
      string resp;
      // WebException also covers non-success HTTP statuses from the token endpoint, and these are
      // reported as google.
      try { using (var wr = req.GetResponse()) using (var sr = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd(); }
      catch (WebException) { post(Err("google")); return; }
      // The token is taken by regex as a quoted value of 20–4096 base64url or dot characters. Any
      // other response becomes err google.
      var mm = Regex.Match(resp, "\"id_token\"\\s*:\\s*\"([A-Za-z0-9_\\-\\.]{20,4096})\"");
      post(mm.Success ? "{\"t\":\"google\",\"idt\":\"" + mm.Groups[1].Value + "\"}" : Err("google"));
    }
    catch (Exception) { post(Err("google")); }
    finally
    {
      // The finally block runs on every exit, including cancellation. current is cleared only if
      // it still holds this run's listener, so a newer attempt's listener is left alone.
      if (lis != null) { try { lis.Stop(); } catch { } }
      if (ReferenceEquals(current, lis)) current = null;
    }
  }

  /// <summary>
  /// Reads one byte at a time up to LF, drops CR, and stops at 4096 characters. Each byte becomes
  /// one char. It returns partial text at end of stream and null on IOException, such as a receive
  /// timeout.
  /// </summary>
  private static string ReadLine(Stream s)
  {
    var sb = new StringBuilder();
    try
    {
      int b;
      while ((b = s.ReadByte()) >= 0 && sb.Length < 4096)
      {
        if (b == 10) break;
        if (b != 13) sb.Append((char)b);
      }
    }
    catch (IOException) { return null; }
    return sb.ToString();
  }

  /// <summary>
  /// Example: "state=ab&amp;code=4%2Fx" gives state "ab" and code "4/x". Parts with no key are
  /// skipped, a later duplicate key overwrites an earlier one, and a part whose unescaping throws
  /// is skipped.
  /// </summary>
  private static System.Collections.Generic.Dictionary<string, string> Query(string q)
  {
    var d = new System.Collections.Generic.Dictionary<string, string>();
    foreach (var part in q.Split('&'))
    {
      int i = part.IndexOf('=');
      if (i <= 0) continue;
      try { d[Uri.UnescapeDataString(part.Substring(0, i).Replace('+', ' '))] = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' ')); } catch { }
    }
    return d;
  }

  private static void Respond(Stream s, int status, string text)
  {
    try
    {
      const string head = "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Chatkie</title>"
        + "<style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;"
        + "background:#1e1f22;color:#f2f3f5;font:16px system-ui,sans-serif}div{background:#2b2d31;padding:28px 34px;"
        + "border-radius:8px;max-width:420px;text-align:center;line-height:1.5}b{display:block;font-size:20px;"
        + "margin-bottom:8px}</style></head><body><div><b>Chatkie</b>";
      // A 404 gets an empty body; other texts are HTML-encoded into the page.
      string html = status == 404 ? "" : head + WebUtility.HtmlEncode(text) + "</div></body></html>";
      var body = Encoding.UTF8.GetBytes(html);
      // Any status other than 200 or 400 gets the Not Found reason phrase. Content-Length counts
      // the UTF-8 bytes. Connection: close matches the single response per connection. Write
      // errors are ignored because the browser may already have disconnected.
      var head2 = "HTTP/1.1 " + status + (status == 400 ? " Bad Request" : status == 200 ? " OK" : " Not Found")
        + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length
        + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
      var hb = Encoding.ASCII.GetBytes(head2);
      s.Write(hb, 0, hb.Length);
      s.Write(body, 0, body.Length);
      s.Flush();
    }
    catch { }
  }
}
