using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces {
    public interface IUntrustedClaimsHandler {
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                   Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

        void CleanUp();

        void AddReason(string reason);
    }
}
