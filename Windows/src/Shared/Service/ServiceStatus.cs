using System;
using System.ServiceProcess;
using Shared.Debug;

namespace Windows.Shared.Service
{
    public static class ServiceStatus
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        public static void StopServiceAndWaitForExit(string serviceName)
        {
            using var service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            Log.Info($"Stopping service '{serviceName}'");
            if (service.Status != ServiceControllerStatus.StopPending)
            {
                service.Stop();
            }

            service.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
        }
    }
}
