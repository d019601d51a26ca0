// Stand-in for the Windows service manager's ServiceController (Mono's throws NotImplementedException):
// only what PSBReset calls. Each service is a file, named as the service, in the folder that the
// environment variable SERVICE_CONTROLLER_STATE names; the file holds the service's status.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SERVICE_CONTROLLER_STATE"); }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(Folder).Select(file => new ServiceController { ServiceName = Path.GetFileName(file) }).ToArray();
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(Path.Combine(Folder, ServiceName)).Trim()); }
            private set { File.WriteAllText(Path.Combine(Folder, ServiceName), value.ToString()); }
        }

        public void Start()
        {
            Status = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            Status = ServiceControllerStatus.Stopped;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            // compared as text: whoever plays the service may be writing the file right now
            while (File.ReadAllText(Path.Combine(Folder, ServiceName)).Trim() != desiredStatus.ToString())
                Thread.Sleep(100);
        }
    }
}
