/*
 * Keeps an in-memory list of shop wallpapers and an optional app update. The list is seeded from a
 * cached catalogue file when the class is first used, and RefreshAsync replaces it at most once
 * per 24 hours unless forced. RefreshAsync accepts fetched text only if
 * Licence.VerifySignedPayload accepts it, its kind is "catalog", v is 1 and its issued value is
 * not below the cached copy's; it then swaps the list and update under Gate, saves the raw text
 * and fetches previews. InstallAsync looks an id up in that list, downloads two files, checks
 * their SHA-256 hashes against the entry and swaps them into the store folder through a staging
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvneVia;

/// <summary>
/// Files maps each of index.html, preview.jpg and wallpaper.json to an expected hash, compared by
/// plain string equality with SHA256Hex output, so catalogue hashes must be lowercase hex.
/// </summary>
internal sealed record StoreWallpaper(
    string Id,
    string Name,
    string Description,
    string? Accent,
    bool Free,
    string? Mood,
    string? Category,
    IReadOnlyDictionary<string, string> Files);

/// <summary>
/// Only created when Version parses as newer than the running assembly's version and Url is an
/// absolute https address.
/// </summary>
internal sealed record StoreUpdate(string Version, string Url);

internal static class Store
{
    /// <summary>
    /// The store's base address: the StoreServer setting in EvneVia.exe.config, else the store's own.
    /// </summary>
    private static readonly string Server = System.Configuration.ConfigurationManager.AppSettings["StoreServer"] ?? "https://store-server.example";
    /// <summary>
    /// Ids become folder names and URL segments, so this pattern is checked before any path is
    /// built; for example "night-sky" matches, while "a" and "Night" do not.
    /// </summary>
    private static readonly Regex IdRegex = new("^[a-z0-9-]{2,40}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Guards Catalog and _update, and is also held while the cached catalogue's issued value is
    /// read for the rollback check.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<StoreWallpaper> Catalog = new();
    private static StoreUpdate? _update;

    /// <summary>
    /// Holds the raw signed text exactly as received, so it can be verified again on the next start
    /// and its issued value compared with new catalogues.
    /// </summary>
    private static string CatalogFile => Path.Combine(Paths.Data, "store-catalog.txt");
    /// <summary>
    /// Holds the Unix time in seconds of the last refresh attempt.
    /// </summary>
    private static string StampFile => Path.Combine(Paths.Data, "store-refresh.txt");

    /// <summary>
    /// LoadCache fills Catalog without taking Gate; that works only because the static constructor
    /// runs once before any other member can be used.
    /// </summary>
    static Store() => LoadCache();

    public static IReadOnlyList<StoreWallpaper> Wallpapers
    {
        // Returns a copy, so callers can enumerate it while a refresh replaces the list.
        get { lock (Gate) return Catalog.ToList(); }
    }

    public static StoreUpdate? Update
    {
        get { lock (Gate) return _update; }
    }

    /// <summary>
    /// A folder that holds only a preview, as DownloadPreviewAsync leaves it, still counts as
    /// available because only index.html is checked.
    /// </summary>
    public static bool Available(StoreWallpaper w) =>
        !File.Exists(Path.Combine(Paths.Wallpapers, w.Id, "index.html")) &&
        !File.Exists(Path.Combine(Paths.Store, w.Id, "index.html"));

    public static async Task RefreshAsync(bool force = false)
    {
        try
        {
            // A missing or unreadable stamp throws into the empty catch, and a non-numeric one
            // fails TryParse; either way the refresh goes ahead.
            if (!force && long.TryParse(File.ReadAllText(StampFile).Trim(), out var t))
            {
                // Example: stamp 1000 and now 50000 gives 49000, below 86400, so the refresh is
                // skipped.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t < 86400) return;
            }
        }
        catch { }
        try
        {
            Directory.CreateDirectory(Paths.Data);
            // The stamp is written before the request, so a failed or rejected fetch still counts
            // as the day's attempt.
            File.WriteAllText(StampFile, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var res = await http.GetAsync(Server + "/store/catalog");
            if (!res.IsSuccessStatusCode) return;
            var raw = (await res.Content.ReadAsStringAsync()).Trim();
            // The 5 MiB limit is measured in UTF-8 bytes of the trimmed text.
            if (Encoding.UTF8.GetByteCount(raw) > 5 * 1024 * 1024) return;
            if (!Licence.VerifySignedPayload(raw, out var p)) return;
            if (!p.TryGetProperty("kind", out var k) || k.GetString() != "catalog") return;
            if (!p.TryGetProperty("v", out var v) || v.GetInt32() != 1) return;
            if (!p.TryGetProperty("issued", out var issuedEl)) return;
            var issued = issuedEl.GetInt64();
            lock (Gate)
            {
                // current stays 0 when there is no cache or the cache fails verification, so any
                // issued value is accepted; an equal value also passes.
                long current = 0;
                if (File.Exists(CatalogFile) && Licence.VerifySignedPayload(File.ReadAllText(CatalogFile).Trim(), out var o) && o.TryGetProperty("issued", out var cur)) current = cur.GetInt64();
                if (issued < current) return; // rollback
            }

            var list = new List<StoreWallpaper>();
            if (p.TryGetProperty("wallpapers", out var wps) && wps.ValueKind == JsonValueKind.Array)
            {
                foreach (var w in wps.EnumerateArray())
                {
                    try
                    {
                        var id = w.GetProperty("id").GetString() ?? "";
                        // A missing id makes GetProperty throw, and the inner catch drops just
                        // that entry.
                        if (!IdRegex.IsMatch(id) || !w.TryGetProperty("files", out var fe)) continue;
                        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A hash that is a JSON number makes GetString throw and drops the entry,
                        // while a JSON null fails the pattern and leaves the name missing.
                        foreach (var n in new[] { "index.html", "preview.jpg", "wallpaper.json" })
                            if (fe.TryGetProperty(n, out var hv) && hv.GetString() is string s) files[n] = s;
                        if (files.Count != 3) continue; // all three or it's rubbish
                        // A missing name falls back to the id, and free is true only for the JSON
                        // literal true, not the string "true".
                        list.Add(new StoreWallpaper(id,
                            w.TryGetProperty("name", out var nm) ? (nm.GetString() ?? id) : id,
                            w.TryGetProperty("description", out var ds) ? (ds.GetString() ?? "") : "",
                            w.TryGetProperty("accent", out var ac) ? ac.GetString() : null,
                            w.TryGetProperty("free", out var fr) && fr.ValueKind == JsonValueKind.True,
                            w.TryGetProperty("mood", out var md) ? md.GetString() : null,
                            w.TryGetProperty("category", out var cat) ? cat.GetString() : null,
                            files));
                    }
                    catch { }
                }
            }

            StoreUpdate? upd = null;
            if (p.TryGetProperty("app", out var ap) && ap.ValueKind == JsonValueKind.Object)
            {
                var ver = ap.TryGetProperty("version", out var x) ? (x.GetString() ?? "") : "";
                var url = ap.TryGetProperty("url", out var y) ? (y.GetString() ?? "") : "";
                if (!string.IsNullOrWhiteSpace(ver) && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    uri.Scheme == Uri.UriSchemeHttps && Version.TryParse(ver, out var vv))
                {
                    var cur = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
                    if (vv > cur) upd = new StoreUpdate(ver, url);
                }
            }

            // The list and the update are replaced together under one lock, so readers never see
            // one from an older catalogue.
            lock (Gate) { Catalog.Clear(); Catalog.AddRange(list); _update = upd; }
            Directory.CreateDirectory(Paths.Data);
            // The raw text is saved only after every check, and it becomes the reference for later
            // issued comparisons.
            File.WriteAllText(CatalogFile, raw);

            // Previews are fetched one after another with the same client before it is disposed;
            // each failure is logged inside DownloadPreviewAsync.
            foreach (var w in list) await DownloadPreviewAsync(http, w);
        }
        catch (Exception ex) { AppLog.Write("store refresh: " + ex.Message); }
    }

    /// <summary>
    /// Applies the same kind, v and entry rules as RefreshAsync but never compares issued values;
    /// on an exception, entries added so far stay in Catalog.
    /// </summary>
    private static void LoadCache()
    {
        try
        {
            if (!File.Exists(CatalogFile)) return;
            if (!Licence.VerifySignedPayload(File.ReadAllText(CatalogFile).Trim(), out var p)) return;
            if (!p.TryGetProperty("kind", out var k) || k.GetString() != "catalog") return;
            if (!p.TryGetProperty("v", out var v) || v.GetInt32() != 1) return;
            if (p.TryGetProperty("wallpapers", out var wps) && wps.ValueKind == JsonValueKind.Array)
            {
                foreach (var w in wps.EnumerateArray())
                {
                    try
                    {
                        var id = w.GetProperty("id").GetString() ?? "";
                        if (!IdRegex.IsMatch(id) || !w.TryGetProperty("files", out var fe)) continue;
                        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var n in new[] { "index.html", "preview.jpg", "wallpaper.json" })
                            if (fe.TryGetProperty(n, out var hv)) files[n] = hv.GetString() ?? "";
                        if (files.Count != 3 || files.Values.Any(string.IsNullOrEmpty)) continue;
                        Catalog.Add(new StoreWallpaper(id,
                            w.TryGetProperty("name", out var nm) ? (nm.GetString() ?? id) : id,
                            w.TryGetProperty("description", out var ds) ? (ds.GetString() ?? "") : "",
                            w.TryGetProperty("accent", out var ac) ? ac.GetString() : null,
                            w.TryGetProperty("free", out var fr) && fr.ValueKind == JsonValueKind.True,
                            w.TryGetProperty("mood", out var md) ? md.GetString() : null,
                            w.TryGetProperty("category", out var cat) ? cat.GetString() : null,
                            files));
                    }
                    catch { }
                }
            }
            if (p.TryGetProperty("app", out var ap) && ap.ValueKind == JsonValueKind.Object)
            {
                var ver = ap.TryGetProperty("version", out var x) ? (x.GetString() ?? "") : "";
                var url = ap.TryGetProperty("url", out var y) ? (y.GetString() ?? "") : "";
                if (Version.TryParse(ver, out var vv))
                {
                    var cur = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
                    if (vv > cur && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
                        _update = new StoreUpdate(ver, url);
                }
            }
        }
        catch (Exception ex) { AppLog.Write("store cache: " + ex.Message); }
    }

    private static async Task DownloadPreviewAsync(HttpClient http, StoreWallpaper w)
    {
        try
        {
            var dir = Path.Combine(Paths.Store, w.Id);
            Directory.CreateDirectory(dir);
            var preview = Path.Combine(dir, "preview.jpg");
            // The download is skipped when the preview on disk already hashes to the expected
            // value.
            if (w.Files.TryGetValue("preview.jpg", out var want) && File.Exists(preview) && SHA256Hex(File.ReadAllBytes(preview)) == want) return;
            var bytes = await DownloadAsync(http, "/store/file/" + Uri.EscapeDataString(w.Id) + "/preview.jpg");
            // A preview whose hash does not match is dropped without a log entry.
            if (!w.Files.TryGetValue("preview.jpg", out var want2) || SHA256Hex(bytes) != want2) return;
            // Writing to a .tmp file and then moving it over the preview means the preview path
            // never holds a partly written file.
            File.WriteAllBytes(preview + ".tmp", bytes);
            File.Move(preview + ".tmp", preview, true);
        }
        catch (Exception ex) { AppLog.Write($"store preview {w.Id}: {ex.Message}"); }
    }

    // --- install ---

    public static async Task<bool> InstallAsync(string? id)
    {
        // Returns false before any network or disk work.
        if (id == null || !IdRegex.IsMatch(id)) return false; // id is safe — no injection, no traversal
        try
        {
            StoreWallpaper? w;
            // Only ids in the current catalogue can be installed, and the expected hashes come
            // from that entry.
            lock (Gate) w = Catalog.FirstOrDefault(x => x.Id == id);
            if (w == null) return false;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // A failed download throws from DownloadAsync and ends in the outer catch, which
            // returns false.
            var index = await DownloadAsync(http, "/store/file/" + Uri.EscapeDataString(id) + "/index.html");
            var json = await DownloadAsync(http, "/store/file/" + Uri.EscapeDataString(id) + "/wallpaper.json");
            if (!w.Files.TryGetValue("index.html", out var wantIdx) || SHA256Hex(index) != wantIdx) return false;
            if (!w.Files.TryGetValue("wallpaper.json", out var wantJson) || SHA256Hex(json) != wantJson) return false;

            var root = Paths.Store;
            var target = Path.Combine(root, id);
            // Random suffixes keep repeated installs of one id from colliding, and the leading dot
            // marks the folder as not an installed wallpaper.
            var staging = Path.Combine(root, "." + id + "-" + Guid.NewGuid().ToString("N"));
            var old = Path.Combine(root, "." + id + "-old-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(staging);
            try
            {
                File.WriteAllBytes(Path.Combine(staging, "index.html"), index);
                File.WriteAllBytes(Path.Combine(staging, "wallpaper.json"), json);
                // The preview already in the target folder is carried over as-is; it is not hashed
                // again here.
                if (File.Exists(Path.Combine(target, "preview.jpg")))
                    File.Copy(Path.Combine(target, "preview.jpg"), Path.Combine(staging, "preview.jpg"), true);

                if (Directory.Exists(target))
                {
                    // The old folder is moved aside first so that target is free for the staging
                    // folder to move in; only then is the old copy deleted.
                    Directory.Move(target, old);
                    Directory.Move(staging, target);
                    Directory.Delete(old, true);
                }
                else Directory.Move(staging, target);
                return true;
            }
            finally
            {
                // After a successful move the staging folder no longer exists, so this removes
                // only a leftover from a failure, and errors are ignored.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"store install {id}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The path is appended to the store's base address, and a non-success status throws.
    /// </summary>
    private static async Task<byte[]> DownloadAsync(HttpClient http, string path)
    {
        using var res = await http.GetAsync(Server + path);
        res.EnsureSuccessStatusCode();
        // The declared length is checked first, but the header can be missing, so the actual byte
        // count is checked again below.
        if (res.Content.Headers.ContentLength is > 5 * 1024 * 1024) throw new InvalidDataException("store response too large");
        var bytes = await res.Content.ReadAsByteArrayAsync();
        if (bytes.Length > 5 * 1024 * 1024) throw new InvalidDataException("store response too large");
        return bytes;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form the catalogue hashes are compared against.
    /// </summary>
    private static string SHA256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
