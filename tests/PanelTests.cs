using Windows.System.UserProfile;
using Xunit;

namespace EvneVia.Tests;

public class PanelTests
{
    [Fact]
    public void StoreInstall_OfAPremiumWallpaper_WithoutALicence_IsRefused()
    {
        Support.Clear();
        var premium = new StoreWallpaper("night-sky", "Night sky", "", null, false, null, null, new Dictionary<string, string>());
        var message = Support.OnUi(async () =>
        {
            using var panel = new SettingsForm();
            return await panel.InstallFromStoreAsync(premium);
        });
        Assert.Equal("هذه الخلفية مميزة: فعّل الترخيص لتثبيتها.", message);
        Assert.False(Directory.Exists(Path.Combine(Paths.Store, "night-sky")));
    }

    [Fact]
    public void UseOnLockScreen_WritesEye_TrueWhenFramesAreBaked_AndFalseWhenBakingFails()
    {
        Support.Clear();
        var wp = Support.CopyOfShippedWallpaper();
        new SecureOptions(Eye: false).Write();
        var (baked, failed) = Support.OnUi(async () =>
        {
            using var panel = new SettingsForm();
            await panel.UseOnLockScreenAsync(wp);
            var afterBake = SecureOptions.Read().Eye && LockFrames.ReadyFor(wp) && File.Exists(LockScreen.Picture);
            // Stale frames and a file where the bake puts its temporary folder make the next bake fail.
            File.SetLastWriteTimeUtc(Path.Combine(wp.Dir, "index.html"), DateTime.UtcNow.AddMinutes(1));
            File.WriteAllText(SecurePaths.Frames + ".new", "");
            var message = await panel.UseOnLockScreenAsync(wp);
            return (afterBake, message);
        });
        Assert.True(baked);
        Assert.False(SecureOptions.Read().Eye);
        Assert.Equal("تم وضع الخلفية، لكن تعذّر تحضير العين.", failed);
    }

    [Fact]
    public void TrayApp_InTheBackground_ShowsThePanelOnlyOnTheShowEvent_AndEndsOnTheQuitEvent()
    {
        Support.Clear();
        var ended = new ManualResetEventSlim();
        var tray = Support.OnUi(() =>
        {
            var app = new TrayApp(background: true);
            app.ThreadExit += (_, _) => ended.Set();
            return Task.FromResult(app);
        });
        Assert.Null(Support.OnUi(() => Task.FromResult(tray.Panel)));

        EventWaitHandle.OpenExisting(Program.ShowEventName).Set();
        Assert.True(SpinWait.SpinUntil(() => Support.OnUi(() => Task.FromResult(tray.Panel?.Visible == true)), 5000));

        EventWaitHandle.OpenExisting(Program.QuitEventName).Set();
        Assert.True(ended.Wait(5000));
        Assert.True(Support.OnUi(() => Task.FromResult(tray.Panel!.IsDisposed)));
    }

    [Fact]
    public void TrayApp_InTheForeground_ShowsThePanelAtStart()
    {
        Support.Clear();
        var visible = Support.OnUi(() =>
        {
            var app = new TrayApp(background: false);
            var shown = app.Panel?.Visible == true;
            app.ExitThread();
            return Task.FromResult(shown);
        });
        Assert.True(visible);
    }
}
