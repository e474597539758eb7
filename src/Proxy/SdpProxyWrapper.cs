/*
 * P/Invoke declarations for the native sdpproxy library. sdp_proxy_new returns a handle, and every
 * other function takes that handle as its first argument. sdp_proxy_add_gateway registers a tunnel
 * under a long id, and the route, excluded-route and del_gateway calls take that id. The delegate
 * types let native code call back into managed code with control packets, tunnel closes, log
 * lines, errors and new PAC URLs. A caller must keep each delegate it passes referenced for as
 * long as native code may call it, because marshaling a delegate does not keep it alive.
 */
using System.Runtime.InteropServices;

namespace Shared.Proxy {
    /// <summary>
    /// Bindings of the native SdpProxy library (libsdpproxy)
    /// </summary>
    public static class SdpProxyWrapper {
        /// <summary>
        /// This is the name without prefix or extension, so the runtime probes platform forms such
        /// as libsdpproxy.so or sdpproxy.dll.
        /// </summary>
        private const string Library = "sdpproxy";

        /// <summary>
        /// A control packet from a gateway's tunnel
        /// </summary>
        public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);
        /// <summary>
        /// A gateway's tunnel has closed
        /// </summary>
        public delegate void VpnCloseCallback(long id, nint param);
        public delegate void ProxyLogCallback(string message, int level);
        public delegate void ProxyErrorCallback(string message, nint param);
        /// <summary>
        /// The proxy serves a new PAC script at this URL
        /// </summary>
        public delegate void ProxyPacCallback(string pacurl);

        [DllImport(Library)]
        public static extern nint sdp_proxy_new();
        [DllImport(Library)]
        public static extern void sdp_proxy_free(nint proxy);
        [DllImport(Library)]
        public static extern int sdp_proxy_run(nint proxy);
        [DllImport(Library)]
        public static extern void sdp_proxy_stop(nint proxy);
        [DllImport(Library)]
        public static extern void sdp_proxy_reset(nint proxy);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_listen_host(nint proxy, string host);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_pac_listen_host(nint proxy, string host);
        /// <summary>
        /// The count of ports is a signed byte, so no value above 127 can be passed.
        /// </summary>
        [DllImport(Library)]
        public static extern void sdp_proxy_set_listen_port_range(nint proxy, ushort port, sbyte maxPorts);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort port, sbyte maxPorts);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback);
        /// <summary>
        /// The set and update variants both take the full script text.
        /// </summary>
        [DllImport(Library)]
        public static extern void sdp_proxy_set_current_pac_script(nint proxy, string script);
        [DllImport(Library)]
        public static extern void sdp_proxy_update_current_pac_script(nint proxy, string script);
        [DllImport(Library)]
        public static extern void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort);
        [DllImport(Library)]
        public static extern void sdp_proxy_add_noproxy_regexp(nint proxy, string pattern);
        /// <summary>
        /// Returns the gateway id that later calls use. tunnel is a native handle, such as the pipe
        /// read end that VpnProxySite exposes. Each callback is paired with an nint param, and both
        /// callback delegates carry an nint param as their last argument.
        /// </summary>
        [DllImport(Library)]
        public static extern long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, nint tunnel,
            VpnCtrlCallback ctrlCallback, nint ctrlParam, VpnCloseCallback closeCallback, nint closeParam);
        [DllImport(Library)]
        public static extern void sdp_proxy_del_gateway(nint proxy, long id);
        /// <summary>
        /// A route is given as the address and the mask in separate strings, plus a gateway id.
        /// Excluded routes take the same shape.
        /// </summary>
        [DllImport(Library)]
        public static extern void sdp_proxy_add_route(nint proxy, string ip, string mask, long id);
        [DllImport(Library)]
        public static extern void sdp_proxy_del_route(nint proxy, string ip, string mask, long id);
        [DllImport(Library)]
        public static extern void sdp_proxy_add_excluded_route(nint proxy, string ip, string mask, long id);
        [DllImport(Library)]
        public static extern void sdp_proxy_del_excluded_route(nint proxy, string ip, string mask, long id);
        [DllImport(Library)]
        public static extern void sdp_proxy_add_dns_server(nint proxy, string server);
        [DllImport(Library)]
        public static extern void sdp_proxy_add_dns_search_domain(nint proxy, string domain);
        [DllImport(Library)]
        public static extern void sdp_proxy_setup_dns_rewriter(nint proxy, string defaultServers, string specialDomains);
    }
}
