/*
 * Serves the embedded web interface from memory. An encrypted resource is decrypted and unpacked
 * once into a case-insensitive table of paths and bytes. TryGet maps an absolute URI's path to one
 * of those files and picks its content type from the extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

static class Web
{
    /// Gömülü web dosyaları (ui.bin: IV + AES ile şifreli gzip arşivi)
    static Dictionary<string, byte[]> files;
    static Dictionary<string, byte[]> Files
    {
        // Built on first use and cached. Any failure, such as a missing resource, failed
        // decryption or a truncated archive, is swallowed, and entries read so far are kept. The
        // table can therefore end up empty or partial, and it is never rebuilt.
        get
        {
            if (files != null) return files;
            var d = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                byte[] raw = Program.Res("ui.bin");
                using (Aes a = Aes.Create())
                {
                    a.Key = K;
                    // The first 16 bytes are the IV; the rest is decrypted in one call with the
                    // default Aes mode and padding.
                    byte[] iv = new byte[16]; Array.Copy(raw, iv, 16); a.IV = iv;
                    byte[] plain = a.CreateDecryptor().TransformFinalBlock(raw, 16, raw.Length - 16);
                    using (var gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress))
                    using (var br = new BinaryReader(gz, Encoding.UTF8))
                    {
                        // Archive layout is an Int32 count, then for each entry a length-prefixed
                        // UTF-8 name, an Int32 size and that many bytes. A repeated name keeps its
                        // last contents.
                        int n = br.ReadInt32();
                        for (int i = 0; i < n; i++)
                        {
                            string key = br.ReadString();
                            d[key] = br.ReadBytes(br.ReadInt32());
                        }
                    }
                }
            }
            catch { }
            return files = d;
        }
    }

    static readonly byte[] K = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    public static bool TryGet(string uri, out byte[] body, out string type)
    {
        body = null; type = null;
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
        // Only AbsolutePath is used, so query and fragment are ignored. Unescaping and trimming
        // turn '/css/a%20b.css' into 'css/a b.css', and an empty path means index.html.
        string path = Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
        if (path.Length == 0) path = "index.html";
        if (!Files.TryGetValue(path, out body)) return false;
        // The extension is lower-cased before matching, and any unlisted extension gets
        // application/octet-stream.
        string e = Path.GetExtension(path).ToLowerInvariant();
        type = e == ".html" ? "text/html; charset=utf-8" :
               e == ".js" ? "text/javascript; charset=utf-8" :
               e == ".css" ? "text/css; charset=utf-8" :
               e == ".png" ? "image/png" :
               e == ".svg" ? "image/svg+xml" :
               e == ".wasm" ? "application/wasm" :
               e == ".webm" ? "audio/webm" :
               e == ".mp3" ? "audio/mpeg" :
               e == ".ogg" ? "audio/ogg" :
               e == ".wav" ? "audio/wav" :
               e == ".m4a" ? "audio/mp4" :
               "application/octet-stream";
        return true;
    }
}
