/*
 * Stand-in for the Windows service control manager's client (System.ServiceProcess's
 * ServiceController), which Mono does not implement. Compiled into the app under Mono, with only
 * the members the app calls. Its services are those the sc.exe stand-in (stubs/tools) keeps in
 * $EVNEVIA_STANDIN_DIR/sc-services.txt (default /tmp/evnevia-standins), and Stop runs that
 * sc.exe. ServiceControllerStatus and ServiceBase stay Mono's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    internal sealed class ServiceController : IDisposable
    {
        public ServiceController(string name) => ServiceName = name;

        public string ServiceName { get; }

        public static ServiceController[] GetServices() => Services().Select(s => new ServiceController(s[0])).ToArray();

        /// <summary>The sc.exe stand-in records a service as RUNNING or STOPPED.</summary>
        public ServiceControllerStatus Status =>
            (Services().FirstOrDefault(s => s[0].Equals(ServiceName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'."))[2] == "RUNNING"
                ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Stop()
        {
            using var sc = Process.Start(new ProcessStartInfo("sc.exe", "stop " + ServiceName) { UseShellExecute = false })!;
            sc.WaitForExit();
            if (sc.ExitCode != 0) throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(200);
            }
        }

        public void Dispose() { }

        /// <summary>One service a line: name, start type, state, binPath (tab separated).</summary>
        static string[][] Services()
        {
            var dir = Environment.GetEnvironmentVariable("EVNEVIA_STANDIN_DIR") is { Length: > 0 } d ? d : "/tmp/evnevia-standins";
            var file = Path.Combine(dir, "sc-services.txt");
            return !File.Exists(file) ? new string[0][]
                : File.ReadAllLines(file).Select(l => l.Split(new[] { '\t' }, 4)).Where(p => p.Length == 4).ToArray();
        }
    }
}
