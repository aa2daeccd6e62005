using System.ServiceProcess;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Runs an ISystemService as a Windows service.
    /// </summary>
    public class WindowsService : ServiceBase
    {
        private readonly ISystemService _systemService;

        protected WindowsService(ISystemService systemService)
        {
            _systemService = systemService;
            CanHandleSessionChangeEvent = true;
        }

        public static void Start(ISystemService service)
        {
            Start(new WindowsService(service));
        }

        public static void Start(WindowsService service)
        {
            Run(service);
        }

        protected override void OnStart(string[] args)
        {
            Log.Info("Windows service starting");
            _systemService.StartService(false);
        }

        protected override void OnStop()
        {
            Log.Info("Windows service stopping");
            _systemService.Dispose();
        }
    }
}
