/*
 * Redeems a purchase code online once and then checks the stored licence offline on every read.
 * RedeemAsync normalizes the code, posts it to the server with DeviceId, checks the returned token
 * through Verify, and only then writes it to licence.txt and updates the cached Info. Current
 * loads and verifies that file lazily, at most once per run. Validity also depends on Clock, which
 * never reports a time earlier than the newest instant it has already seen.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvneVia;

/// <summary>Premium licence — verified OFFLINE with an ECDSA P-256 public key baked in.
/// The server signs { v, code, device, plan, exp }; the app checks the signature, that the
/// device matches this PC, and that the date has not been tampered with via a monotonic
/// "last seen" timestamp (so changing the system clock cannot revive an expired licence).</summary>
static class Licence
{
    public static readonly string Server = System.Configuration.ConfigurationManager.AppSettings["LicenceServer"] ?? "https://licence-server.example";

    static string FilePath => Path.Combine(Paths.Data, "licence.txt");

    static Info? _current;
    static bool _loaded;
    public static Info? Current
    {
        get
        {
            // _loaded is set before the read, so a missing, tampered or foreign-device file is
            // tried only once per run and later reads return the cached null.
            if (!_loaded)
            {
                _loaded = true;
                try { if (File.Exists(FilePath)) _current = Verify(File.ReadAllText(FilePath).Trim()); }
                catch { }
            }
            return _current;
        }
    }
    public static bool Premium => Current?.Valid == true;

    public sealed record Info(string Plan, long ExpiresMs, string Code)
    {
        /// <summary>
        /// ExpiresMs of 0 means the licence never expires. Each check goes through Clock.Now, which
        /// also updates the stored "last seen" time.
        /// </summary>
        public bool Valid => ExpiresMs == 0 || ExpiresMs > Clock.Now;
        /// <summary>
        /// For "FBF-ABCD-EFGH-JKLM" this keeps "FBF-ABCD" and appends "-••••-••••". Codes of eight
        /// characters or fewer are shown unchanged.
        /// </summary>
        public string MaskedCode => Code.Length > 8 ? Code[..8] + "-••••-••••" : Code;
    }

    public static string DeviceId
    {
        get
        {
            string machine = "";
            string user;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machine = key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            try { user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch { user = Environment.UserName; }
            // The result is a 64-character lowercase hex SHA-256 hash of the machine GUID and the
            // user's SID, so another Windows account on the same PC gets a different id. If the
            // registry read fails, the machine part is empty.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("fbf|" + machine + "|" + user))).ToLowerInvariant();
        }
    }

    /// <summary>ECDSA P-256 public key (SPKI, base64). Matching private key lives only on the server.</summary>
    const string PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJF0LD4o8tb90FHOr6lRZ5jNi2moXoz9Bo7Tjj2i3PgHpCgithdSphyFbvCufBZfx063Hbg9BlE7p8F8Ro3vfMg==";

    internal static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the standard base64 alphabet and the padding that base64url drops. A
        // 6-character segment gets (4 - 6 % 4) % 4 = 2 '=' signs; an 8-character one gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Verifies a server-signed string "base64url(json).base64url(sig)".</summary>
    internal static bool VerifySignedPayload(string token, out JsonElement payload)
    {
        payload = default;
        try
        {
            var dot = token.Split('.');
            // The token must have exactly one dot, separating the payload from the signature.
            if (dot.Length != 2 || PublicKeySpki.StartsWith("__")) return false;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
            // The signature covers the ASCII text of the first segment as sent, not the decoded
            // JSON. P1363 format means the raw 64-byte r||s pair for P-256.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(dot[0]), B64Url(dot[1]), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;
            using var doc = JsonDocument.Parse(B64Url(dot[0]));
            // Cloned because doc is disposed when this block exits.
            payload = doc.RootElement.Clone();
            return true;
        }
        catch { return false; }
    }

    public static Info? Verify(string token)
    {
        try
        {
            if (!VerifySignedPayload(token, out var p)) return null;
            // A missing property or a wrong JSON type throws and ends up as null, as does a
            // payload version other than 1.
            if (p.GetProperty("v").GetInt32() != 1) return null;
            if (!string.Equals(p.GetProperty("device").GetString(), DeviceId, StringComparison.Ordinal)) return null;
            return new Info(p.GetProperty("plan").GetString() ?? "lifetime", p.GetProperty("exp").GetInt64(), p.GetProperty("code").GetString() ?? "");
        }
        catch { return null; }
    }

    /// <summary>Redeems and stores a code.</summary>
    public static async Task<(bool, string)> RedeemAsync(string code)
    {
        // Upper-cases the input and drops everything except letters, digits and '-'. For example,
        // " fbf-ab cd-efgh-jklm" becomes "FBF-ABCD-EFGH-JKLM".
        code = new string(code.ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        if (!Regex.IsMatch(code, @"^FBF-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$"))
            return (false, "اكتب الكود كما وصلك، مثل FBF-ABCD-EFGH-JKLM.");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var res = await http.PostAsJsonAsync(Server + "/redeem", new { code, device = DeviceId });
            // A response body that is not JSON throws here and returns the connection-failure
            // message from the catch block.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var body = doc.RootElement;
            if (!res.IsSuccessStatusCode)
            {
                var err = body.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                return (false, err switch { "used" => "هذا الكود مستخدم على جهاز آخر.", "too_many" => "محاولات كثيرة. حاول بعد ساعة.", "invalid" => "الكود غير صحيح. تأكد من الحروف والأرقام.", _ => "تعذّر التفعيل الآن. حاول لاحقاً." });
            }
            var signed = body.GetProperty("licence").GetString() ?? "";
            // The token is checked against the key and this device before anything is written, so
            // a token that fails the check never replaces an existing licence file.
            var info = Verify(signed);
            if (info is null) return (false, "وصل ترخيص لا يمكن التحقق منه. حاول لاحقاً.");
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllText(FilePath, signed);
            // Marking the licence as loaded stops Current from reading the file again.
            _current = info; _loaded = true;
            return (true, info.Plan == "yearly" ? "تم التفعيل: كل الخلفيات مفتوحة لسنة." : "تم التفعيل: كل الخلفيات مفتوحة مدى الحياة.");
        }
        catch (Exception e)
        {
            AppLog.Write("licence redeem: " + e.Message);
            return (false, "تعذّر الاتصال بخادم التفعيل. تأكد من الإنترنت وحاول مرة أخرى.");
        }
    }

    /// <summary>System time can be moved backwards to revive an expired licence — remember the newest instant seen.</summary>
    static class Clock
    {
        static string File => Path.Combine(Paths.Data, "licence-seen.txt");
        public static long Now
        {
            get
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long last = 0;
                try { if (System.IO.File.Exists(File)) long.TryParse(System.IO.File.ReadAllText(File).Trim(), out last); } catch { }
                // Returns the greater of the system time and the stored value, and persists the
                // system time only when it moves forward. With 1000 stored and the clock set back
                // to 900, this returns 1000, so a licence expiring at 950 stays expired.
                if (now > last) { try { Directory.CreateDirectory(Paths.Data); System.IO.File.WriteAllText(File, now.ToString()); } catch { } return now; }
                return last;
            }
        }
    }
}
