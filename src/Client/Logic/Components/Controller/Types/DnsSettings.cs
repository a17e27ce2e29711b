/*
 * DNS servers, search domains and a flag to block local DNS requests, set only through the
 * constructor. The lists are the caller's own instances, and a default value has null lists.
 */
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings
    {
        public List<string> DnsServers { get; private set; }
        public List<string> DnsSearchDomains { get; private set; }
        public bool BlockLocalDnsRequests { get; private set; }

        public DnsSettings(List<String> servers, List<String> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
