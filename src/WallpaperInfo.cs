/*
 * An installed wallpaper: a folder holding index.html and wallpaper.json, either shipped beside
 * the executable (Paths.Wallpapers) or installed from the store (Paths.Store). Folders whose name
 * starts with a dot are the store's staging folders and are not listed.
 */
using System.Text.Json;

namespace EvneVia;

internal sealed record WallpaperInfo(string Id, string Dir, bool Eye)
{
    /// <summary>
    /// Returns null unless both files are there; Eye is true only when wallpaper.json says
    /// "eye": true, and a wallpaper.json that does not parse counts as a plain wallpaper.
    /// </summary>
    public static WallpaperInfo? Read(string dir)
    {
        var json = Path.Combine(dir, "wallpaper.json");
        if (!File.Exists(Path.Combine(dir, "index.html")) || !File.Exists(json)) return null;
        bool eye = false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            eye = doc.RootElement.TryGetProperty("eye", out var e) && e.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) { AppLog.Write($"wallpaper {dir}: {ex.Message}"); }
        return new WallpaperInfo(Path.GetFileName(dir), dir, eye);
    }

    /// <summary>The shipped wallpapers first, then the store's, each in name order.</summary>
    public static List<WallpaperInfo> Installed() =>
        new[] { Paths.Wallpapers, Paths.Store }
            .Where(Directory.Exists)
            .SelectMany(root => Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            .Where(d => !Path.GetFileName(d).StartsWith("."))
            .Select(Read)
            .OfType<WallpaperInfo>()
            .ToList();
}
