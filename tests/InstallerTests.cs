using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace EvneVia.Tests;

public class InstallerTests
{
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvneVia";
    const string BlurKey = @"SOFTWARE\Policies\Microsoft\Windows\System";

    static string Services => File.Exists(Path.Combine(Support.StandIns, "sc-services.txt"))
        ? File.ReadAllText(Path.Combine(Support.StandIns, "sc-services.txt")) : "";

    static void AuditFailures(string onOrOff) =>
        Process.Start(new ProcessStartInfo("auditpol.exe", $"/set /subcategory:{SecurePaths.LogonAuditGuid} /failure:{onOrOff}") { UseShellExecute = false })!.WaitForExit();

    /// <summary>Runs EvneVia.exe as the program itself starts, in the given working folder.</summary>
    static int Run(string exe, string args, string workingFolder)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false, WorkingDirectory = workingFolder })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void InstallThenUninstall_ThroughTheStandIns_UndoesWhatTheServiceChanged()
    {
        Support.Clear();
        // The setup is the built program under another name. Under Mono Program Files is "", so
        // the install folder is EvneVia in the working folder.
        var work = Path.Combine(Path.GetTempPath(), "evnevia-install-" + Guid.NewGuid().ToString("N"));
        var setup = Path.Combine(work, "setup");
        Directory.CreateDirectory(Path.Combine(setup, "wallpapers", "night-eye"));
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(file, Path.Combine(setup, Path.GetFileName(file).Replace("EvneVia.exe", "EvneVia-Setup.exe")));
        File.WriteAllText(Path.Combine(setup, "wallpapers", "night-eye", "index.html"), "<html></html>");
        var installed = Path.Combine(work, "EvneVia");

        Assert.Equal(1, Run(Path.Combine(setup, "EvneVia-Setup.exe"), "--install-elevated " + Path.Combine(work, "missing"), work));
        Assert.Equal(0, Run(Path.Combine(setup, "EvneVia-Setup.exe"), $"--install-elevated \"{setup}\"", work));
        Assert.True(File.Exists(Path.Combine(installed, "EvneVia.exe")));
        Assert.False(File.Exists(Path.Combine(installed, "EvneVia-Setup.exe")));
        Assert.True(File.Exists(Path.Combine(installed, "wallpapers", "night-eye", "index.html")));
        Assert.Contains("EvneViaLockEye\tauto\tRUNNING", Services);
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey)!)
        {
            Assert.Equal(Program.Version, key.GetValue("DisplayVersion"));
            Assert.Equal("\"EvneVia/EvneVia.exe\" --uninstall", key.GetValue("UninstallString"));
        }

        // What the service changes, with the markers it leaves: failure auditing was off before.
        var auditBefore = SecurePaths.AuditState()!;
        AuditFailures("enable");
        File.WriteAllText(SecurePaths.AuditMarker, auditBefore);
        using (var key = Registry.LocalMachine.CreateSubKey(SecureOptions.PolicyKey)) key.SetValue("NoLockScreen", 1);
        File.WriteAllText(SecurePaths.NoLockScreenMarker, "set");
        using (var key = Registry.LocalMachine.CreateSubKey(BlurKey)) key.SetValue("DisableAcrylicBackgroundOnLogon", 1);

        Assert.Equal(0, Run(Path.Combine(installed, "EvneVia.exe"), "--uninstall-elevated restore-signin-blur", work));
        Assert.Equal(auditBefore, SecurePaths.AuditState());
        Assert.Null(Registry.LocalMachine.OpenSubKey(SecureOptions.PolicyKey)?.GetValue("NoLockScreen"));
        Assert.False(SignInBlur.IsDisabled());
        Assert.DoesNotContain("EvneViaLockEye", Services);
        Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        Assert.False(Directory.Exists(installed));
        Assert.False(Directory.Exists(SecurePaths.Root));
        Directory.Delete(work, true);
    }

    [Fact]
    public void RemoveOldInstall_DeletesLiveWall_KeepsItsOptions_AndThenFindsNothing()
    {
        Support.Clear();
        const string oldUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LiveWall";
        var oldData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LiveWall");
        void PlantOldData()
        {
            Directory.CreateDirectory(Path.Combine(oldData, "shared"));
            File.WriteAllText(Path.Combine(oldData, "shared", "options.json"), "{\"SkipClock\":false}");
            File.WriteAllText(Path.Combine(oldData, "audit-enabled-by-livewall.txt"), "Success");
        }
        // A folder that a standard user made (here, one that nobody owns) is removed, and nothing is taken from it.
        PlantOldData();
        Process.Start("chown", "-R nobody " + oldData)!.WaitForExit();
        Migration.RemoveOldInstall(_ => { });
        Assert.False(Directory.Exists(oldData));
        Assert.False(File.Exists(SecureOptions.FilePath));
        Assert.False(File.Exists(SecurePaths.AuditMarker));

        PlantOldData();
        Registry.LocalMachine.CreateSubKey(oldUninstallKey)!.Dispose();
        File.AppendAllText(Path.Combine(Support.StandIns, "sc-services.txt"), "LiveWallLockEye\tauto\tRUNNING\tLiveWall.exe --service\n");
        // Under Mono Program Files is "", so the old program folder is LiveWall in the working folder.
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evnevia-migrate-" + Guid.NewGuid().ToString("N"))).FullName;
        var oldProgram = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LiveWall"));
        Directory.CreateDirectory(oldProgram);
        var log = new List<string>();
        try { Migration.RemoveOldInstall(log.Add); }
        finally { Environment.CurrentDirectory = cwd; }

        Assert.Equal(new[] { "migrate: removing LiveWall", "migrate: LiveWall removed" }, log);
        Assert.Contains("sc.exe stop LiveWallLockEye -> 0", File.ReadAllText(Path.Combine(Support.StandIns, "sc.log")));
        Assert.DoesNotContain("LiveWallLockEye", Services);
        Assert.False(Directory.Exists(oldData));
        Assert.False(Directory.Exists(oldProgram));
        Assert.Null(Registry.LocalMachine.OpenSubKey(oldUninstallKey));
        Assert.Equal("{\"SkipClock\":false}", File.ReadAllText(SecureOptions.FilePath));
        Assert.Equal("Success", File.ReadAllText(SecurePaths.AuditMarker));

        Migration.RemoveOldInstall(log.Add);
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void UninstallElevated_LeavesWhatTheServiceDidNotChange()
    {
        Support.Clear();
        AuditFailures("enable");
        using (var key = Registry.LocalMachine.CreateSubKey(SecureOptions.PolicyKey)) key.SetValue("NoLockScreen", 1);
        using (var key = Registry.LocalMachine.CreateSubKey(BlurKey)) key.SetValue("DisableAcrylicBackgroundOnLogon", 1);
        var auditBefore = SecurePaths.AuditState();

        Assert.Equal(0, Installer.UninstallElevated(restoreSigninBlur: false));
        Assert.Equal(auditBefore, SecurePaths.AuditState());
        Assert.Equal(1, Registry.LocalMachine.OpenSubKey(SecureOptions.PolicyKey)!.GetValue("NoLockScreen"));
        Assert.True(SignInBlur.IsDisabled());
        AuditFailures("disable");
    }

    [Fact]
    public void Watchdog_LocksOnceTheProcessEnds_AndNotForAnUnknownPid()
    {
        var log = Path.Combine(Support.StandIns, "lockworkstation.log");
        if (File.Exists(log)) File.Delete(log);
        using var sleeper = Process.Start("sleep", "1")!;
        WinLock.RunWatchdog(sleeper.Id);
        Assert.True(sleeper.HasExited);
        Assert.Single(File.ReadAllLines(log));

        WinLock.RunWatchdog(int.MaxValue);
        Assert.Single(File.ReadAllLines(log));
    }
}
