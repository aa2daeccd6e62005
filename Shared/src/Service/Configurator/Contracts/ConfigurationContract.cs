using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationContract
    {
        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "authenticationCertificatePath")]
        public string AuthenticationCertificatePath { get; set; }

        [DataMember(Name = "authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }

        [DataMember(Name = "localComputerCertificateName")]
        public string LocalComputerCertificateName { get; set; }

        public bool IsEmpty()
        {
            return ControllerUrl == null && Username == null && Password == null && AuthenticationCertificatePath == null &&
                   AuthenticationCertificatePassword == null && LocalComputerCertificateName == null;
        }
    }
}
