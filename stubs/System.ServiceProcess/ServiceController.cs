// Stand-in for the Windows service manager behind System.ServiceProcess.ServiceController: only the members the
// installer calls. A service is the key HKLM\SYSTEM\CurrentControlSet\Services\NAME of Mono's registry, which the
// `sc` stand-in (stubs/sc) writes; the value State holds its status.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";
        const int KernelDriver = 1;
        const int OwnProcess = 16;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// The status is read from the registry on every get, whereas the library's
        /// ServiceController caches it until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)(int)key.GetValue("State", (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            return List(OwnProcess);
        }

        public static ServiceController[] GetDevices()
        {
            return List(KernelDriver);
        }

        // as on Windows, a service whose binary is missing does not start
        public void Start()
        {
            // State goes straight to Running, with none of the StartPending step a real service
            // passes through.
            using (RegistryKey key = OpenService(true))
            {
                string image = (string)key.GetValue("ImagePath", "");
                string binary = image.StartsWith("\"") ? image.Substring(1, image.IndexOf('"', 1) - 1) : image;
                if (!File.Exists(binary))
                {
                    throw new InvalidOperationException(string.Format("Cannot start service {0}: {1} does not exist.", ServiceName, binary));
                }
                key.SetValue("State", (int)ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// This only writes Stopped. The library's Stop also stops dependent services first and
        /// throws for a service that is not running.
        /// </summary>
        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                key.SetValue("State", (int)ServiceControllerStatus.Stopped);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (waited.Elapsed > timeout)
                {
                    throw new TimeoutException(string.Format("Service {0} did not reach {1}.", ServiceName, desiredStatus));
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesPath + @"\" + ServiceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
            }
            return key;
        }

        static ServiceController[] List(int type)
        {
            List<ServiceController> found = new List<ServiceController>();
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(ServicesPath))
            {
                foreach (string name in services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(name))
                    {
                        if (type.Equals(key.GetValue("Type")))
                        {
                            found.Add(new ServiceController(name));
                        }
                    }
                }
            }
            return found.ToArray();
        }
    }
}
