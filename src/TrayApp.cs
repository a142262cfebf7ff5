/*
 * The interactive copy's life in the tray. TrayApp owns the tray icon and the three named events
 * that a second launch or the installer sets: show the panel, show the guard preview (the
 * --lockoverlay overlay on the desktop for ten seconds) and quit. Each event is waited on by the
 * thread pool and handled on the UI thread. The store is refreshed once at start.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EvneVia;

internal sealed class TrayApp : ApplicationContext
{
    readonly NotifyIcon _icon;
    /// <summary>A control that never shows, created on the UI thread so waits can post back to it.</summary>
    readonly Control _ui = new();
    readonly List<(EventWaitHandle Event, RegisteredWaitHandle Wait)> _events = new();
    SettingsForm? _panel;

    public TrayApp(bool background)
    {
        _ui.CreateControl();
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("فتح الإعدادات", null, (_, _) => ShowPanel());
        menu.Items.Add("خروج", null, (_, _) => ExitThread());
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "EvneVia", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowPanel();

        Listen(Program.ShowEventName, ShowPanel);
        Listen(Program.GuardPreviewEventName, ShowGuardPreview);
        Listen(Program.QuitEventName, ExitThread);

        if (!background) ShowPanel();
        _ = Store.RefreshAsync();
    }

    internal SettingsForm? Panel => _panel;

    void Listen(string name, Action action)
    {
        var e = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        var wait = ThreadPool.RegisterWaitForSingleObject(e, (_, _) => _ui.BeginInvoke(action), null, Timeout.Infinite, false);
        _events.Add((e, wait));
    }

    void ShowPanel()
    {
        if (_panel is null || _panel.IsDisposed) _panel = new SettingsForm();
        _panel.Show();
        _panel.WindowState = FormWindowState.Normal;
        _panel.Activate();
    }

    /// <summary>The same overlay the service starts at the lock screen, shown here for ten seconds.</summary>
    void ShowGuardPreview()
    {
        try
        {
            var overlay = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--lockoverlay") { UseShellExecute = false })!;
            var timer = new System.Windows.Forms.Timer { Interval = 10000 };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                try { if (!overlay.HasExited) overlay.Kill(); } catch { }
                overlay.Dispose();
            };
            timer.Start();
        }
        catch (Exception ex) { AppLog.Write("guard preview: " + ex.Message); }
    }

    protected override void ExitThreadCore()
    {
        foreach (var (e, wait) in _events) { wait.Unregister(null); e.Dispose(); }
        _events.Clear();
        _icon.Visible = false;
        _icon.Dispose();
        _panel?.Close();
        _ui.Dispose();
        base.ExitThreadCore();
    }
}
