// Stand-in for the Windows service manager and the SampleCollector service, compiled in place of
// System.ServiceProcess when not building on Windows (Mono's ServiceController throws
// NotImplementedException). Services live in a table of this process and start Stopped; a started
// service publishes the collector's shared header under mmap's name, as the real service does.
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController
    {
        private static Dictionary<string, ServiceControllerStatus> services = new Dictionary<string, ServiceControllerStatus>();
        private static MemoryMappedFile header;
        private static int sampleInterval;
        private string name;

        public ServiceController(string name)
        {
            this.name = name;
            if (!services.ContainsKey(name))
            {
                services[name] = ServiceControllerStatus.Stopped;
            }
        }

        public ServiceControllerStatus Status
        {
            // Read live from the shared table on each get, so Refresh has nothing to do; the real
            // class caches Status until Refresh.
            get { return services[name]; }
        }

        public void Refresh() { }

        public void Start()
        {
            Start(new string[0]);
        }

        public void Start(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("/sampleinterval="))
                {
                    sampleInterval = int.Parse(arg.Substring("/sampleinterval=".Length));
                }
            }
            header = MemoryMappedFile.CreateOrOpen(Analyzer.mmap.SHARED_HEADER_NAME, 4096);
            using (MemoryMappedViewAccessor view = header.CreateViewAccessor())
            {
                view.Write(0, sampleInterval);
            }
            services[name] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            if (header != null)
            {
                header.Dispose();
                header = null;
            }
            services[name] = ServiceControllerStatus.Stopped;
        }

        public void Pause()
        {
            services[name] = ServiceControllerStatus.Paused;
        }

        public void Continue()
        {
            services[name] = ServiceControllerStatus.Running;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // Checks once and ignores the timeout, where the real class polls until it passes and
            // throws System.ServiceProcess.TimeoutException rather than System.TimeoutException.
            if (services[name] != desiredStatus)
            {
                throw new TimeoutException("Service " + name + " did not reach " + desiredStatus);
            }
        }

        public void ExecuteCommand(int command)
        {
            if (services[name] != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + name + " is not running");
            }
        }
    }
}
