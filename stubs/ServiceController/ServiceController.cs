// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager) off Windows.
// A service is a file named after it in the folder AGENT_SERVICES_DIR (default: <temp>/agent-services),
// holding its status ("Running" or "Stopped"), so that a start in one process is seen by the next.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : Component
    {
        private static string Folder => Environment.GetEnvironmentVariable("AGENT_SERVICES_DIR")
                                        ?? Path.Combine(Path.GetTempPath(), "agent-services");

        public ServiceController(string name) => ServiceName = name;

        public string ServiceName { get; }

        private string StateFile => Path.Combine(Folder, ServiceName);

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StateFile))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StateFile).Trim());
            }
        }

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public SafeHandle ServiceHandle => throw new PlatformNotSupportedException("No service handles off Windows.");

        public static ServiceController[] GetServices() =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray() : [];

        public void Start() => SetStatus(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "Cannot start service " + ServiceName + " on computer '.'.");

        public void Stop() => SetStatus(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "Cannot stop " + ServiceName + " service on computer '.'.");

        /// <summary>
        /// Status here rereads the file on every access, so this does nothing, unlike the real
        /// class, which caches the status until Refresh.
        /// </summary>
        public void Refresh() { }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// The end state is written at once, with no pending states as in the real class.
        /// </summary>
        private void SetStatus(ServiceControllerStatus from, ServiceControllerStatus to, string refusal)
        {
            if (Status != from)
                throw new InvalidOperationException(refusal);
            File.WriteAllText(StateFile, to.ToString());
        }
    }
}
