/*
 * Renders a wallpaper page in an off-screen WebView2, captures it as a PNG and sets it as the
 * Windows lock-screen image through WinRT. It also keeps a one-time backup of the previous lock
 * image so it can be restored. The display timeout at the lock screen is read and set by running
 * powercfg.exe. The sign-in blur policy value is written by an elevated reg.exe and checked by
 * reading the registry back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Windows.Storage;
using Windows.System.UserProfile;

namespace EvneVia;

/// <summary>Static Windows lock-screen image rendered from a wallpaper page.</summary>
static class LockScreenImage
{
    static string Dir => Path.Combine(Paths.Data, "lockscreen");
    public static string OriginalBackup => Path.Combine(Paths.Data, "lockscreen-original.img");
    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator whatever the user's culture. A
    /// CenterY of 0.45 gives "cy=0.45", with at most three decimals.
    /// </summary>
    static string Layout => FormattableString.Invariant(
        $"mode=still&lock=1&cy={OverlayLayout.Default.CenterY:0.###}&size=0.2");

    public static Task<string?> RenderAsync(WallpaperInfo wp)
    {
        return RenderOneAsync(wp, "gy=0.12", null);
    }

    static async Task<string?> RenderOneAsync(WallpaperInfo wp, string extra, string? target)
    {
        // Parked off-screen so the render window is never visible.
        var screen = Displays.PrimaryBounds;
        // The left edge is the primary screen's width plus 200 pixels to the left of that screen.
        // On a 1920-wide screen at x=0 the window sits at x=-2120, at full screen size.
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            AutoScaleMode = AutoScaleMode.None,
            BackColor = System.Drawing.Color.Black,
            Bounds = new System.Drawing.Rectangle(
                screen.Left - screen.Width - 200,
                screen.Top,
                screen.Width,
                screen.Height),
        };
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.Black };
        form.Controls.Add(web);
        form.Show();
        try
        {
            await web.EnsureCoreWebView2Async(await WebHost.Env);
            var core = web.CoreWebView2;
            // Runs before any page script on each document. It gives the page a config object, a
            // frame counter posted as an "fps" message every 2 seconds, and a listener that turns
            // "type|x|y|button|over" strings into synthetic pointer and mouse events. The listener
            // also handles audio values and config and guard messages.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "(function () {\r\n" +
                "  window.__lwConfig = window.__lwConfig || {};\r\n" +
                "  window.__lwOverDesktop = true;\r\n" +
                "  // wallpapers call window.__lwFrame() once per drawn frame; FB Fantasy shows the real FPS\r\n" +
                "  let frames = 0, since = performance.now();\r\n" +
                "  window.__lwFrame = function () { frames++; };\r\n" +
                "  setInterval(function () {\r\n" +
                "    const now = performance.now();\r\n" +
                "    if (window.chrome && chrome.webview) chrome.webview.postMessage({ type: 'fps', value: Math.round(frames * 1000 / (now - since)) });\r\n" +
                "    frames = 0; since = now;\r\n" +
                "  }, 2000);\r\n" +
                "  function fire(type, x, y, button) {\r\n" +
                "    const d = window.devicePixelRatio || 1, cx = x / d, cy = y / d;\r\n" +
                "    const target = document.elementFromPoint(cx, cy) || document.body || document.documentElement;\r\n" +
                "    if (!target) return;\r\n" +
                "    const init = { clientX: cx, clientY: cy, screenX: cx, screenY: cy, button: button,\r\n" +
                "                   buttons: type === 'mousedown' ? (button === 2 ? 2 : 1) : 0,\r\n" +
                "                   bubbles: true, cancelable: true, view: window };\r\n" +
                "    const pt = { mousemove: 'pointermove', mousedown: 'pointerdown', mouseup: 'pointerup' }[type];\r\n" +
                "    if (pt && window.PointerEvent)\r\n" +
                "      target.dispatchEvent(new PointerEvent(pt, Object.assign({ pointerId: 1, pointerType: 'mouse', isPrimary: true }, init)));\r\n" +
                "    target.dispatchEvent(new MouseEvent(type, init));\r\n" +
                "  }\r\n" +
                "  if (window.chrome && chrome.webview) chrome.webview.addEventListener('message', function (e) {\r\n" +
                "    const m = e.data;\r\n" +
                "    if (typeof m === 'string') {\r\n" +
                "      const p = m.split('|');\r\n" +
                "      if (p[0] === 'audio') { window.__lwAudio = +p[1]; return; }\r\n" +
                "      window.__lwOverDesktop = p[4] === '1';\r\n" +
                "      fire(p[0], +p[1], +p[2], +p[3]);\r\n" +
                "    } else if (m && m.type === 'config') {\r\n" +
                "      Object.assign(window.__lwConfig, m.config);\r\n" +
                "      window.dispatchEvent(new CustomEvent('lwconfig', { detail: window.__lwConfig }));\r\n" +
                "    } else if (m && m.type === 'guard') {\r\n" +
                "      window.dispatchEvent(new CustomEvent('lwguard', { detail: m }));\r\n" +
                "    }\r\n" +
                "  });\r\n" +
                "})();");
            core.SetVirtualHostNameToFolderMapping(
                "wallpaper.local", wp.Dir,
                CoreWebView2HostResourceAccessKind.Allow);
            var loaded = new TaskCompletionSource<bool>();
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            // The ticks value makes every render URL distinct.
            core.Navigate($"https://wallpaper.local/index.html?{Layout}&{extra}&v={DateTime.Now.Ticks}");
            // Waits for the navigation for at most 10 seconds; a page that fails or does not load
            // in that time gives no picture. The fixed 2.5-second delay that follows gives the
            // page time to draw before capture.
            if (await Task.WhenAny(loaded.Task, Task.Delay(10000)) != loaded.Task || !loaded.Task.Result) return null;
            await Task.Delay(2500);
            Directory.CreateDirectory(Dir);
            // A given target keeps its own file; otherwise older renders are replaced.
            var path = target ?? Path.Combine(Dir, $"lock-{DateTime.Now.Ticks}.png");
            // Old renders are deleted before the new file is created, so the new path is not
            // affected.
            if (target is null)
                foreach (var old in Directory.GetFiles(Dir, "lock-*.png"))
                    try { File.Delete(old); } catch { }
            using (var fs = File.Create(path))
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            return path;
        }
        finally { form.Close(); }
    }

    public static async Task SetAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        await LockScreen.SetImageFileAsync(file);
    }

    public static async Task BackupOriginalAsync()
    {
        // Only the first call saves a backup. Later calls keep it, so the image in place before
        // the app changed the lock screen is what gets restored.
        if (File.Exists(OriginalBackup)) return;
        Directory.CreateDirectory(Paths.Data);
        using var src = LockScreen.GetImageStream().AsStreamForRead();
        using var dst = File.Create(OriginalBackup);
        await src.CopyToAsync(dst);
    }

    public static async Task RestoreOriginalAsync()
    {
        if (!File.Exists(OriginalBackup)) return;
        // Give it a fresh, unique name every restore.
        var unique = Path.Combine(Paths.Data, $"lockscreen-original-{DateTime.Now.Ticks}.jpg");
        File.Copy(OriginalBackup, unique, true);
        await SetAsync(unique);
        // Removed only after SetAsync succeeds, so a failed restore keeps the backup, and the next
        // BackupOriginalAsync saves a fresh one.
        File.Delete(OriginalBackup);
    }
}

/// <summary>How long the display stays on at the lock screen, read and written through powercfg.</summary>
static class LockDisplayTimeout
{
    public static (int, int)? Read()
    {
        // Collects every 8-hex-digit value in the query output. The last two are taken as the AC
        // and DC indexes, so "0x0000003c" then "0x0000001e" gives (60, 30). Fewer than two matches
        // returns null.
        var values = Regex.Matches(Run("/qh SCHEME_CURRENT SUB_VIDEO VIDEOCONLOCK"), "0x([0-9a-fA-F]{8})")
            .Select(m => Convert.ToInt32(m.Groups[1].Value, 16))
            .ToList();
        if (values.Count < 2) return null;
        return (values[values.Count - 2], values[values.Count - 1]);
    }

    public static void Set(int ac, int dc)
    {
        Run($"/setacvalueindex SCHEME_CURRENT SUB_VIDEO VIDEOCONLOCK {ac}");
        Run($"/setdcvalueindex SCHEME_CURRENT SUB_VIDEO VIDEOCONLOCK {dc}");
        // Re-applying the current scheme makes the new indexes take effect.
        Run("/setactive SCHEME_CURRENT");
    }

    static string Run(string args)
    {
        var psi = new ProcessStartInfo("powercfg.exe", args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("powercfg did not start");
        // Reading stdout starts before the wait, so a full output pipe cannot block powercfg while
        // it is being waited on.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(5000))
        {
            try { process.Kill(); } catch { }
            throw new TimeoutException("powercfg did not answer");
        }
        // The message names only the first argument, for example "/setacvalueindex".
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"powercfg {args.Split(' ')[0]} failed ({process.ExitCode})");
        return output.GetAwaiter().GetResult();
    }
}

/// <summary>The acrylic blur behind the Windows sign-in screen, switched through a machine policy.</summary>
static class SignInBlur
{
    const string Key = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System";
    const string Value = "DisableAcrylicBackgroundOnLogon";

    public static bool IsDisabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System");
        // Only a DWORD equal to 1 counts as disabled; a missing key or value reads as false.
        return key?.GetValue(Value) is int v && v == 1;
    }

    public static async Task<bool> SetDisabledAsync(bool disabled)
    {
        // Key carries the HKLM prefix because reg.exe takes the full hive path. Turning the blur
        // back on deletes the value instead of writing 0.
        var args = disabled
            ? $"add \"{Key}\" /v {Value} /t REG_DWORD /d 1 /f"
            : $"delete \"{Key}\" /v {Value} /f";
        try
        {
            // The "runas" verb needs UseShellExecute and raises a UAC prompt. Declining it throws
            // Win32Exception, which returns false.
            using var process = Process.Start(new ProcessStartInfo("reg.exe", args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            await process!.WaitForExitAsync();
        }
        catch (Win32Exception) { return false; }
        // Success is judged by reading the value back, not by reg.exe's exit code.
        return IsDisabled() == disabled;
    }
}
