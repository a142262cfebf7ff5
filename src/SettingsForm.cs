/*
 * The settings window that the tray icon opens, right to left in Arabic. Each section runs one
 * job through the class that owns it: the installed wallpapers and the lock-screen picture
 * (LockScreenImage, then LockFrames for the overlay, with SecureOptions.Eye following whether
 * frames exist), the service options, the display timeout and sign-in blur at the lock screen,
 * the store with its update notice, and the licence. Every job ends in a line in the status bar;
 * a failure is logged and shown, never thrown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EvneVia;

internal sealed class SettingsForm : Form
{
    readonly ListBox _installed = new() { Width = 300, Height = 90 };
    readonly CheckBox _skipClock = new() { Text = "تخطّي شاشة الساعة", AutoSize = true };
    readonly NumericUpDown _timeoutAc = new() { Maximum = 86400, Width = 80, RightToLeft = RightToLeft.No };
    readonly NumericUpDown _timeoutDc = new() { Maximum = 86400, Width = 80, RightToLeft = RightToLeft.No };
    readonly CheckBox _blurOff = new() { Text = "إيقاف التمويه خلف شاشة الدخول", AutoSize = true };
    readonly ListView _store = new() { View = View.Details, FullRowSelect = true, Width = 560, Height = 110 };
    readonly LinkLabel _update = new() { AutoSize = true, Visible = false };
    readonly Label _licence = new() { AutoSize = true };
    readonly TextBox _code = new() { Width = 220 };
    readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter };

    public SettingsForm()
    {
        Text = "EvneVia — الإعدادات";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 600);

        _store.Columns.Add("الخلفية", 150);
        _store.Columns.Add("الوصف", 300);
        _store.Columns.Add("النوع", 90);
        _update.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(Store.Update!.Url) { UseShellExecute = true });

        var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        page.Controls.Add(Section("الخلفيات المثبّتة", 165, _installed,
            Button("استخدمها على شاشة القفل", () => _installed.SelectedItem is WallpaperInfo wp ? UseOnLockScreenAsync(wp) : Task.FromResult("اختر خلفية أولاً.")),
            Button("استعادة صورة القفل الأصلية", RestoreOriginalAsync)));
        page.Controls.Add(Section("شاشة القفل", 100, _skipClock,
            new Label { Text = "إطفاء الشاشة بعد (ثوانٍ) — بالكهرباء:", AutoSize = true }, _timeoutAc,
            new Label { Text = "بالبطارية:", AutoSize = true }, _timeoutDc,
            Button("تطبيق", () => Task.FromResult(SetDisplayTimeout())), _blurOff));
        page.Controls.Add(Section("المتجر", 180, _store,
            Button("تثبيت", () => _store.SelectedItems.Count > 0 ? InstallFromStoreAsync((StoreWallpaper)_store.SelectedItems[0].Tag) : Task.FromResult("اختر خلفية من المتجر أولاً.")),
            Button("تحديث القائمة", RefreshStoreAsync), _update));
        page.Controls.Add(Section("الترخيص", 80, _licence, _code, Button("تفعيل", RedeemAsync)));
        page.Controls.Add(new Label { Text = $"EvneVia {Program.Version}   {Program.Copyright}", AutoSize = true });
        Controls.Add(page);
        Controls.Add(_status);

        _skipClock.Checked = SecureOptions.Read().SkipClock;
        _skipClock.CheckedChanged += (_, _) => Run(() => Task.FromResult(WriteSkipClock(_skipClock.Checked)));
        _blurOff.Checked = SignInBlur.IsDisabled();
        _blurOff.CheckedChanged += (_, _) => { if (_blurOff.Checked != SignInBlur.IsDisabled()) Run(SetSignInBlurAsync); };
        Run(() => Task.FromResult(ReadDisplayTimeout()));
        ShowInstalled();
        ShowStore();
        ShowLicence();
    }

    static GroupBox Section(string title, int height, params Control[] controls)
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        flow.Controls.AddRange(controls);
        var box = new GroupBox { Text = title, Width = 590, Height = height };
        box.Controls.Add(flow);
        return box;
    }

    Button Button(string text, Func<Task<string>> job)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => Run(job);
        return button;
    }

    /// <summary>Runs one job and puts its outcome in the status bar.</summary>
    async void Run(Func<Task<string>> job)
    {
        _status.Text = "لحظة…";
        try { _status.Text = await job(); }
        catch (Exception ex)
        {
            AppLog.Write("panel: " + ex);
            _status.Text = "تعذّر ذلك: " + ex.Message;
        }
    }

    void ShowInstalled()
    {
        _installed.Items.Clear();
        foreach (var wp in WallpaperInfo.Installed()) _installed.Items.Add(wp);
        _installed.DisplayMember = nameof(WallpaperInfo.Id);
    }

    void ShowStore()
    {
        _store.Items.Clear();
        foreach (var w in Store.Wallpapers.Where(Store.Available))
            _store.Items.Add(new ListViewItem(new[] { w.Name, w.Description, w.Free ? "مجانية" : "مميزة" }) { Tag = w });
        _update.Visible = Store.Update is not null;
        if (Store.Update is { } update) _update.Text = $"إصدار جديد متاح: {update.Version}";
    }

    void ShowLicence() =>
        _licence.Text = Licence.Current is { Valid: true } info ? $"الترخيص: {info.Plan} ({info.MaskedCode})" : "الترخيص: مجاني";

    /// <summary>
    /// Puts the wallpaper on the lock screen, keeping the first original picture, then bakes the
    /// overlay frames unless they already match it. Eye is written true when frames are ready and
    /// false when baking failed, so the service starts no overlay without frames.
    /// </summary>
    internal async Task<string> UseOnLockScreenAsync(WallpaperInfo wp)
    {
        await LockScreenImage.BackupOriginalAsync();
        var picture = await LockScreenImage.RenderAsync(wp);
        if (picture is null) return "تعذّر تحضير صورة القفل.";
        await LockScreenImage.SetAsync(picture);
        bool eye = true;
        try { if (!LockFrames.ReadyFor(wp)) await LockFrames.RenderAsync(wp); }
        catch (Exception ex)
        {
            AppLog.Write("lock frames: " + ex);
            eye = false;
        }
        (SecureOptions.Read() with { Eye = eye }).Write();
        return eye ? "تم: الخلفية على شاشة القفل والعين جاهزة." : "تم وضع الخلفية، لكن تعذّر تحضير العين.";
    }

    static async Task<string> RestoreOriginalAsync()
    {
        if (!File.Exists(LockScreenImage.OriginalBackup)) return "لا توجد صورة أصلية محفوظة.";
        await LockScreenImage.RestoreOriginalAsync();
        return "تمت استعادة صورة القفل الأصلية.";
    }

    static string WriteSkipClock(bool skip)
    {
        (SecureOptions.Read() with { SkipClock = skip }).Write();
        return skip ? "ستُتخطّى شاشة الساعة." : "ستظهر شاشة الساعة.";
    }

    string ReadDisplayTimeout()
    {
        if (LockDisplayTimeout.Read() is not var (ac, dc)) return "تعذّرت قراءة مهلة الشاشة.";
        _timeoutAc.Value = Math.Min(ac, _timeoutAc.Maximum);
        _timeoutDc.Value = Math.Min(dc, _timeoutDc.Maximum);
        return "";
    }

    string SetDisplayTimeout()
    {
        LockDisplayTimeout.Set((int)_timeoutAc.Value, (int)_timeoutDc.Value);
        return "تم ضبط مهلة الشاشة عند القفل.";
    }

    /// <summary>A declined prompt or a value that did not take puts the box back.</summary>
    async Task<string> SetSignInBlurAsync()
    {
        var disabled = _blurOff.Checked;
        if (await SignInBlur.SetDisabledAsync(disabled))
            return disabled ? "أُوقف التمويه خلف شاشة الدخول." : "أُعيد التمويه خلف شاشة الدخول.";
        _blurOff.Checked = SignInBlur.IsDisabled();
        return "لم يتغيّر التمويه.";
    }

    /// <summary>A wallpaper that is not free needs a valid licence.</summary>
    internal async Task<string> InstallFromStoreAsync(StoreWallpaper w)
    {
        if (!w.Free && !Licence.Premium) return "هذه الخلفية مميزة: فعّل الترخيص لتثبيتها.";
        if (!await Store.InstallAsync(w.Id)) return "تعذّر تثبيت الخلفية. حاول لاحقاً.";
        ShowInstalled();
        ShowStore();
        return $"تم تثبيت {w.Name}.";
    }

    async Task<string> RefreshStoreAsync()
    {
        await Store.RefreshAsync(force: true);
        ShowStore();
        return _store.Items.Count == 0 ? "لا توجد خلفيات جديدة في المتجر." : $"في المتجر {_store.Items.Count} خلفية.";
    }

    async Task<string> RedeemAsync()
    {
        var (_, message) = await Licence.RedeemAsync(_code.Text);
        ShowLicence();
        return message;
    }
}
