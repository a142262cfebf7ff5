using System.Reflection;
using System.Text.Json;
using Windows.System.UserProfile;
using Xunit;

namespace EvneVia.Tests;

public class LockScreenTests
{
    [Fact]
    public void LockScreenImage_BacksUpOnce_Sets_AndRestores()
    {
        Support.Clear();
        if (File.Exists(LockScreen.Picture)) File.Delete(LockScreen.Picture);
        var wp = WallpaperInfo.Read(Path.Combine(Paths.Wallpapers, "night-eye"))!;
        Support.OnUi(async () =>
        {
            await LockScreenImage.BackupOriginalAsync();
            var original = File.ReadAllBytes(LockScreenImage.OriginalBackup);
            var rendered = await LockScreenImage.RenderAsync(wp);
            await LockScreenImage.SetAsync(rendered!);
            Assert.Equal(File.ReadAllBytes(rendered!), File.ReadAllBytes(LockScreen.Picture));

            await LockScreenImage.BackupOriginalAsync();
            Assert.Equal(original, File.ReadAllBytes(LockScreenImage.OriginalBackup));

            await LockScreenImage.RestoreOriginalAsync();
            Assert.Equal(original, File.ReadAllBytes(LockScreen.Picture));
            Assert.False(File.Exists(LockScreenImage.OriginalBackup));
            return 0;
        });
    }

    [Fact]
    public void LockFrames_BakesIdleAndAngryFrames_UntilIndexHtmlChanges()
    {
        Support.Clear();
        var wp = Support.CopyOfShippedWallpaper();
        Support.OnUi(async () => { await LockFrames.RenderAsync(wp); return 0; });

        Assert.Equal(OverlayLayout.Default.IdleFrames, Directory.GetFiles(SecurePaths.Frames, "idle-*.png").Length);
        Assert.Equal(OverlayLayout.Default.AngryFrames, Directory.GetFiles(SecurePaths.Frames, "angry-*.png").Length);
        Assert.Equal(OverlayLayout.Default, JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(Path.Combine(SecurePaths.Frames, "layout.json"))));
        Assert.True(LockFrames.ReadyFor(wp));

        File.SetLastWriteTimeUtc(Path.Combine(wp.Dir, "index.html"), DateTime.UtcNow.AddMinutes(1));
        Assert.False(LockFrames.ReadyFor(wp));
    }

    [Fact]
    public void LockOverlay_PlaysIdleFrames_AndTurnsAngryOnAFailedSignIn()
    {
        Support.Clear();
        var wp = Support.CopyOfShippedWallpaper();
        using var fail = new EventWaitHandleSecurityHelper().Create(SecurePaths.FailEventName);
        Support.OnUi(async () =>
        {
            await LockFrames.RenderAsync(wp);
            var overlay = new SecureOverlayForm();
            object Field(string name) => typeof(SecureOverlayForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(overlay)!;
            overlay.Show();
            try
            {
                await Task.Delay(600);
                Assert.False((bool)Field("_angryMode"));
                Assert.True((int)Field("_frame") > 2);

                fail.Set();
                await Task.Delay(600);
                Assert.True((bool)Field("_angryMode"));
                Assert.Contains("overlay: wrong password", File.ReadAllText(SecurePaths.Log));
            }
            finally
            {
                // Its timer outlives the form; the program's overlay process ends with the form.
                ((System.Windows.Forms.Timer)Field("_timer")).Stop();
                overlay.Close();
            }
            return 0;
        });
    }

    [Fact]
    public void LockDisplayTimeout_SetThenRead_ThroughPowercfg_AndItsFailureThrows()
    {
        LockDisplayTimeout.Set(300, 45);
        Assert.Equal((300, 45), LockDisplayTimeout.Read());

        Environment.SetEnvironmentVariable("EVNEVIA_POWERCFG_FAIL", "1");
        try { Assert.Throws<InvalidOperationException>(() => LockDisplayTimeout.Read()); }
        finally { Environment.SetEnvironmentVariable("EVNEVIA_POWERCFG_FAIL", null); }
    }

    [Fact]
    public async Task SignInBlur_SetDisabled_IsReadBack_ThroughRegExe()
    {
        Assert.True(await SignInBlur.SetDisabledAsync(true));
        Assert.True(SignInBlur.IsDisabled());
        Assert.True(await SignInBlur.SetDisabledAsync(false));
        Assert.False(SignInBlur.IsDisabled());
    }
}
