using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces {
    /// <summary>
    /// Answers the on-demand claims the controller asks for (see DeviceClaimCollector.GetOnDemandClaimValue).
    /// </summary>
    public interface IOnDemandClaimProvider {
        bool FileExists(string path);
        long FileSize(string path);
        DateTime FileCreated(string path);
        DateTime FileUpdated(string path);
        string FileVersion(string path);
        string FileSHA512(string path);
        bool ProcessRunning(string name);
        ComparableList ProcessList();
        bool ServiceRunning(string name);
        ComparableList ServiceList();
        bool RegExists(string path);
        object RegQuery(string path);
    }
}
