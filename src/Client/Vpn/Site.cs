using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// A site as the UI lists it: its name, whether it is connected and through which gateway.
    /// </summary>
    public class Site
    {
        public string Name { get; }

        public bool Connected { get; }

        /// <summary>
        /// Name of the gateway the site is connected through; null while not connected.
        /// </summary>
        public string ConnectedGateway { get; }

        public Site(string name, bool connected, string connectedGateway)
        {
            Name = name;
            Connected = connected;
            ConnectedGateway = connectedGateway;
        }

        /// <summary>
        /// True when both lists hold the same sites with the same state in the same order.
        /// </summary>
        public static bool AreSitesEqual(List<Site> a, List<Site> b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Count; i++)
            {
                if (a[i].Name != b[i].Name || a[i].Connected != b[i].Connected
                    || a[i].ConnectedGateway != b[i].ConnectedGateway)
                {
                    return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            return $"Name: {Name}, Connected: {Connected}, Gateway: {ConnectedGateway}";
        }
    }
}
