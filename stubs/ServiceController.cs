// Stand-in for the Windows service manager, which these machines lack. A service is
// its ImagePath under HKLM\SYSTEM\CurrentControlSet\Services\<name>; the process id of
// what Start ran is kept beside it, so that another process finds the service again.
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController : IDisposable {
        private readonly string key;

        public ServiceController(string name) {
            key = @"SYSTEM\CurrentControlSet\Services\" + name;
        }

        private Process Find() {
            using (var service = Registry.LocalMachine.OpenSubKey(key)) {
                try {
                    var process = Process.GetProcessById(Convert.ToInt32(service.GetValue("ProcessId", -1)));
                    if (!process.HasExited) {
                        return process;
                    }
                } catch (ArgumentException) {
                }
                return null;
            }
        }

        public ServiceControllerStatus Status {
            get { return Find() == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; }
        }

        public void Start() {
            using (var service = Registry.LocalMachine.OpenSubKey(key, true)) {
                var command = Regex.Match(Convert.ToString(service.GetValue("ImagePath")), "^\"([^\"]*)\" ?(.*)$");
                var process = Process.Start(new ProcessStartInfo(Path.GetFullPath(command.Groups[1].Value), command.Groups[2].Value) {
                    UseShellExecute = false
                });
                service.SetValue("ProcessId", process.Id);
            }
        }

        public void Stop() {
            var process = Find();
            if (process != null) {
                process.Kill();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            var watch = Stopwatch.StartNew();
            while (Status != desired) {
                if (watch.Elapsed > timeout) {
                    throw new TimeoutException("Tjenesten nådde ikke tilstanden " + desired + ".");
                }
                Thread.Sleep(100);
            }
        }

        public void Refresh() {
        }

        public void Dispose() {
        }
    }
}
