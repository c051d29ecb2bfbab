// Stand-in for the Windows service control manager's ServiceController, which Mono does not
// implement on Linux. Service NAME's status is the word in the file NAME.service in the current
// folder (the install folder); a missing file throws, as an unknown service does on Windows.
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4,
        ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController {
        private readonly string statusFile;

        public ServiceController(string name) {
            statusFile = name + ".service";
        }

        public ServiceControllerStatus Status {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(statusFile).Trim()); }
        }

        public void Stop() {
            File.WriteAllText(statusFile, "Stopped");
        }

        public void Start() {
            File.WriteAllText(statusFile, "Running");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus) {
            while (Status != desiredStatus) {
                Thread.Sleep(250);
            }
        }
    }
}
