/*
 * Wraps a host name string that is sent as the Host header and shown bracketed by ToString.
 */
namespace Shared.Http
{
    public class HttpHostname
    {
        public HttpHostname(string hostname)
        {
            this.HostName = hostname;
        }

        public string HostName { get; private set; }

        public override string ToString()
        {
            return "[Hostname: " + this.HostName + "]";
        }
    }
}
