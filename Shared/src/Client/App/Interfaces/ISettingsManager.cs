using System;
using Shared.Client.Logic;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        TimeoutSettings TimeoutSettings { get; }

        bool IsService { get; set; }

        string ManagedAppConfig { get; set; }

        Uri ControllerUrl { get; set; }

        bool AutoStart { get; set; }

        bool AutoSaml { get; set; }

        bool HasPendingVersionUpdate { get; set; }

        void Wipe();
    }
}
