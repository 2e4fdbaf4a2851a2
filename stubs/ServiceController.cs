/*
 * Stand-in for System.ServiceProcess, built in its place when not on Windows, where there is no
 * service manager: only the members that FixUpdateOrigin calls. Each installed service is a file
 * named after it that holds its status, Stopped or Running, in the folder named by the
 * SERVICE_STATUS_DIR environment variable, else in "services" under the working folder. A service
 * without a file is not installed.
 */
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped, Running }

    public class TimeoutException : Exception {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable {
        readonly string name, file;

        public ServiceController(string name) {
            this.name = name;
            file = Path.Combine(Environment.GetEnvironmentVariable("SERVICE_STATUS_DIR") ?? "services", name);
        }

        public ServiceControllerStatus Status {
            get {
                if (!File.Exists(file)) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(file).Trim(), true);
            }
        }

        /// <summary>
        /// Status is read from the file each time, so nothing is kept that needs refreshing.
        /// </summary>
        public void Refresh() { }

        public void Stop() { Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped); }

        public void Start() { Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running); }

        void Change(ServiceControllerStatus from, ServiceControllerStatus to) {
            if (Status != from) throw new InvalidOperationException("Service " + name + " is not " + from + ".");
            File.WriteAllText(file, to.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desired) {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
