/*
 * The --watchdog mode: waits until another process, given by its id, has ended and then locks the
 * workstation.
 */
using System.Diagnostics;

namespace EvneVia;

static class WinLock
{
    /// <summary>
    /// A pid that names no running process is logged and nothing is locked.
    /// </summary>
    public static void RunWatchdog(int pid)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException e)
        {
            AppLog.Write($"watchdog {pid}: {e.Message}");
            return;
        }
        // Polled rather than WaitForExit, which under Mono returns at once for a process that is
        // not its own child.
        using (process)
            while (!process.HasExited) Thread.Sleep(200);
        var locked = Native.LockWorkStation();
        AppLog.Write($"watchdog {pid}: process ended, lock {(locked ? "done" : "failed")}");
    }
}
