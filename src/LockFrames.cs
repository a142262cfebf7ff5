/*
 * Produces a folder of PNG frames and a layout file for the lock screen from one wallpaper, and
 * reports whether that folder already matches a given wallpaper. RenderAsync sends scene
 * wallpapers to RenderSceneAsync. For eye wallpapers it loads the page in a hidden form's
 * WebView2, poses it through the idle and angry state sequences, and captures, crops and feathers
 * one image per state. Both paths write into a sibling temporary folder, add layout.json and the
 * for.txt stamp last, and then replace the live frames folder with it. ReadyFor recomputes that
 * stamp, so a changed id, layout version or index.html write time makes the frames stale.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvneVia;

/// Bakes the lock-screen eye gestures once per selected wallpaper, so the OS
/// lock screen (which cannot run WebView2 or FB-Fantasy) has frames to loop.
internal static class LockFrames
{
    /// <summary>
    /// Number of captures taken at the start of the scene loop and cross-faded into its last
    /// captures, so the loop joins without a jump; it is also how many saved frames are blends.
    /// </summary>
    const int SceneFadeFrames = 12;

    /// <summary>
    /// Returns true only when the frames folder holds a for.txt whose trimmed text equals this
    /// wallpaper's stamp; a null wallpaper, a missing file or any read error gives false.
    /// </summary>
    public static bool ReadyFor(WallpaperInfo wp)
    {
        if (wp == null) return false;
        try
        {
            string stamp = File.ReadAllText(Path.Combine(SecurePaths.Frames, "for.txt")).Trim();
            return stamp == Stamp(wp);
        }
        catch { return false; }
    }

    /// <summary>
    /// Joins the id, the layout version that applies (Default for eye wallpapers, SceneLayout
    /// otherwise) and the UTC tick count of index.html's write time; editing index.html or changing
    /// either version therefore invalidates old frames.
    /// </summary>
    static string Stamp(WallpaperInfo wp) =>
        $"{wp.Id}|{(wp.Eye ? OverlayLayout.Default.Version : SceneLayout.Version)}|" +
        $"{File.GetLastWriteTimeUtc(Path.Combine(wp.Dir, "index.html")).Ticks}";

    /// <summary>
    /// Layout for non-eye wallpapers: RenderSceneAsync reads its Height, IdleFrames and Fps,
    /// serializes it as layout.json and puts its Version into the stamp.
    /// </summary>
    public static readonly OverlayLayout SceneLayout = new(0, 0, 1, 0.42, 12, 84, 0, 2);

    public static async Task RenderAsync(WallpaperInfo wp)
    {
        // Scene wallpapers take a separate path with a full-width crop and a looping cross-fade;
        // only eye wallpapers go through the idle and angry poses below.
        if (!wp.Eye)
        {
            await RenderSceneAsync(wp);
            return;
        }

        OverlayLayout layout = OverlayLayout.Default;
        var disp = Displays.PrimaryBounds;
        // The crop is the layout's fractional box scaled to the primary display and truncated to
        // whole pixels; for example, a 1920-pixel-wide display with Left 0.3 starts the crop at x
        // 576.
        Rectangle crop = new((int)(disp.Width * layout.Left), (int)(disp.Height * layout.Top),
            (int)(disp.Width * layout.Width), (int)(disp.Height * layout.Height));
        // Passed to the page in the URL as cy, with up to three decimals.
        double cy = layout.CenterY;

        // The hidden form takes the primary display's size, the same size the crop rectangle was
        // computed from; AutoScaleMode None keeps that size from being rescaled.
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            BackColor = Color.Black,
            Bounds = new Rectangle(-32000, -32000, disp.Width, disp.Height),
            AutoScaleMode = AutoScaleMode.None
        };
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        form.Controls.Add(web);
        form.Show();
        try
        {
            // The shared environment from WebHost must be ready before the control's core exists,
            // and core is only read after both awaits.
            await web.EnsureCoreWebView2Async(await WebHost.Env);
            var core = web.CoreWebView2;
            // Shared page setup: a frame counter posts an fps message every 2 seconds, and a
            // listener turns 'type|x|y|button|over' strings into pointer and mouse events at CSS
            // pixels (x and y divided by devicePixelRatio). It also stores 'audio|v' as __lwAudio,
            // merges config objects into __lwConfig and fires lwconfig, and re-fires guard
            // messages as lwguard; this file posts no messages to it.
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
            // Registered after the setup script, this replaces the config object with one
            // requesting 60 fps.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__lwConfig = { fps: 60 };");
            // Maps the wallpaper.local host onto the wallpaper's folder, so index.html and its
            // relative assets load from disk over https.
            core.SetVirtualHostNameToFolderMapping("wallpaper.local", wp.Dir,
                CoreWebView2HostResourceAccessKind.Allow);
            var loaded = new TaskCompletionSource<bool>();
            // TrySetResult tolerates repeated completion events; whether navigation succeeded is
            // not inspected later.
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            // Invariant formatting keeps a dot decimal in cy on any culture, and the ticks value
            // makes every render's URL distinct.
            core.Navigate(FormattableString.Invariant(
                $"https://wallpaper.local/index.html?mode=still&cy={cy:0.###}&size=0.2&v={DateTime.Now.Ticks}"));
            // Rendering goes on after at most 10 seconds even if navigation never completes, then
            // waits a further 1.5 seconds before the first pose.
            await Task.WhenAny(loaded.Task, Task.Delay(10000));
            await Task.Delay(1500);

            // Leftovers from an interrupted earlier run are removed first, so the temporary folder
            // holds only this render's files.
            string tmp = SecurePaths.Frames + ".new";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            // Each sequence numbers its files from 000 with three digits, for example idle-000.png
            // to idle-083.png for 84 states.
            int i = 0;
            foreach (var st in IdleStates(layout))
                await CaptureAsync(core, st, crop, Path.Combine(tmp, $"idle-{i++:000}.png"));
            i = 0;
            foreach (var st in AngryStates(layout))
                await CaptureAsync(core, st, crop, Path.Combine(tmp, $"angry-{i++:000}.png"));

            // Written after every frame, so a folder that carries a stamp always has its complete
            // frame set.
            File.WriteAllText(Path.Combine(tmp, "layout.json"), JsonSerializer.Serialize(layout));
            File.WriteAllText(Path.Combine(tmp, "for.txt"), Stamp(wp));

            // The frames are replaced as one folder so the lock screen never
            // reads a mix of two wallpapers.
            if (Directory.Exists(SecurePaths.Frames)) Directory.Delete(SecurePaths.Frames, true);
            // Between the delete and this move no frames folder exists, so ReadyFor returns false
            // during that gap.
            Directory.Move(tmp, SecurePaths.Frames);
        }
        finally { form.Close(); }
    }

    /// <summary>
    /// Renders a non-eye wallpaper as one looping idle sequence at scene times starting at 12
    /// seconds, crops a full-width top band, cross-fades the loop's end into its start and fades
    /// the band's bottom. It then swaps the folder in like RenderAsync; the page setup matches
    /// RenderAsync except that the URL carries lock=1 instead of the eye position and size.
    /// </summary>
    static async Task RenderSceneAsync(WallpaperInfo wp)
    {
        OverlayLayout layout = SceneLayout;
        var disp = Displays.PrimaryBounds;
        // For example, with Height 0.42 a 1080-pixel-high display gives a band 453 pixels high.
        Rectangle crop = new(0, 0, disp.Width, (int)(disp.Height * layout.Height));
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            BackColor = Color.Black,
            Bounds = new Rectangle(-32000, -32000, disp.Width, disp.Height),
            AutoScaleMode = AutoScaleMode.None
        };
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        form.Controls.Add(web);
        form.Show();
        try
        {
            await web.EnsureCoreWebView2Async(await WebHost.Env);
            var core = web.CoreWebView2;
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
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__lwConfig = { fps: 60 };");
            core.SetVirtualHostNameToFolderMapping("wallpaper.local", wp.Dir,
                CoreWebView2HostResourceAccessKind.Allow);
            var loaded = new TaskCompletionSource<bool>();
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            core.Navigate("https://wallpaper.local/index.html?mode=still&lock=1&v=" + DateTime.Now.Ticks);
            await Task.WhenAny(loaded.Task, Task.Delay(10000));
            await Task.Delay(1500);

            string tmp = SecurePaths.Frames + ".new";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            // Every saved scene frame gets its bottom fade and is written as idle-NNN.png into the
            // temporary folder.
            void SaveFrame(Bitmap frame, int index)
            {
                FadeSceneEdge(frame);
                frame.Save(Path.Combine(tmp, $"idle-{index:000}.png"), ImageFormat.Png);
            }

            // The first blend captures are only kept in from. Captures blend to hold-1 are saved
            // under their own index. Captures hold to hold+blend-1 are mixed with from[i-hold] and
            // saved under i-hold, which fills indexes 0 to blend-1. The last saved frame is then
            // followed, on loop, by a capture taken one frame period later.
            int hold = layout.IdleFrames;
            int blend = SceneFadeFrames;
            var from = new Bitmap[blend];
            try
            {
                for (int i = 0; i < hold + blend; i++)
                {
                    // Each capture is one frame period later in scene time; for example, at 60 fps
                    // capture 30 is taken at t 12.5.
                    Bitmap raw = await CaptureSceneAsync(core, 12 + i / (double)layout.Fps, crop);
                    // from owns these bitmaps until the finally below disposes them.
                    if (i < blend) from[i] = raw;
                    else if (i < hold)
                    {
                        using Bitmap bmp = raw;
                        SaveFrame(bmp, i);
                    }
                    else
                    {
                        // The weight runs from 0 at i = hold, a pure new capture, up to 11/12
                        // toward from[i-hold]. For example, with blend 12, capture hold+3 is 75
                        // percent itself and 25 percent from[3], and it is saved as idle-003.
                        using (raw)
                        {
                            using Bitmap bmp = Blend(raw, from[i - hold], (i - hold) / (double)blend);
                            SaveFrame(bmp, i - hold);
                        }
                    }
                }
            }
            finally
            {
                // Disposes the held start captures even when a capture throws; slots never filled
                // stay null and are skipped.
                foreach (var frame in from) frame?.Dispose();
            }

            File.WriteAllText(Path.Combine(tmp, "layout.json"), JsonSerializer.Serialize(layout));
            File.WriteAllText(Path.Combine(tmp, "for.txt"), Stamp(wp));
            if (Directory.Exists(SecurePaths.Frames)) Directory.Delete(SecurePaths.Frames, true);
            Directory.Move(tmp, SecurePaths.Frames);
        }
        finally { form.Close(); }
    }

    /// <summary>
    /// Asks the page to draw scene time t if it defines __lwStill, waits 70 ms, captures the whole
    /// view as PNG and returns a new cropped bitmap, which the caller owns and disposes.
    /// </summary>
    static async Task<Bitmap> CaptureSceneAsync(CoreWebView2 core, double t, Rectangle crop)
    {
        await core.ExecuteScriptAsync(FormattableString.Invariant($"window.__lwStill && window.__lwStill({{t:{t}}})"));
        await Task.Delay(70);
        using var ms = new MemoryStream();
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
        ms.Position = 0;
        using Bitmap src = new(ms);
        Bitmap dst = new(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(dst);
        // The source and destination rectangles have the same size, so the crop is copied pixel
        // for pixel without scaling.
        g.DrawImage(src, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
        return dst;
    }

    /// <summary>
    /// Mixes a toward b by k per byte, over all four channels including alpha, as a + (b - a) * k
    /// truncated; for example, a 200, b 100 and k 0.25 give 175. b must be a's size, because it is
    /// locked and read with a's rectangle and stride.
    /// </summary>
    static Bitmap Blend(Bitmap a, Bitmap b, double k)
    {
        Bitmap dst = new(a.Width, a.Height, PixelFormat.Format32bppArgb);
        Rectangle r = new(0, 0, a.Width, a.Height);
        var da = a.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var db = b.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var dd = dst.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        int n = da.Stride * a.Height;
        var pa = new byte[n]; var pb = new byte[n];
        System.Runtime.InteropServices.Marshal.Copy(da.Scan0, pa, 0, n);
        System.Runtime.InteropServices.Marshal.Copy(db.Scan0, pb, 0, n);
        for (int i = 0; i < n; i++) pa[i] = (byte)(pa[i] + (pb[i] - pa[i]) * k);
        System.Runtime.InteropServices.Marshal.Copy(pa, 0, dd.Scan0, n);
        a.UnlockBits(da); b.UnlockBits(db); dst.UnlockBits(dd);
        return dst;
    }

    /// <summary>
    /// Sets each pixel's alpha by row only and leaves the colour bytes unchanged; in 32bppArgb each
    /// pixel is four bytes and byte 3 is alpha.
    /// </summary>
    static void FadeSceneEdge(Bitmap bmp)
    {
        var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        int w = bmp.Width, h = bmp.Height;
        var pixels = new byte[d.Stride * h];
        System.Runtime.InteropServices.Marshal.Copy(d.Scan0, pixels, 0, pixels.Length);
        for (int y = 0; y < h; y++)
        {
            // Rows in the top 82 percent stay opaque and the rest ease to transparent; for
            // example, with h 100, row 91 gives alpha 127.
            byte alpha = (byte)(255 * Fade(y / (double)h, 0.82));
            for (int x = 0; x < w; x++) pixels[y * d.Stride + x * 4 + 3] = alpha;
        }
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, d.Scan0, pixels.Length);
        bmp.UnlockBits(d);
    }

    /// <summary>
    /// Poses the eye page with one state, waits 70 ms so the pose is drawn before capture, then
    /// captures, crops, feathers and saves the PNG to path.
    /// </summary>
    static async Task CaptureAsync(CoreWebView2 core, State st, Rectangle crop, string path)
    {
        // Invariant formatting keeps dot decimals in the JavaScript object literal on any culture,
        // and the doubled braces produce literal braces.
        var script = FormattableString.Invariant(
            $"window.__lwStill({{gx:{st.Gx},gy:{st.Gy},open:{st.Open},angry:{st.Angry},t:{st.T}}})");
        await core.ExecuteScriptAsync(script);
        await Task.Delay(70);

        using var ms = new MemoryStream();
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
        ms.Position = 0;
        using var src = new Bitmap(ms);

        using Bitmap dst = new(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(dst))
        {
            g.DrawImage(src, new Rectangle(0, 0, crop.Width, crop.Height),
                crop, GraphicsUnit.Pixel);
        }
        FadeEdges(dst);
        dst.Save(path, ImageFormat.Png);
    }

    /// Feathers the edges of the frame into transparency.
    static void FadeEdges(Bitmap bmp)
    {
        // Alpha is the product of a horizontal and a vertical fade, with dx and the size of dy
        // running from 0 at the centre to 1 at the border. Sideways the fade starts at 72 percent
        // of the half-width, upward at 60 percent, downward only at 95 percent. For example, a
        // pixel at dx 0.86 on the centre row gets alpha 127; existing alpha is overwritten.
        var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        int w = bmp.Width, h = bmp.Height;
        var buf = new byte[d.Stride * h];
        System.Runtime.InteropServices.Marshal.Copy(d.Scan0, buf, 0, buf.Length);
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            double dx = Math.Abs(x - w / 2.0) / (w / 2.0);
            double dy = (y - h / 2.0) / (h / 2.0);
            double hor = Fade(dx, 0.72);
            double vert = dy < 0 ? Fade(-dy, 0.6) : Fade(dy, 0.95);
            double k = hor * vert;
            buf[y * d.Stride + x * 4 + 3] = (byte)(255 * k);
        }
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, d.Scan0, buf.Length);
        bmp.UnlockBits(d);
    }

    /// <summary>
    /// Returns 1 while v is at most from and 0 from v 1 onward, with a smoothstep in between; for
    /// example, v 0.86 with from 0.72 gives x 0.5 and a result of 0.5.
    /// </summary>
    static double Fade(double v, double from)
    {
        double x = Math.Clamp((1 - v) / (1 - from), 0.0, 1.0);
        return x * x * (3 - 2 * x); // smoothstep keeps the gradient visually continuous
    }

    /// <summary>
    /// Eases from a to b by smoothstep; t is clamped to 0..1, so the result stays between a and b
    /// and holds the end value outside the segment.
    /// </summary>
    static double Smooth(double a, double b, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        t = t * t * (3 - 2 * t);
        return a + (b - a) * t;
    }

    /// <summary>
    /// Idle gaze path: keyframe times in seconds (kt) are paired with horizontal gaze values (kx)
    /// and eased within each segment, going 0, -0.35, hold, +0.35, hold, back to 0 by 7 seconds.
    /// </summary>
    static IEnumerable<State> IdleStates(OverlayLayout layout)
    {
        double[] kt = { 0, 1.2, 2.0, 2.8, 4.0, 4.8, 5.8, 7.0 };
        double[] kx = { 0, 0, -0.35, -0.35, 0.35, 0.35, 0, 0 };
        for (int i = 0; i < layout.IdleFrames; i++)
        {
            double t = i / (double)layout.Fps;
            double gx = 0;
            // For t 1.6 the segment is 1.2 to 2.0 at fraction 0.5, which smoothstep keeps at 0.5,
            // so gx is -0.175; times past 7 seconds match no segment and keep gx 0.
            for (int k = 0; k < kt.Length - 1; k++)
                if (t >= kt[k] && t <= kt[k + 1])
                { gx = Smooth(kx[k], kx[k + 1], (t - kt[k]) / (kt[k + 1] - kt[k])); break; }
            // The blink is a triangle centred at 6.3 s, 0.17 s wide on each side: 1 at 6.3 s,
            // where open drops to 0.05, and 0 outside 6.13 to 6.47 s.
            double blink = Math.Abs(t - 6.3) < 0.17 ? 1 - Math.Abs(t - 6.3) / 0.17 : 0;
            // Gy stays 0.10 and Angry stays 0 for every idle frame.
            yield return new State(gx, 0.10, 1 - 0.95 * blink, 0, t);
        }
    }

    /// <summary>
    /// Angry eases from 0 to 1 over 0.3 s. Open rises to 1.12 by 0.12 s, holds there until 0.25 s
    /// because Smooth clamps, then eases to 0.8 by 0.55 s. The gaze gets a small sine and cosine
    /// jitter around (0, 0.03), and page time starts at 10 s.
    /// </summary>
    static IEnumerable<State> AngryStates(OverlayLayout layout)
    {
        for (int i = 0; i < layout.AngryFrames; i++)
        {
            double t = i / (double)layout.Fps;
            double eye = Smooth(0, 1, t / 0.3);
            double open = t < 0.25 ? Smooth(1, 1.12, t / 0.12) : Smooth(1.12, 0.8, (t - 0.25) / 0.3);
            yield return new State(
                Math.Sin(t * 27) * 0.015,
                0.03 + Math.Cos(t * 34) * 0.010,
                open, eye, 10 + t);
        }
    }

    /// <summary>
    /// One pose for __lwStill; its fields go into the script as gx, gy, open, angry and t.
    /// </summary>
    private sealed record State(double Gx, double Gy, double Open, double Angry, double T);
}
