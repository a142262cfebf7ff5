/*
 * Installs and removes the app machine-wide. The setup window and the uninstall prompt run as the
 * user and start this same executable elevated, with --install-elevated or --uninstall-elevated,
 * and wait for its exit code. The elevated side copies the setup's folder to Program Files, runs
 * the lock-eye service through sc.exe and writes the Windows uninstall entry, or undoes all of
 * that together with the policies and audit setting the service changed. Per-user state, the
 * autostart entry and the lock-screen picture, is restored by the user's side after an uninstall.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvneVia;

static class Installer
{
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvneVia";
    /// <summary>Win32 error a declined UAC prompt raises.</summary>
    const int ErrorCancelled = 1223;
    const int MoveFileDelayUntilReboot = 4;
    const MessageBoxOptions Rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;

    static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvneVia");
    static string InstalledExe => Path.Combine(InstallDir, "EvneVia.exe");

    public static void RunSetupWindow()
    {
        using var form = new Form
        {
            Text = "تثبيت EvneVia",
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(360, 150),
        };
        var install = new Button { Text = "تثبيت", Dock = DockStyle.Bottom, Height = 40 };
        form.Controls.Add(new Label
        {
            Text = $"EvneVia {Program.Version}\n{Program.Copyright}",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        });
        form.Controls.Add(install);
        form.AcceptButton = install;
        install.Click += (_, _) =>
        {
            var exe = Environment.ProcessPath!;
            try
            {
                var code = RunElevated(exe, $"--install-elevated \"{Path.GetDirectoryName(exe)}\"");
                if (code == 0)
                {
                    Process.Start(InstalledExe);
                    form.Close();
                }
                else MessageBox.Show(form, $"تعذّر تثبيت EvneVia (رمز الخطأ {code}).", "EvneVia",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);
            }
            // A declined UAC prompt leaves the window open so the user can try again.
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled) { }
        };
        Application.Run(form);
    }

    /// <summary>
    /// args[0] is the setup's folder. Its executable is installed as EvneVia.exe, so the installed
    /// copy never opens the setup window whatever the setup file was called.
    /// </summary>
    public static int InstallElevated(string[] args)
    {
        try
        {
            Directory.CreateDirectory(SecurePaths.Root);
            SecurePaths.LogLine($"install {Program.Version} from {args[0]}");
            AskRunningCopyToQuit();
            RunHidden("sc.exe", "stop " + SecurePaths.ServiceName);
            // Removing the predecessor is best effort and never stops the install.
            try { Migration.RemoveOldInstall(SecurePaths.LogLine); }
            catch (Exception e) { SecurePaths.LogLine("install: removing LiveWall failed: " + e.Message); }

            SecurePaths.LogLine("install: copying to " + InstallDir);
            var setupExe = Path.GetFileName(Environment.ProcessPath)!;
            foreach (var file in Directory.GetFiles(args[0], "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(args[0], file);
                if (rel.Equals(setupExe, StringComparison.OrdinalIgnoreCase)) rel = "EvneVia.exe";
                else if (rel.Equals(setupExe + ".config", StringComparison.OrdinalIgnoreCase)) rel = "EvneVia.exe.config";
                var dest = Path.Combine(InstallDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, true);
            }
            Directory.CreateDirectory(SecurePaths.Shared);

            // sc takes each option as "name=" followed by its value as the next argument. A failed
            // create means the service is already there, so its settings are updated instead.
            var config = $"{SecurePaths.ServiceName} binPath= \"\\\"{InstalledExe}\\\" --service\" start= auto";
            if (RunHidden("sc.exe", "create " + config) != 0)
                RunHidden("sc.exe", "config " + config);
            RunHidden("sc.exe", "start " + SecurePaths.ServiceName);

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "EvneVia");
                key.SetValue("DisplayVersion", Program.Version);
                // "© 2026 Northwind Studio" gives "Northwind Studio".
                key.SetValue("Publisher", string.Join(" ", Program.Copyright.Split(' ').Skip(2)));
                key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
                key.SetValue("DisplayIcon", InstalledExe);
            }
            SecurePaths.LogLine("install: done");
            return 0;
        }
        catch (Exception e)
        {
            SecurePaths.LogLine("install failed: " + e);
            return 1;
        }
    }

    public static void Uninstall()
    {
        if (MessageBox.Show("هل تريد إزالة EvneVia من هذا الجهاز؟", "EvneVia", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, Rtl) != DialogResult.Yes)
            return;
        var restoreBlur = SignInBlur.IsDisabled()
            && MessageBox.Show("تمويه الخلفية في شاشة تسجيل الدخول متوقف الآن. هل تريد إعادته؟", "EvneVia",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, Rtl) == DialogResult.Yes;
        // The elevated side deletes this executable's own folder, so the lock-screen library that
        // the restore below needs is loaded while its file is still there.
        _ = typeof(Windows.Storage.StorageFile).Assembly;
        int code;
        try
        {
            code = RunElevated(Environment.ProcessPath!, "--uninstall-elevated" + (restoreBlur ? " restore-signin-blur" : ""));
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled) { return; }
        if (code != 0)
        {
            MessageBox.Show($"تعذّرت إزالة EvneVia (رمز الخطأ {code}).", "EvneVia", MessageBoxButtons.OK,
                MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);
            return;
        }
        // The elevated side may run as another account, so the current user's own settings are
        // undone here.
        Startup.Enabled = false;
        // On the thread pool, so no await inside waits for this blocked UI thread.
        Task.Run(LockScreenImage.RestoreOriginalAsync).GetAwaiter().GetResult();
        MessageBox.Show("تمت إزالة EvneVia.", "EvneVia", MessageBoxButtons.OK, MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1, Rtl);
    }

    /// <summary>
    /// NoLockScreen and failure auditing are put back only when the service's marker shows the
    /// service changed them, so settings made by someone else stay.
    /// </summary>
    public static int UninstallElevated(bool restoreSigninBlur)
    {
        try
        {
            SecurePaths.LogLine("uninstall");
            AskRunningCopyToQuit();
            RunHidden("sc.exe", "stop " + SecurePaths.ServiceName);
            RunHidden("sc.exe", "delete " + SecurePaths.ServiceName);

            if (File.Exists(SecurePaths.NoLockScreenMarker))
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SecureOptions.PolicyKey, true))
                    key?.DeleteValue("NoLockScreen", false);
                File.Delete(SecurePaths.NoLockScreenMarker);
                SecurePaths.LogLine("uninstall: NoLockScreen removed");
            }
            if (File.Exists(SecurePaths.AuditMarker))
            {
                // The marker holds auditpol's CSV from before: a header line, then a row whose
                // fifth field, Inclusion Setting, names "Failure" when failure auditing was on.
                var inclusion = File.ReadAllLines(SecurePaths.AuditMarker).Last().Split(',').ElementAtOrDefault(4) ?? "";
                if (!inclusion.Contains("Failure"))
                    RunHidden("auditpol.exe", $"/set /subcategory:{SecurePaths.LogonAuditGuid} /failure:disable");
                File.Delete(SecurePaths.AuditMarker);
            }
            if (restoreSigninBlur)
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System", true);
                key?.DeleteValue("DisableAcrylicBackgroundOnLogon", false);
                SecurePaths.LogLine("uninstall: sign-in blur restored");
            }

            SecurePaths.LogLine("uninstall: removing files");
            DeleteTree(SecurePaths.Root);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            DeleteTree(InstallDir);
            return 0;
        }
        catch (Exception e)
        {
            SecurePaths.LogLine("uninstall failed: " + e);
            return 1;
        }
    }

    /// <summary>Only asks; it does not wait for the running copy to exit.</summary>
    public static void AskRunningCopyToQuit()
    {
        try { EventWaitHandle.OpenExisting(Program.QuitEventName).Set(); }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    /// <summary>Throws Win32Exception with error 1223 when the user declines the UAC prompt.</summary>
    static int RunElevated(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>Runs a console tool with no window, waits for it and logs its exit code.</summary>
    static int RunHidden(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false })!;
        p.WaitForExit();
        SecurePaths.LogLine($"{exe} {args}: {p.ExitCode}");
        return p.ExitCode;
    }

    /// <summary>
    /// Deletes files first and then folders, deepest first. Whatever is in use, such as the
    /// running EvneVia.exe, is left to Windows to delete at the next restart.
    /// </summary>
    static void DeleteTree(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            try { File.Delete(file); }
            catch (Exception) { MoveFileEx(file, null, MoveFileDelayUntilReboot); }
        foreach (var sub in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(dir))
            try { Directory.Delete(sub); }
            catch (Exception) { MoveFileEx(sub, null, MoveFileDelayUntilReboot); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string existing, string? replacement, int flags);
}
