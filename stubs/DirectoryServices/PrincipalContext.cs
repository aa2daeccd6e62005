// Stand-in for System.DirectoryServices.AccountManagement (Active Directory), which Mono does not ship: compiled
// into Windows.Shared where the OS is not Windows. PrincipalContext binds to the domain's LDAP port (389) and
// names the server it reached; a domain that cannot be reached throws, as the real one does.
using System.Net.Sockets;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine, Domain, ApplicationDirectory
    }

    public sealed class PrincipalContext : IDisposable
    {
        private readonly TcpClient _connection = new TcpClient();

        public PrincipalContext(ContextType contextType, string name)
        {
            var server = name ?? Environment.UserDomainName;
            try
            {
                if (!_connection.ConnectAsync(server, 389).Wait(5000))
                {
                    throw new TimeoutException();
                }
            }
            catch (Exception e)
            {
                _connection.Dispose();
                throw new InvalidOperationException("The server could not be contacted.", e);
            }
            ConnectedServer = server;
        }

        public string ConnectedServer { get; }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
