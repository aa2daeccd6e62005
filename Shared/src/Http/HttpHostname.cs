/*
 * Wraps a host name string set once at construction, and prints it bracketed for log output.
 */
namespace Shared.Http
{
    public class HttpHostname
    {
        public HttpHostname(string hostname)
        {
            HostName = hostname;
        }

        public string HostName { get; private set; }

        public override string ToString()
        {
            return "[Hostname: " + HostName + "]";
        }
    }
}
