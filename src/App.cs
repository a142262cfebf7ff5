/*
 * Small pieces the rest of the app shares: the per-user folders, the app log with its crash
 * guards, the autostart entry, the primary display's bounds, the one WebView2 environment and the
 * WinForms start-up settings.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace EvneVia;

/// <summary>Per-user folders, and the wallpapers that ship beside the executable.</summary>
static class Paths
{
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvneVia");
    /// <summary>Wallpapers downloaded from the store, one folder per id.</summary>
    public static string Store => Path.Combine(Data, "store");
    public static string Wallpapers => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wallpapers");
}

static class AppLog
{
    static string FilePath => Path.Combine(Paths.Data, "app.log");

    /// <summary>Appends one timestamped line to app.log; a failed write is ignored.</summary>
    public static void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
        }
        catch { }
    }

    /// <summary>Logs every exception that nothing caught, tagged with the process mode.</summary>
    public static void InstallCrashGuards(string mode)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write($"[{mode}] crash: {e.ExceptionObject}");
        Application.ThreadException += (_, e) => Write($"[{mode}] ui thread: {e.Exception}");
        TaskScheduler.UnobservedTaskException += (_, e) => Write($"[{mode}] task: {e.Exception}");
    }
}

/// <summary>Starts the app hidden in the tray when the current user signs in.</summary>
static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "EvneVia";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue(Name, false);
        }
    }
}

static class Displays
{
    public static System.Drawing.Rectangle PrimaryBounds => Screen.PrimaryScreen.Bounds;
}

/// <summary>One WebView2 environment for every render, its browser data kept in Data\WebView2.</summary>
static class WebHost
{
    public static readonly Task<CoreWebView2Environment> Env =
        CoreWebView2Environment.CreateAsync(null, Path.Combine(Paths.Data, "WebView2"));
}

/// <summary>What the WinForms project template generates for start-up.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
