using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces {
    public interface ISystemInformationProvider {
        Os OsInformation { get; }
        ComparableList MacAddresses { get; }

        Dictionary<string, object> GetCustomSystemInformation();
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
    }
}
