/*
 * Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.WinForms and .Core), which is a
 * browser engine and does not exist under Mono. It is not a renderer: it keeps the members that
 * EvneVia calls, maps a virtual host name onto a folder, completes a navigation (successfully
 * when the mapped folder holds the page), runs no script, and captures the control as it is
 * drawn: its background colour, the title of the page it was sent to and the last script it was
 * asked to run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; }

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            var folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }

        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    }

    public sealed class CoreWebView2
    {
        private readonly Control _view;
        private readonly System.Collections.Generic.Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control view) => _view = view;

        /// <summary>The title of the last page navigated to, drawn by the control.</summary>
        internal string Title { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult(Guid.NewGuid().ToString());

        /// <summary>The last script asked for, drawn by the control.</summary>
        internal string LastScript { get; private set; } = "";

        /// <summary>Scripts do not run here; the result is JSON null, as for a script without a value.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            LastScript = javaScript;
            _view.Invalidate();
            return Task.FromResult("null");
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _hosts[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var target = new Uri(uri);
            var file = _hosts.TryGetValue(target.Host, out var folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'))
                : null;
            var ok = file is not null && File.Exists(file);
            Title = ok ? PageTitle(File.ReadAllText(file!)) : "";
            _view.Invalidate();
            // Completion comes later on the caller's thread, as WebView2 raises it from its message loop.
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            context.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok)), null);
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var bitmap = new Bitmap(Math.Max(1, _view.Width), Math.Max(1, _view.Height));
            _view.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }

        private static string PageTitle(string html)
        {
            var match = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 is null || CoreWebView2.Title.Length == 0) return;
            // In the upper half, where a lock screen's clock and overlay go.
            var area = new Rectangle(0, 0, Width, Height * 6 / 10);
            using var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, Height / 20f));
            using var small = new Font(FontFamily.GenericSansSerif, Math.Max(6, Height / 60f));
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.DrawString(CoreWebView2.Title, font, Brushes.Gray, area, format);
            area.Offset(0, font.Height);
            e.Graphics.DrawString(CoreWebView2.LastScript, small, Brushes.Gray, area, format);
        }
    }
}
