using System;
using System.Runtime.Serialization;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The device as the controller knows it (sent with authentication and on-boarding).
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        private const string DeviceIdKey = "deviceId";

        public DeviceInfo(ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            var information = systemInformationProvider.GetCustomSystemInformation();
            DeviceId = information != null && information.TryGetValue(DeviceIdKey, out var deviceId)
                ? deviceId?.ToString()
                : Environment.MachineName;
            Hostname = Environment.MachineName;
            ClientType = clientType.ToString().ToLower();
        }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; private set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; private set; }

        [DataMember(Name = "clientType")]
        public string ClientType { get; private set; }
    }
}
