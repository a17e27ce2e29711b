/*
 * Declares P/Invoke entry points into the native sdp_proxy library around one proxy handle from
 * sdp_proxy_new. The handle is configured with log, error and PAC callbacks, listen hosts and port
 * ranges, gateways, routes, DNS servers, search domains and proxy settings, then driven by
 * sdp_proxy_run, sdp_proxy_stop, sdp_proxy_reset and sdp_proxy_free. Gateway ids returned by
 * sdp_proxy_add_gateway tie routes to a gateway. The delegates above the class carry site-level
 * events keyed by site id.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy
{
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string tunIp4, string tunIp6);

    public static class SdpProxyWrapper
    {
        private const string DLLNAME = "sdp_proxy";

        // Proxy API functions
        [DllImport(DLLNAME)]
        public static extern IntPtr sdp_proxy_new();

        /// <summary>
        /// As with any delegate marshaled as a function pointer, the caller must keep the
        /// ProxyLogCallback instance referenced while the proxy may log; the pointer alone does not
        /// keep it alive.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_logcallback(
            IntPtr p,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            ProxyLogCallback logCallback,
            int logLevel);

        /// <summary>
        /// errparam has the same IntPtr type as the param argument of ProxyErrorCallback, giving
        /// the callback a place for caller context.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_errorcallback(
            IntPtr p,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            ProxyErrorCallback errorCallback,
            IntPtr errparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_paccallback(
            IntPtr p,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            ProxyPacCallback pacCallback);
        
        /// <summary>
        /// num is an sbyte, so a count above 127 cannot be expressed; the same holds for the PAC
        /// port range below.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_port_range(
            IntPtr p, ushort port, sbyte num);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_port_range(
            IntPtr p, ushort port, sbyte num);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_host(
            IntPtr p, string host);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_host(
            IntPtr p, string host);

        /// <summary>
        /// The returned long is the gwId that sdp_proxy_del_gateway and the route calls take. The
        /// control and close callbacks each come with their own IntPtr param, and both delegates
        /// must stay referenced while the gateway exists.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_add_gateway(
            IntPtr p, string name, string ipv4, string ipv6,
            IntPtr connectionHandler,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            VpnCtrlCallback vpnCtrlCallback, IntPtr ctrlparam,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            VpnCloseCallback vpnCloseCallback, IntPtr closeparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_gateway(
            IntPtr p, long gwId);

        /// <summary>
        /// Routes pair an address string with a CIDR string and bind to a gateway by the id from
        /// sdp_proxy_add_gateway.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_route(IntPtr p,
            string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_route(IntPtr p,
            string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_server(IntPtr p, string dns);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_excluded_route(IntPtr p,
            string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_search_domain(IntPtr p, string search);

        /// <summary>
        /// Takes the same two strings, DNS servers and search domains, as
        /// OpenSslWrapper.shim_dns_rewrite_create.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_setup_dns_rewriter(
            IntPtr p, string dnsServers, string dnsSearchDomains);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_default_proxy(IntPtr p, string defaultProxy);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_current_pac_script(IntPtr p, string pacScript);

        /// <summary>
        /// Unlike the other lifecycle calls, run reports an int result.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int sdp_proxy_run(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_stop(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_free(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_reset(IntPtr p);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyPacCallback(string pacurl);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VpnCloseCallback(long id, IntPtr param);

        /// <summary>
        /// buf points to len bytes of native memory; managed code must copy it out, for example
        /// with Marshal.Copy, before using it as a byte array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VpnCtrlCallback(
            long id, IntPtr buf, int len, IntPtr param);
    }
}
