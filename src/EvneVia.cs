/*
 * Removes a predecessor installation and carries its settings and per-user data into this app's
 * folders. It also gathers the Win32 declarations and small helpers the rest of the app calls.
 * RemoveOldInstall works machine-wide: it looks for any trace of the old install, asks the old app
 * to quit, stops and deletes its service and kills leftovers. It then copies the shared options
 * and the audit marker before deleting the folders, the shortcut and the uninstall entry.
 * MoveUserData works for the current user: it moves the autostart entry and copies per-user files
 * once, guarded by a marker file. Native wraps user32, kernel32, dwmapi and powrprof calls, with
 * helpers for idle time, display requests, the input desktop and window class names.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace EvneVia {
    internal static class Migration {
        private const string OldName = "LiveWall";
        private const string OldService = "LiveWallLockEye";
        private const string OldQuitEvent = OldName + ".Quit";
        private const string OldUninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + OldName;
        /// <summary>
        /// Opened under HKEY_CURRENT_USER in MoveUserData, so only the current user's autostart
        /// entry is carried over.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// These are properties, so each access reads the special folder again. OldUserData is not
        /// part of RemoveOldInstall's residue check; per-user files are handled only by
        /// MoveUserData.
        /// </summary>
        private static string OldProgramDir =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), OldName);
        private static string OldMachineData =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), OldName);
        private static string OldUserData =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OldName);
        private static string OldStartMenuLink =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), OldName + ".lnk");

        /// <summary>
        /// Each step runs in its own try, so one failure does not stop the rest; errors are logged
        /// or swallowed. When no service, uninstall key or residue is found, it returns at once, so
        /// a repeat call after a full removal does nothing beyond these checks.
        /// </summary>
        public static void RemoveOldInstall(Action<string> log) {
            var services = System.ServiceProcess.ServiceController.GetServices();
            var service = services.Any(s => s.ServiceName == OldService);
            foreach (var s in services) s.Dispose();
            var uninstallEntry = false;
            // A missing key yields null and counts as absent; a registry access error also leaves
            // uninstallEntry false.
            try {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(OldUninstallKey))
                    uninstallEntry = key != null;
            } catch {}
            var residue = System.IO.File.Exists(OldStartMenuLink)
                || System.IO.Directory.Exists(OldProgramDir)
                || System.IO.Directory.Exists(OldMachineData);
            if (!service && !uninstallEntry && !residue)
                return;
            log("migrate: removing LiveWall");

            // Setting the old quit event asks a running old copy to exit by itself; if no such
            // event exists, OpenExisting throws and the step is skipped.
            try { using var quit = System.Threading.EventWaitHandle.OpenExisting(OldQuitEvent); quit.Set(); }
            catch {}
            // Waits up to 8 seconds, polling every 200 ms, but only for old processes outside
            // session 0; anything in session 0 is left to the service stop and the kill loop
            // below.
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline && OldProcesses().Any(p => p.SessionId != 0))
                System.Threading.Thread.Sleep(200);
            // Stop is tried before sc.exe delete, and a stop failure is logged but deletion still
            // proceeds.
            if (service) {
                try {
                    using var sc = new System.ServiceProcess.ServiceController(OldService);
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                } catch (Exception ex) { log("migrate: stop service: " + ex.Message); }
                RunQuiet("sc.exe", "delete " + OldService);
            }
            // Whatever old processes survive the quit request and service stop, in any session,
            // are killed and given up to 3 seconds each to exit, so they no longer hold files when
            // the folders are deleted below.
            foreach (var p in OldProcesses()) {
                try { p.Kill(); p.WaitForExit(3000); } catch {}
            }

            // Settings are copied before OldMachineData is deleted, and only when the new file is
            // absent, so existing settings here are never overwritten; after removal the old
            // folder is gone and nothing more is copied. Any user may create the old folder under
            // the shared data root, so nothing is copied from one an administrator did not make.
            try {
                var oldOptions = System.IO.Path.Combine(OldMachineData, "shared", "options.json");
                if (System.IO.File.Exists(oldOptions) && !System.IO.File.Exists(SecureOptions.FilePath) && AdminOwned(OldMachineData)) {
                    System.IO.Directory.CreateDirectory(SecurePaths.Shared);
                    System.IO.File.Copy(oldOptions, SecureOptions.FilePath);
                }
                // The marker keeps its file name under the new Root, which is the path
                // SecurePaths.AuditMarker points to. Uninstall acts on it elevated, so the file
                // itself must be an administrator's too.
                var oldMarker = System.IO.Path.Combine(OldMachineData, "audit-enabled-by-livewall.txt");
                if (System.IO.File.Exists(oldMarker) && !System.IO.File.Exists(SecurePaths.AuditMarker)
                    && AdminOwned(OldMachineData) && AdminOwned(oldMarker)) {
                    System.IO.Directory.CreateDirectory(SecurePaths.Root);
                    System.IO.File.Copy(oldMarker, SecurePaths.AuditMarker);
                }
            } catch (Exception ex) { log("migrate: options: " + ex.Message); }
            // Deletion comes only after copying. Folder failures are logged with the path, while
            // shortcut and uninstall key removal fail silently; passing false means a missing key
            // does not throw.
            TryDeleteDir(OldProgramDir, log);
            TryDeleteDir(OldMachineData, log);
            try { System.IO.File.Delete(OldStartMenuLink); } catch {}
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(OldUninstallKey, false); } catch {}
            log("migrate: LiveWall removed");
        }

        /// <summary>
        /// Every exception is swallowed here, so a failed migration never reaches the caller.
        /// </summary>
        public static void MoveUserData() {
            try {
                // The Run key is opened writable. If it holds the old string value, that value is
                // deleted and Startup.Enabled is set, so autostart carries over. This runs before
                // the marker check, so it happens on every call.
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (run?.GetValue(OldName) is string) {
                        run.DeleteValue(OldName, false);
                        Startup.Enabled = true;
                    }
                }

                // The marker makes the copy one-shot: once it is written, later calls return here.
                // If the old folder is absent, nothing is copied.
                var marker = System.IO.Path.Combine(Paths.Data, "migrated-from-livewall");
                if (!System.IO.Directory.Exists(OldUserData) || System.IO.File.Exists(marker))
                    return;
                var allCopied = true;
                // Copies recursively and keeps relative paths: OldUserData\a\b.json goes to
                // Paths.Data\a\b.json unless that file already exists. Entries whose relative path
                // begins with WebView2 are skipped. Existing destination files are kept, so a
                // rerun after a partial failure fills in only what is missing.
                foreach (var file in System.IO.Directory.GetFiles(OldUserData, "*", System.IO.SearchOption.AllDirectories)) {
                    var rel = System.IO.Path.GetRelativePath(OldUserData, file);
                    if (rel.StartsWith("WebView2", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var dest = System.IO.Path.Combine(Paths.Data, rel);
                    if (System.IO.File.Exists(dest))
                        continue;

                    try {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
                        System.IO.File.Copy(file, dest, false);
                    } catch (Exception) { allCopied = false; }
                }
                // The marker is written only when every attempted copy succeeded, so one failed
                // file makes the next call retry. Skipped and already-present files do not count
                // as failures.
                if (allCopied) {
                    System.IO.Directory.CreateDirectory(Paths.Data);
                    System.IO.File.WriteAllText(marker, DateTime.Now.ToString("O"));
                }
            } catch (Exception) {}
        }

        /// <summary>
        /// Matches by image name across all sessions and takes a fresh snapshot on each call, which
        /// lets the wait loop above see processes exit.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Diagnostics.Process> OldProcesses() =>
            System.Diagnostics.Process.GetProcessesByName(OldName);

        /// <summary>
        /// True when Administrators or SYSTEM owns the file or folder, as for what an elevated
        /// installer or a service wrote; a standard user owns what they create.
        /// </summary>
        private static bool AdminOwned(string path) =>
            new System.Security.AccessControl.FileSecurity(path, System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) is System.Security.Principal.SecurityIdentifier owner
            && (owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)
                || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid));

        /// <summary>
        /// Recursive delete; a missing folder is a no-op, and any failure is logged with the path
        /// instead of thrown.
        /// </summary>
        private static void TryDeleteDir(string dir, Action<string> log) {
            try {
                if (System.IO.Directory.Exists(dir))
                    System.IO.Directory.Delete(dir, true);
            } catch (Exception ex) { log($"migrate: delete {dir}: " + ex.Message); }
        }

        /// <summary>
        /// Starts a console tool with no window and waits up to 10 seconds; a start failure or a
        /// timeout is ignored, and the exit code is never checked.
        /// </summary>
        private static void RunQuiet(string exe, string args) {
            try {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) {
                    CreateNoWindow = true, UseShellExecute = false,
                });
                p?.WaitForExit(10000);
            } catch {}
        }
    }

    internal static class Native {
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WS_EX_LAYERED = 0x00080000;
        public const uint LWA_ALPHA = 2;
        public const uint SWP_NOACTIVATE = 0x0010, SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;

        public const int WH_MOUSE_LL = 14;
        public const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;

        public const uint GA_PARENT = 1;

        public const int WH_KEYBOARD_LL = 13;
        public const int WM_HOTKEY = 0x0312;

        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;
        public const uint ES_DISPLAY_REQUIRED = 0x00000002;

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern int MapWindowPoints(IntPtr from, IntPtr to, [In, Out] POINT[] pts, int count);

        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")] public static extern bool IsChild(IntPtr parent, IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder sb, int max);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int id, LowLevelMouseProc proc, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
        /// <summary>
        /// Two overloads of one call: the StringBuilder form receives text into a buffer the caller
        /// sizes, and the string form passes text in.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SystemParametersInfo(uint action, uint param, System.Text.StringBuilder sb, uint winIni);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SystemParametersInfo(uint action, uint param, string path, uint winIni);
        /// <summary>
        /// Binds the same SendMessageTimeoutW entry with a string lParam, marshalled as a UTF-16
        /// pointer, for messages that carry text.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeoutStr(IntPtr hWnd, uint msg, IntPtr w, string l, uint flags, uint timeout, out IntPtr result);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();
        [DllImport("user32.dll")]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint flags);
        [DllImport("powrprof.dll")]
        public static extern int CallNtPowerInformation(int level, IntPtr inBuf, int inLen, out uint outBuf, int outLen);

        /// <summary>
        /// Uses the same SetWindowsHookExW entry but is typed for the keyboard delegate, since one
        /// extern cannot take both delegate types. SetLastError lets a failure be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        public static extern IntPtr SetWindowsHookExKb(int id, LowLevelKeyboardProc proc, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")]
        public static extern bool CloseDesktop(IntPtr desk);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetUserObjectInformation(IntPtr obj, int index, System.Text.StringBuilder buf, int len, out int needed);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// cbSize must hold the struct size before the call, which IdleMs sets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO { public uint cbSize, dwTime; }
        /// <summary>
        /// Returns milliseconds since the last input, or 0 when the call fails. The unchecked uint
        /// subtraction stays correct across tick-count wraparound: with the tick count at 5 and
        /// dwTime at 4294967291, the result is 10.
        /// </summary>
        public static uint IdleMs() {
            var st = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref st)) return 0;
            return unchecked((uint)Environment.TickCount - st.dwTime);
        }
        /// <summary>
        /// True only when the execution state returned by CallNtPowerInformation has the
        /// display-required bit set. A nonzero status or any exception, such as the DLL failing to
        /// load, yields false.
        /// </summary>
        public static bool SomeoneNeedsDisplay() {
            try {
                const int SystemExecutionState = 16;
                return CallNtPowerInformation(SystemExecutionState, IntPtr.Zero, 0, out var f, 4) == 0
                    && (f & ES_DISPLAY_REQUIRED) != 0;
            } catch { return false; }
        }
        /// <summary>
        /// Returns the name of the desktop now receiving input, or "?" when it cannot be opened or
        /// queried; the handle is always closed in finally. The length argument is in bytes, so the
        /// 256-character buffer is passed as 512.
        /// </summary>
        public static string InputDesktopName() {
            var h = OpenInputDesktop(0, false, 0x0001);
            if (h == IntPtr.Zero) return "?";
            try {
                var sb = new System.Text.StringBuilder(256);
                if (!GetUserObjectInformation(h, 2, sb, sb.Capacity * 2, out _)) return "?";
                return sb.ToString();
            } finally { CloseDesktop(h); }
        }

        /// <summary>
        /// Field order and types follow the native low-level mouse hook structure, because the
        /// hook's lParam points to one and it is read by sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT {
            public POINT pt;
            public uint mouseData, flags, time;
            public IntPtr dwExtraInfo;
        }
        /// <summary>
        /// Native code calls these delegates, so a caller must keep the delegate instance
        /// referenced while the hook is installed, or the garbage collector may reclaim it.
        /// </summary>
        public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
        public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Returns an empty string for a null handle; longer class names are cut to the
        /// 256-character buffer.
        /// </summary>
        public static string ClassOf(IntPtr hWnd) {
            if (hWnd == IntPtr.Zero) return "";
            var sb = new System.Text.StringBuilder(256);
            GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
