using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Shared.Debug;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Installs and removes Windows services through the service control manager ('sc').
    /// </summary>
    public static class ServiceInstaller
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        public static bool ServiceIsInstalled(string serviceName)
        {
            return ServiceController.GetServices().Any(service => service.ServiceName == serviceName);
        }

        public static ServiceState GetServiceStatus(string serviceName)
        {
            if (!ServiceIsInstalled(serviceName))
            {
                return ServiceState.NotInstalled;
            }

            using var service = new ServiceController(serviceName);
            return (ServiceState)Enum.Parse(typeof(ServiceState), service.Status.ToString());
        }

        public static void Uninstall(string serviceName)
        {
            ServiceStatus.StopServiceAndWaitForExit(serviceName);
            RunServiceControl($"delete \"{serviceName}\"");
        }

        public static void InstallAndStart(string serviceName, string serviceDisplayName, string binaryPath)
        {
            RunServiceControl($"create \"{serviceName}\" binPath= \"{binaryPath.Replace("\"", "\\\"")}\" DisplayName= \"{serviceDisplayName}\" start= auto");

            using var service = new ServiceController(serviceName);
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
        }

        private static void RunServiceControl(string arguments)
        {
            Log.Debug($"Running 'sc {arguments}'");
            using var process = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false, CreateNoWindow = true });
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                throw new ApplicationException($"'sc {arguments}' failed with exit code {process.ExitCode}");
            }
        }
    }
}
