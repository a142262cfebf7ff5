using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace EvneVia.Tests;

public class ServiceTests
{
    static void ApplyOptions(LockEyeService service) =>
        typeof(LockEyeService).GetMethod("ApplyOptions", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null);

    static object? NoLockScreen()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SecureOptions.PolicyKey);
        return key?.GetValue("NoLockScreen");
    }

    [Fact]
    public void ApplyOptions_SetsNoLockScreenWithMarker_AndClearsOnlyWhatItSet()
    {
        Support.Clear();
        Registry.LocalMachine.DeleteSubKeyTree(SecureOptions.PolicyKey, false);
        ApplyOptions(new LockEyeService());
        Assert.Equal(1, NoLockScreen());
        Assert.True(File.Exists(SecurePaths.NoLockScreenMarker));

        new SecureOptions(SkipClock: false).Write();
        ApplyOptions(new LockEyeService());
        Assert.Null(NoLockScreen());
        Assert.False(File.Exists(SecurePaths.NoLockScreenMarker));

        // A value someone else set, with no marker, is left alone either way.
        using (var key = Registry.LocalMachine.CreateSubKey(SecureOptions.PolicyKey)) key.SetValue("NoLockScreen", 1);
        ApplyOptions(new LockEyeService());
        new SecureOptions(SkipClock: true).Write();
        ApplyOptions(new LockEyeService());
        Assert.Equal(1, NoLockScreen());
        Assert.False(File.Exists(SecurePaths.NoLockScreenMarker));
    }

    [Fact]
    public void FailedSignIn_InTheSecurityLog_IsRelayedThroughTheFailEvent()
    {
        Support.Clear();
        var service = new LockEyeService();
        typeof(LockEyeService).GetMethod("StartFailWatcher", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null);
        var signal = (EventWaitHandle)typeof(LockEyeService).GetField("_failSignal", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;

        File.AppendAllText(Path.Combine(Support.StandIns, "Security.events"), "4624 signed in\n");
        Assert.False(signal.WaitOne(1500));
        File.AppendAllText(Path.Combine(Support.StandIns, "Security.events"), "4625 failed\n");
        Assert.True(signal.WaitOne(3000));
        Assert.Contains("failed sign-in seen", File.ReadAllText(SecurePaths.Log));
    }
}
