/*
 * Runs as a Windows service that keeps the NoLockScreen policy in step with options.json, relays
 * failed sign-ins from the Security log to the overlay through a named event, and starts or kills
 * one overlay process per locked session. OnStart creates the event and watcher before any overlay
 * can start, then applies options at once and every 3 seconds on a thread-pool timer. Session
 * notifications drive _locked and _overlays, which are locked because timer, delay and watcher
 * callbacks run on other threads.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing.Reader;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace EvneVia
{
    internal sealed class EventWaitHandleSecurityHelper
    {
        /// <summary>
        /// Creates the event unsignaled, with full control granted to LocalSystem only. Because it
        /// is auto-reset, one WaitOne in the overlay consumes each signal, and several failures
        /// between two ticks collapse into one.
        /// </summary>
        public EventWaitHandle Create(string name)
        {
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
            return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name,
                out _, security);
        }
    }

    // Runs all day, but only covers the screen while the machine is locked.
    // It watches the options file (the skip-clock policy), failed sign-ins and
    // session locks.
    internal sealed class LockEyeService : ServiceBase
    {
        /// <summary>
        /// Kept in a field so the timer stays referenced and OnStop can dispose it.
        /// </summary>
        private Timer? _optionsTimer;
        private EventLogWatcher? _failWatcher;
        private EventWaitHandle? _failSignal;
        /// <summary>
        /// Overlay processes keyed by session id, at most one per session.
        /// </summary>
        private readonly Dictionary<int, Process> _overlays = new();
        /// <summary>
        /// Sessions reported locked and not since unlocked, logged off or disconnected.
        /// </summary>
        private readonly HashSet<int> _locked = new();
        private bool? _skipClockApplied; // last value the policy was set to, null = unknown

        public LockEyeService()
        {
            ServiceName = SecurePaths.ServiceName;
            CanHandleSessionChangeEvent = true;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            SecurePaths.LogLine("service started");
            StartFailWatcher();
            ApplyOptions();
            // The first ApplyOptions always writes, because _skipClockApplied starts null.
            _optionsTimer = new Timer(_ => ApplyOptions(), null, 3000, 3000);
            // The machine may already be locked when the service starts.
            // SessionLock only reports the lock transition, so it will not fire
            // for a lock that happened earlier.
            int console = (int)WTSGetActiveConsoleSessionId();
            // With no console session the call returns 0xFFFFFFFF, which the int cast makes -1, so
            // the > 0 test skips that case and session 0.
            if (console > 0 && IsSessionLocked(console))
                Task.Delay(1500).ContinueWith(_ => StartOverlay(console));
        }

        // Info class 25 is WTSSessionInfoEx. Offset 16 holds the session flags,
        // and 0 there means the session is locked.
        private static bool IsSessionLocked(int sessionId)
        {
            // A failed query counts as unlocked.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, 25, out var buf, out _)) return false;
            try { return Marshal.ReadInt32(buf, 16) == 0; } // SessionFlags: WTS_SESSIONSTATE_LOCK
            finally { WTSFreeMemory(buf); }
        }

        // Windows writes the failure events. The service only relays a signal
        // to the overlay.
        private void StartFailWatcher()
        {
            try
            {
                // Policy can turn off logon failure auditing. Turn it on, and
                // record the earlier state once.
                string? before = SecurePaths.AuditState();
                RunQuiet("auditpol.exe", $"/set /subcategory:{SecurePaths.LogonAuditGuid} /failure:enable");
                string? after = SecurePaths.AuditState();
                // The marker is written only when the state actually changed and no marker exists,
                // so the first recorded earlier state survives restarts. A null read on either
                // side records nothing.
                if (before is not null && after is not null && before != after
                    && !File.Exists(SecurePaths.AuditMarker))
                {
                    File.WriteAllText(SecurePaths.AuditMarker, before);
                    SecurePaths.LogLine("turned on failed sign-in auditing");
                }

                // Created before the watcher so the handler always has an event to set.
                _failSignal = new EventWaitHandleSecurityHelper().Create(SecurePaths.FailEventName);

                // 4625 only: failed logons.
                string xpath = "*[System[(EventID=4625)]]";
                _failWatcher = new EventLogWatcher(new EventLogQuery("Security", PathType.LogName, xpath));
                _failWatcher.EventRecordWritten += (_, e) =>
                {
                    // The record's contents are never read. Only the fact that it arrived is
                    // relayed.
                    e.EventRecord?.Dispose();
                    SecurePaths.LogLine("failed sign-in seen");
                    _failSignal?.Set();
                };
                _failWatcher.Enabled = true;
                SecurePaths.LogLine("watching failed sign-ins");
            }
            catch (Exception e) { SecurePaths.LogLine("fail watcher: " + e.Message); }
        }

        private static void RunQuiet(string exe, string args)
        {
            try
            {
                // Process.Start can return null, which the ?. below skips.
                using var p = Process.Start(new ProcessStartInfo(exe, args)
                {
                    CreateNoWindow = true, UseShellExecute = false,
                });
                // Waits at most 5 seconds and leaves a slower process running.
                p?.WaitForExit(5000);
            }
            catch (Exception e) { SecurePaths.LogLine($"{exe}: {e.Message}"); }
        }

        private void ApplyOptions()
        {
            try
            {
                bool skip = SecureOptions.Read().SkipClock;
                // Returns early when the option equals the value last applied.
                if (_skipClockApplied is { } done && skip == done) return;
                using var key = Registry.LocalMachine.CreateSubKey(SecureOptions.PolicyKey)!;
                // The marker shows that this service, and not someone else, set NoLockScreen.
                bool wasMarked = File.Exists(SecurePaths.NoLockScreenMarker);
                if (skip)
                {
                    if (key.GetValue("NoLockScreen") is not int value || value == 0)
                    {
                        // The marker is written before the value, so a failure between the two
                        // still leaves a marker. A later clear then deletes a missing value, which
                        // throwOnMissingValue false allows.
                        File.WriteAllText(SecurePaths.NoLockScreenMarker, "set");
                        key.SetValue("NoLockScreen", 1, RegistryValueKind.DWord);
                    }
                    else if (!wasMarked) { _skipClockApplied = skip; return; }
                }
                else if (wasMarked)
                {
                    // Reached only with the marker present, so a value set outside the service is
                    // never removed.
                    key.DeleteValue("NoLockScreen", throwOnMissingValue: false);
                    File.Delete(SecurePaths.NoLockScreenMarker);
                }
                // Not reached on an exception, so the next timer tick tries again.
                _skipClockApplied = skip;
                SecurePaths.LogLine("skip clock screen: " + skip);
            }
            catch (Exception e) { SecurePaths.LogLine("options: " + e.Message); }
        }

        protected override void OnStop()
        {
            _optionsTimer?.Dispose();
            if (_failWatcher is not null) { _failWatcher.Enabled = false; _failWatcher.Dispose(); }
            // Copies the keys first because StopOverlay removes entries during the loop.
            foreach (var id in _overlays.Keys.ToList()) StopOverlay(id);
            SecurePaths.LogLine("service stopped");
        }

        protected override void OnSessionChange(SessionChangeDescription d)
        {
            SecurePaths.LogLine($"session {d.SessionId}: {d.Reason}");
            switch (d.Reason)
            {
                case SessionChangeReason.SessionLock:
                    lock (_locked) _locked.Add(d.SessionId);
                    // Give it a moment. If the session unlocked while we waited,
                    // stay out of the way.
                    Task.Delay(300).ContinueWith(_ =>
                    {
                        // Still locked after 300 ms, so the overlay starts. The lock is held
                        // until it has, so an unlock in between waits and then stops it.
                        lock (_locked)
                            if (_locked.Contains(d.SessionId)) StartOverlay(d.SessionId);
                    });
                    break;

                case SessionChangeReason.SessionUnlock:
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.ConsoleDisconnect:
                    // Any other reason, such as logon or remote connect, is ignored.
                    lock (_locked) _locked.Remove(d.SessionId);
                    StopOverlay(d.SessionId);
                    break;
            }
        }

        private void StartOverlay(int sessionId)
        {
            lock (_overlays)
            {
                // Monitor locks are reentrant, so the nested StopOverlay lock succeeds, and any
                // earlier overlay for the session is killed first.
                StopOverlay(sessionId);
                // With Eye off, the session gets no overlay.
                if (!SecureOptions.Read().Eye)
                {
                    SecurePaths.LogLine($"lock in session {sessionId}: frames not ready for this wallpaper");
                    return;
                }
                try
                {
                    // The quoted path keeps spaces in the executable path intact.
                    var p = SessionLauncher.StartOnWinlogonDesktop(
                        sessionId, "\"" + Environment.ProcessPath + "\" --lockoverlay");
                    // A null process is not tracked, and the log then shows an empty pid.
                    if (p is not null) _overlays[sessionId] = p;
                    SecurePaths.LogLine($"overlay started in session {sessionId}: pid {p?.Id}");
                }
                catch (Exception e) { SecurePaths.LogLine("start overlay failed: " + e.Message); }
            }
        }

        private void StopOverlay(int sessionId)
        {
            lock (_overlays)
            {
                if (!_overlays.Remove(sessionId, out var p)) return;
                // The process can exit between HasExited and Kill, and any exception from that is
                // ignored.
                try { if (!p.HasExited) p.Kill(); } catch { }
                p.Dispose();
            }
        }

        /// <summary>
        /// ServiceBase.Run blocks until the service stops.
        /// </summary>
        public static void RunService() => Run(new LockEyeService());

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll")] private static extern bool WTSQuerySessionInformation(
            IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);

    }
}
