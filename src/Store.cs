/*
 * Keeps the app's JSON data in data.json under Program.Root. Save writes through a temp file and
 * moves the previous save to .bak. Each flat "priv" object is replaced by a CurrentUser
 * DPAPI-encrypted base64 string tagged "dpapi1:" when saved and decrypted back when read. Script
 * reads both files and returns JavaScript that puts the first one that parses as an object into
 * window.__DATA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

static class Store
{
    static string DataPath { get { return Path.Combine(Program.Root, "data.json"); } }

    /// <summary>
    /// Matches only a "priv" object with no nested braces. Anything deeper is left as it is.
    /// </summary>
    static readonly Regex PrivObj = new Regex(@"""priv""\s*:\s*(\{[^{}]*\})");
    static readonly Regex PrivSealed = new Regex(@"""priv""\s*:\s*""dpapi1:([A-Za-z0-9+/=]+)""");

    public static string Script()
    {
        // Kazanan şu: önce ana dosya, okunamazsa .bak; ikisi de çözülemezse
        // kabuk "sıfırlandı" der.
        var okunan = new List<string>();
        foreach (var f in new[] { DataPath, DataPath + ".bak" })
        {
            try
            {
                var j = File.ReadAllText(f, Encoding.UTF8).Trim();
                // Only text that starts with '{' and ends with '}' is kept. It is unsealed and
                // passed through BotApi.JsonStr into the array that the script parses.
                if (j.StartsWith("{") && j.EndsWith("}")) okunan.Add(BotApi.JsonStr(Unseal(j)));
            }
            catch { }
        }
        if (okunan.Count == 0) return null;
        // i is the position in the list of files actually read. __DATA_FROM_BAK is therefore set
        // only when both files were read and the main one failed to parse. If none parse,
        // __DATA_BAD is set.
        return "(function(){var c=[" + string.Join(",", okunan) + "];"
            + "for(var i=0;i<c.length;i++){try{var d=JSON.parse(c[i]);"
            + "if(d&&typeof d==='object'&&!Array.isArray(d)){window.__DATA=d;if(i)window.__DATA_FROM_BAK=true;return}}"
            + "catch(e){}}window.__DATA_BAD=true})();";
    }

    public static void Save(string json)
    {
        // Empty input, or input not starting with '{', is ignored and nothing is written.
        if (string.IsNullOrEmpty(json) || json[0] != '{') return;
        json = Seal(json);
        var tmp = DataPath + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        // Önceki kayıt .bak olarak saklanır.
        if (File.Exists(DataPath)) File.Replace(tmp, DataPath, DataPath + ".bak");
        else File.Move(tmp, DataPath);
    }

    /// <summary>
    /// Unprotect must pass the same entropy bytes, so changing them makes older sealed values
    /// undecryptable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("talkie-kimlik-v1");

    // Veride çıplak anahtar bulunmaz; "priv" nesneleri DPAPI ile bu kullanıcıya bağlanır.
    static string Seal(string json)
    {
        // If Protect fails, the original plain object is kept so the data is still written.
        return PrivObj.Replace(json, m =>
        {
            try
            {
                return "\"priv\":\"dpapi1:" + Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(m.Groups[1].Value), Entropy, DataProtectionScope.CurrentUser)) + "\"";
            }
            catch { return m.Value; }   // protect edemezsek düz kalsın; kimlik kaybolmasın
        });
    }

    static string Unseal(string json)
    {
        // If decryption fails, the sealed string stays in place, so the page receives "priv" as a
        // string rather than an object.
        return PrivSealed.Replace(json, m =>
        {
            try
            {
                return "\"priv\":" + Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(m.Groups[1].Value), Entropy, DataProtectionScope.CurrentUser));
            }
            catch { return m.Value; }
        });
    }
}
