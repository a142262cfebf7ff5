/*
 * Chooses the process role from its command line and keeps a single interactive copy running. Main
 * checks the special modes in order (watchdog, setup, elevated install, uninstall, elevated
 * uninstall, quit, service, lock overlay), and each one runs and returns without touching the
 * single-instance mutex. Otherwise a named mutex decides: a second copy signals the first through
 * a named event and exits, while the first migrates user data and runs the tray app. SecurePaths
 * holds machine-wide names and folders, and OverlayLayout describes overlay geometry and frame
 * counts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvneVia {
    internal static class Program {
        public const string ShowEventName = "EvneVia.ShowPanel";
        public const string GuardPreviewEventName = "EvneVia.GuardPreview";
        public const string QuitEventName = "EvneVia.Quit";
        public const string Copyright = "© 2026 Northwind Studio";
        public static string Version => (typeof(Program).Assembly.GetName().Version ?? new Version(0, 0)).ToString(3);

        [STAThread]
        private static void Main(string[] args) {
            // Crash guards go in first, tagged with the mode: the first argument without leading
            // dashes ("--service" gives "service"), or "app" when there are no arguments.
            AppLog.InstallCrashGuards(args.Length > 0 ? args[0].TrimStart('-') : "app");

            // Needs exactly two arguments with a numeric second one; otherwise control falls
            // through to the other modes.
            if (args.Length == 2 && args[0] == "--watchdog" && int.TryParse(args[1], out var watchdogOf)) {
                WinLock.RunWatchdog(watchdogOf);
                return;
            }

            var exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
            // With no arguments, an executable name containing "setup" in any case opens the setup
            // window; --setup works anywhere in the list.
            if ((args.Length == 0 && exeName.Contains("setup", StringComparison.OrdinalIgnoreCase)) || args.Contains("--setup")) {
                ApplicationConfiguration.Initialize();
                Installer.RunSetupWindow();
                return;
            }
            // Elevated modes end through Environment.Exit, so the installer's integer result
            // becomes the process exit code.
            if (args.Length >= 1 && args[0] == "--install-elevated") {
                Environment.Exit(Installer.InstallElevated(args.Skip(1).ToArray()));
                return;
            }
            if (args.Length == 1 && args[0] == "--uninstall") {
                ApplicationConfiguration.Initialize();
                Installer.Uninstall();
                return;
            }
            if (args.Length >= 1 && args[0] == "--uninstall-elevated") {
                Environment.Exit(Installer.UninstallElevated(args.Contains("restore-signin-blur")));
                return;
            }
            if (args.Length == 1 && args[0] == "--quit") {
                Installer.AskRunningCopyToQuit();
                return;
            }
            if (args.Length == 1 && args[0] == "--service") {
                LockEyeService.RunService();
                return;
            }
            if (args.Length == 1 && args[0] == "--lockoverlay") {
                ApplicationConfiguration.Initialize();
                SecureOverlayForm.Run();
                return;
            }

            // The mutex is held until Main returns, so it marks the interactive copy for the tray
            // app's whole life; the modes above return before reaching it.
            using var mutex = new Mutex(true, "EvneVia.SingleInstance", out var createdNew);
            if (!createdNew) {
                // A second launch never starts a tray app. It sets the running copy's guard
                // preview event when --guard-preview is given in any case, or its show event
                // otherwise. It exits silently if the event cannot be opened.
                var eventName = args.Contains("--guard-preview", StringComparer.OrdinalIgnoreCase)
                    ? GuardPreviewEventName
                    : ShowEventName;
                try { EventWaitHandle.OpenExisting(eventName).Set(); }
                catch { }
                return;
            }

            ApplicationConfiguration.Initialize();
            // User data is copied before the tray app starts, so the tray app finds the copied
            // files already in Paths.Data.
            Migration.MoveUserData();
            Application.Run(new TrayApp(background: args.Contains("--background", StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Names with the Global prefix live in the machine-wide kernel namespace, so every session
    /// resolves the same event.
    /// </summary>
    internal static class SecurePaths {
        public const string LogonAuditGuid = "{0CCE9215-69AE-11D9-BED3-505054503030}";
        public const string FailEventName = @"Global\EvneViaLockEyeFail";
        public const string ServiceName = "EvneViaLockEye";
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvneVia");
        public static string Shared => Path.Combine(Root, "shared");
        public static string Frames => Path.Combine(Shared, "lockframes");
        /// <summary>
        /// Uses the predecessor's marker file name, so Migration copies the file here unchanged.
        /// </summary>
        public static string AuditMarker => Path.Combine(Root, "audit-enabled-by-livewall.txt");
        public static string NoLockScreenMarker => Path.Combine(Root, "nolockscreen-set-by-evnevia.txt");
        public static string Log => Path.Combine(Root, "lockeye.log");

        /// <summary>
        /// Appends one timestamped line; any write failure, such as a missing Root folder, is
        /// ignored.
        /// </summary>
        public static void LogLine(string text) {
            try { File.AppendAllText(Log, $"{DateTime.Now:HH:mm:ss} {text}\n"); } catch { }
        }

        /// <summary>
        /// Returns auditpol's trimmed output, or null if the tool cannot start, exits nonzero, or
        /// has not exited when ExitCode is read. Output is read to the end before waiting, so a
        /// full pipe cannot stall the child.
        /// </summary>
        public static string? AuditState() {
            try {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("auditpol.exe", $"/get /subcategory:{LogonAuditGuid} /r") {
                    CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true,
                })!;
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return p.ExitCode == 0 ? output.Trim() : null;
            } catch { return null; }
        }
    }

    internal sealed record OverlayLayout(
        double Left,
        double Top,
        double Width,
        double Height,
        int Fps,
        int IdleFrames,
        int AngryFrames,
        int Version = 0) {
        /// <summary>
        /// Default carries Version 3, while a layout built without Version gets 0. For Default,
        /// CenterY is 0.15 + 0.33 / 2 = 0.315.
        /// </summary>
        public static readonly OverlayLayout Default = new(0.20, 0.15, 0.60, 0.33, 12, 84, 24, 3);
        public double CenterY => Top + Height / 2.0;
    }
}
