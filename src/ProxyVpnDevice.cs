/*
 * Implements IVpnDevice on top of a native SdpProxy instance driven through SdpProxyWrapper; no
 * packet tunnel is used. The constructor creates and configures the native proxy from the current
 * OS proxy settings, then starts its blocking run loop on a background thread. Deploy parses a
 * deployment JSON and calls Redeploy, which starts a ConnectSite thread for each site through
 * ReconnectSite. Each connected site is registered as a native gateway with its routes and stored
 * in _vpnProxySites under its name. Native callbacks carry GCHandle pointers back to the managed
 * site or device, and a closed site is reconnected unless a redeploy is running. Deploy and
 * Restart are serialized by the _redeploying flag under _redeployLock, while Logout unregisters
 * gateways, marks statuses down and restores or enforces OS proxy settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy {
    /// <summary>
    /// Proxy Implementation of IVpnDevice, using VpnProxySite to route network to underlying sites
    /// </summary>
    public class ProxyVpnDevice : IVpnDevice {

        /// <summary>
        /// These delegates live in static readonly fields so the instances handed to native code
        /// stay referenced; a method group passed straight to the interop call would create a
        /// temporary delegate the garbage collector could reclaim while native code still holds it.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        /// <summary>
        /// Read in the constructor after any stale local PAC URL is cleared, and written back by
        /// Logout when no persistent policy PAC URL exists. It is static, so constructing a second
        /// device replaces it.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null!;
        /// <summary>
        /// Holds the last PAC URL reported by the native proxy even while updates are disabled, so
        /// Redeploy can apply it later by calling ProxyPacUpdated itself.
        /// </summary>
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// Set to true while Redeploy waits for the first tunnel and sets up DNS; during that time
        /// ProxyPacUpdated records the URL but leaves OS settings alone.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// Status for each site name, published through OnSiteStatusChanged; every read and write
        /// of Statuses is done under a lock on this object.
        /// </summary>
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new();
        /// <summary>
        /// Holds only the sites that ConnectSite has connected and registered as native gateways,
        /// keyed by site name. Redeploy's wait loop ends as soon as this holds an entry.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
        private VpnDeployment _vpnDeployment = null!;
        /// <summary>
        /// Guards _redeploying; Deploy waits on it with Monitor.Wait, and both Deploy and Restart
        /// pulse it when they finish.
        /// </summary>
        private readonly object _redeployLock = new();
        private bool _redeploying;
        /// <summary>
        /// Native proxy handle from sdp_proxy_new; the route methods and the finalizer check it
        /// against zero before passing it to native code.
        /// </summary>
        private readonly nint _proxyPtr;
        private readonly Thread _sdpProxyThread;
        private static IProxyAutoConfig _proxyAutoConfig = null!;
        /// <summary>
        /// PAC script built from the OS proxy configuration in the constructor and handed to the
        /// native proxy as its current script.
        /// </summary>
        private readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Together with _p12 and _ca, this holds the inputs of the last accepted Deploy so an
        /// identical call returns early; Logout resets all three.
        /// </summary>
        private string _jsonDeployment = null!;
        private string _p12 = null!;
        private string _ca = null!;
        /// <summary>
        /// The first non-null Ip4 and Ip6 among the deployed sites, reported with every status
        /// event; Logout resets them before raising its final event.
        /// </summary>
        private string _ip4 = null!;
        private string _ip6 = null!;
        /// <summary>
        /// Last policy PAC script sent to the native proxy, compared in Redeploy so an unchanged
        /// script is not sent again.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        /// <summary>
        /// Set by SdpProxyLoop around the blocking run call; the finalizer stops and frees the
        /// native proxy only when this is true.
        /// </summary>
        private bool _proxyRunning;
        /// <summary>
        /// Cleared by Logout when undeploying, which stops ConnectSite retry loops and makes
        /// ReconnectSite return; Redeploy sets it back to true.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Number of ConnectSite threads still running, changed with Interlocked; Redeploy keeps
        /// waiting while it is above zero and no site is registered.
        /// </summary>
        private int _connectingSites;
        private const string _debugName = "VPN Proxy Device";

        // Reason cannot inherit doc from interface - CS1591
#pragma warning disable CS1591
        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        /// <summary>
        /// Raised by SendTo when a site replies on the control channel; the payload is the reply
        /// parsed as a JsonNode.
        /// </summary>
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        /// <summary>
        /// Raised by SendToServer with the contract's SiteId when no registered site has that name
        /// or the send returns false.
        /// </summary>
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        // Reason cannot inherit doc from interface - CS1591
#pragma warning disable CS1591
        public string Ip6 {
            get => _ip6;
        }

        // Reason cannot inherit doc from interface - CS1591
#pragma warning disable CS1591
        public string Ip4 {
            get => _ip4;
        }

        // Reason cannot inherit doc from interface - CS1591
#pragma warning disable CS1591
        public bool IsRedeploying {
            // Read without the lock, including by VpnProxySiteClose to decide whether a closed
            // site should be reconnected.
            get => _redeploying;
        }

        // Reason cannot inherit doc from interface - CS1591
#pragma warning disable CS1591        
        public void Connect() {
        }

        /// <summary>
        /// Native control-packet callback. param is the GCHandle pointer that ConnectSite allocated
        /// for the site, so Target gives back the VpnProxySite. The len bytes at buf are copied
        /// into a new managed array before the site handles them, so the site never reads native
        /// memory; a zero len yields an empty array.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param) {
            // Recover managed object
            var site = (VpnProxySite)GCHandle.FromIntPtr(param).Target!;

            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] array = new byte[len];
            Marshal.Copy(buf, array, 0, len);
            site.HandleControlPacket(array, len, true);
        }

        // CA1720: Identifier 'param' ontains type name CA1720
#pragma warning disable CA1720
        protected static void VpnProxySiteClose(long id, nint param) {
#pragma warning restore CA1720
            // param is the device handle that ConnectSite passes with the close callback; a zero
            // pointer gives no device to act on, so nothing happens.
            if(param != nint.Zero) {
                // Recover managed object
                var vpnctx = (ProxyVpnDevice)GCHandle.FromIntPtr(param).Target!;
                // Finds the site by its native gateway id; it is null when the site is no longer
                // in _vpnProxySites, for example after Logout cleared the map.
                var site = vpnctx.GetProxySiteByVpnId(id);
                if(!vpnctx.IsRedeploying && site != null) {
                    Log.Info($"Vpn Site '{site.Name}' closed. Reconnecting.");
                    // The Down status is published first, so listeners see the drop before
                    // ReconnectSite unregisters the gateway and starts a new connect thread.
                    vpnctx.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    vpnctx.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// Native error callback; it receives the device handle set in the constructor but only
        /// logs the message.
        /// </summary>
        protected static void ProxyError(string message, nint param) {
            Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
        }

        /// <summary>
        /// Maps the native integer level onto Shared.Debug.LogLevel and logs through the matching
        /// Log method; null messages become empty strings, and an unknown level is logged as a
        /// warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level) {
            switch((Shared.Debug.LogLevel) level) {
                case Shared.Debug.LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case Shared.Debug.LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        /// <summary>
        /// Native PAC callback, also called directly by Redeploy with the stored URL. A null or
        /// empty URL is ignored, so the previous URL and OS settings stay as they were.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl) {
            if(!string.IsNullOrEmpty(pacurl)) {
                _currentPacUrl = pacurl;
                if(!_proxyPacUpdateDisabled) {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new() {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        /// <summary>
        /// VpnProxySite for specified identifier (SdpProxy identifier)
        /// </summary>
        /// <param name="id">VpnProxySite identifier</param>
        /// <returns>VpnProxySite for specified identifier or null</returns>
        public VpnProxySite? GetProxySiteByVpnId(long id) {
            // Linear scan over the registered sites comparing the native gateway id; the cost
            // grows with the number of connected sites.
            lock(_vpnProxySites) {
                foreach(KeyValuePair<string, VpnProxySite> kp in _vpnProxySites) {
                    if(kp.Value.ProxySiteId == id) {
                        return kp.Value;
                    }
                }
            }
            return null;
        }

        // CA1822: Method can access state 
        // design decision or interface requirement
#pragma warning disable CA1822
        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="pkt">Raw network packet bytes</param>
        /// <param name="len">packet length</param>
        /// <returns>true always</returns>
        public bool WritePacket(byte[] pkt, int len) {
            // Packets are never written here because traffic goes through the native proxy;
            // callers always get true.
            Log.Info("WritePacket: Do Nothing");
            return true;
        }
#pragma warning restore CA1822

        /// <summary>
        /// Update status if site. Only legacy VPN Driver support
        /// Most of arguments are ignored using ProxyDevice
        /// </summary>
        /// <param name="site">Site Name</param>
        /// <param name="gatewayId">Gateway Id</param>
        /// <param name="gatewayHost">Gateway hostname</param>
        /// <param name="gatewayIp">Site Ip</param>
        /// <param name="status">Current Site Status</param>
        /// <param name="vpnErrorCode">Current Site Vpn Error Code</param>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode) {
            // Updates are ignored when there is no deployment, which is the case before the first
            // Deploy and after Logout has cleared it.
            if(_vpnDeployment != null) {
                Log.Info($"Update Site Status '{site}' - Status: {status}");
                lock(_sites) {
                    // ConvertToSiteStatus can return several entries; each one overwrites its key
                    // in _sites, and sites not in the result keep their current status.
                    Dictionary<string, SiteStatus> siteStatuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
                    foreach(KeyValuePair<string, SiteStatus> pair in siteStatuses) {
                        _sites.Statuses[pair.Key] = pair.Value;
                    }
                    // The event is raised inside the lock with the whole status collection and the
                    // current addresses, so handlers run while _sites is held.
                    OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
                }
            }
        }

        /// <summary>
        /// Deploy from Spa Controller Config
        /// here _redeployLock is important, to avoid overlaps after deployment and before side connects.
        /// </summary>
        /// <param name="deploymentJson">Json Controller Claim Response</param>
        /// <param name="p12">PKCS12 Certificate String</param>
        /// <param name="ca">Certificate Authority String</param>
        public void Deploy(string deploymentJson, string p12, string ca) {
            // Any null input is logged and ignored, leaving the current deployment active.
            if(deploymentJson == null || p12 == null || ca == null) {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // Fast path: unchanged input strings while a deployment exists mean nothing needs
            // redeploying.
            if(_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca) {
                return;
            }

            // Different strings can still describe the same deployment; VpnDeployment.Equals
            // decides, and on a match the new strings are not stored.
            VpnDeployment newDeploy = Serializer.ToObject<VpnDeployment>(deploymentJson)!;

            if(newDeploy.Equals(_vpnDeployment)) {
                return;
            }

            // Restart returns early while this flag is set, and VpnProxySiteClose skips
            // reconnecting. A deploy waits until a running restart or deploy has finished.
            lock(_redeployLock) {
                while(_redeploying) {
                    Monitor.Wait(_redeployLock);
                }
                _redeploying = true;
            }
            // The fields are set before Redeploy, which reads them. Redeploy runs on this caller's
            // thread and blocks until a site registers or no site is still connecting.
            try {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;

                _vpnDeployment = newDeploy;

                Redeploy();
            } finally {
                // The finally block clears the flag even when Redeploy throws and wakes any Deploy
                // waiting on the lock.
                lock(_redeployLock) {
                    _redeploying = false;
                    Monitor.PulseAll(_redeployLock);
                }
            }
        }

        /// <summary>
        /// Sends control channel messages to sites. Only used by legacy VPN Driver support
        /// </summary>
        /// <param name="contract">contract ready to send to the site</param>
        public void SendToServer(Client.Logic.Components.VpnDriver.Contracts.VpnDriverControlChannelMessageContract contract) {
            // Only the logged copy has its tokens masked; the message actually sent is serialized
            // again from contract.Message. Example: "claimsToken":"abc" in the JSON becomes
            // "claimsToken":"*" in the log.
            string msg = Regex.Replace(
                Serializer.ToJson(contract),
                @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""",
                "\"$1\":\"*\""
            );
            bool result = false;

            lock(_vpnDeployment.Sites) {
                // _vpnProxySites is keyed by site name, so contract.SiteId must be the site's
                // name; a site that is not registered gets the error event. SendToServer also
                // requires a current deployment.
                VpnProxySite? site;
                lock(_vpnProxySites) {
                    _vpnProxySites.TryGetValue(contract.SiteId, out site);
                }
                if(site != null) {
                    Log.Debug($"SendToServer / {site.Name} : {msg}");
                    result = site.SendTo(Serializer.ToJson(contract.Message));
                }
            }

            // False when the site name is not registered or the site's SendTo failed; either case
            // raises the error event with the SiteId.
            if(!result) {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Callback for control channel messages received from site. Only used by legacy VPN support
        /// </summary>
        /// <param name="site">Site identifier</param>
        /// <param name="msg">Control Channel message</param>
        public void SendTo(string site, string msg) {
            Log.Debug("SendTo reply " + msg);
            // The reply is parsed into a JsonNode and passed on with the site identifier
            // unchanged.
            var msgobject = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, msgobject!);
        }

        // Force restart by connecting to all sites.
        // Note: Some sites might be down on session start, that's normal.
        public void Restart() {
            Log.Info("Restarting connection with all sites");
            // A restart already running, or a running deploy, makes this call return at once
            // without queuing another restart.
            lock(_redeployLock) {
                if(_redeploying) {
                    return;
                }
                _redeploying = true;
            }
            // The work runs on a new thread, so Restart returns right away; the finally block
            // clears the flag and wakes waiting Deploy calls even if Redeploy throws.
            Thread restartThread = new(() => {
                try {
                    // With undeploy false Logout only logs, so the old gateways are dropped by
                    // Redeploy, which calls sdp_proxy_reset when sites are registered.
                    Logout(false);
                    // Wait for terminate tunnels to exit
                    Thread.Sleep(1000);
                    // Passing false keeps the cached site statuses instead of recreating them.
                    Redeploy(false);
                } finally {
                    lock(_redeployLock) {
                        _redeploying = false;
                        Monitor.PulseAll(_redeployLock);
                    }
                }
            });
            restartThread.Start();
        }

        /// <summary>
        /// Logout and clean up and restore proxy settings
        /// </summary>
        /// <param name="undeploy">Close tunnels and unregister from Proxy</param>
        public void Logout(bool undeploy = true) {
            Log.Info($"Logout undeploy={undeploy}");
            if(undeploy && _vpnDeployment != null) {
                // The deployment is captured and the shared fields are cleared before teardown, so
                // SetSiteStatus ignores updates and ReconnectSite and ConnectSite stop retrying
                // while gateways close.
                var deployed = _vpnDeployment;

                _vpnDeployment = null!;
                _p12 = null!;
                _ca = null!;
                _jsonDeployment = null!;
                _ip4 = null!;
                _ip6 = null!;
                _keepConnecting = false;

                // Locks the captured Sites list, the same object SendToServer locks, so no control
                // message is sent to a site while it is being torn down.
                lock(deployed.Sites) {
                    Log.Debug("Sites Logout");
                    foreach(VpnSite site in deployed?.Sites ?? new List<VpnSite>()) {
                        if(_vpnProxySites.ContainsKey(site.Name!)) {
                            VpnProxySite proxysite = _vpnProxySites[site.Name!];
                            if(proxysite != null) {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // The gateway is removed from the native proxy before the site
                                // logs out and its tunnel closes; each registered site adds a 500
                                // ms pause.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxysite.ProxySiteId);
                                // Wait for SdpProxy to unregister site before proceeding with logout
                                Thread.Sleep(500);
                                proxysite.Logout();
                                proxysite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Listeners see every site as disconnected, with the addresses already reset,
                // before the statuses and the site map are cleared.
                MarkAllSitesDown();

                lock(_sites) {
                    _sites.Statuses.Clear();
                    _vpnProxySites.Clear();
                }

                // if ProxyAutoConfigUrlPersist is set, make sure pac url setting is restored
                // otherwise restore original
                if(deployed!.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployed.ProxyAutoConfigUrl)) {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployed.ProxyAutoConfigUrl + "'");
                    OsProxyConfig osProxyConfig = new() {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployed.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                } else {
                    Log.Info("Restoring OS Proxy Settings.");
                    // Puts back the configuration read at construction, with any stale local PAC
                    // URL already removed.
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig!);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Update site status in _sites
        /// </summary>
        private void MarkAllSitesDown() {
            // Entries are kept but their host and IP are reset, the status becomes "disconnected"
            // and the error code becomes None; one event is raised after all updates.
            lock(_sites) {
                foreach(KeyValuePair<string, SiteStatus> entry in _sites.Statuses) {
                    entry.Value.Host = null!;
                    entry.Value.Ip = null!;
                    entry.Value.Status = "disconnected";
                    entry.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Connect to all sites of the current deployment and set up DNS and PAC settings
        /// </summary>
        /// <param name="newSites">If true reset all cached site statuses</param>
        private void Redeploy(bool newSites = true) {
            // Called by Deploy and Restart; with no deployment there is nothing to connect.
            if(_vpnDeployment == null) {
                Log.Warn("Deploy nothing");
                return;
            }

            lock(_sites) {
                // When true, the statuses are rebuilt with a fresh entry for each deployed site
                // name, so sites dropped from the deployment disappear from the status list.
                if(newSites) {
                    _sites.Statuses.Clear();
                    foreach(VpnSite site in _vpnDeployment.Sites) {
                        _sites.Statuses[site.Name!] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string? dep_ip4 = null;
            string? dep_ip6 = null;

            _keepConnecting = true;

            // Registered gateways from an earlier run are reset in the native proxy before new
            // connect threads start, so names in the map never refer to stale gateway ids.
            if(_vpnProxySites.Count > 0) {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                _vpnProxySites.Clear();
            }

            foreach(VpnSite site in _vpnDeployment.Sites) {
                if(dep_ip4 == null) {
                    dep_ip4 = site.Ip4;
                }
                if(dep_ip6 == null) {
                    dep_ip6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                // Each deployment site gets a new VpnProxySite; ReconnectSite starts its connect
                // thread and returns after a 50 ms pause.
                VpnProxySite vpsite = new(site, this);

                ReconnectSite(vpsite);

                // Store away addresses from site
                _ip4 = dep_ip4;
                _ip6 = dep_ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // wait until at least one tunnel has been established
            _proxyPacUpdateDisabled = true;

            bool empty = true;
            // There is no timeout here. Redeploy blocks until at least one ConnectSite thread
            // registers a site or no site is still connecting (no sites, certificate errors,
            // logout), so DNS and PAC setup never run before a tunnel exists while one may come.
            do {
                lock(_vpnProxySites) {
                    empty = _vpnProxySites.Count == 0;
                }
                // Because this is a do-while loop, Redeploy always sleeps at least 500 ms, even
                // when a site is already registered or no site is connecting.
                Thread.Sleep(500);
            } while(empty && _connectingSites > 0);

            // A logout while waiting ends the deploy here.
            if(_vpnDeployment == null) {
                _proxyPacUpdateDisabled = false;
                return;
            }

            bool hasSpecialDns = false;
            List<string> dnsServers = new();
            List<string> specialDns = new();

            // Only addresses without ':' (IPv4) become default DNS servers, and only when the
            // deployment gave an IPv4 address; IPv6 entries are skipped here.
            foreach(string dns in _vpnDeployment.DnsServers ?? new List<string>()) {
                if(dns.IndexOf(':') == -1 && _ip4 != null) {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    dnsServers.Add(dns);
                    Log.Info("Default DNS Server: " + dns);
                }
            }

            foreach(string dnsDomain in _vpnDeployment.SearchDomains ?? new List<string>()) {
                string dnsServer = string.Empty;
                string dnsDomainOnly = dnsDomain;

                // Entries shaped "dns.server.<address>.<domain>" carry a DNS server for a domain;
                // any such entry turns on the DNS rewriter below.
                if(dnsDomain.StartsWith("dns.server.")) {
                    hasSpecialDns = true;

                    // check for ipv6 tag
                    int offset = "dns.server.".Length;
                    if(dnsDomain.IndexOf(':', offset) == -1) {
                        int cnt;
                        int pos;
                        for(cnt = 0, pos = offset; cnt < 4 && (pos = dnsDomain.IndexOf('.', pos + 1)) != -1; cnt++) {
                        }
                        dnsDomainOnly = dnsDomain[(pos + 1)..];
                        dnsServer = dnsDomain.Substring(offset, pos - offset);
                        specialDns.Add(dnsDomain);
                    } else {
                        // An IPv6 address contains no dots, so the first dot after the prefix
                        // splits it. Example: "dns.server.fd00::53.corp" gives server "fd00::53"
                        // and domain "corp"; with no dot the entry is skipped with a warning.
                        int last = dnsDomain.IndexOf('.', offset);
                        if(last != -1) {
                            dnsDomainOnly = dnsDomain[(last + 1)..];
                            dnsServer = dnsDomain.Substring(offset, last - offset);
                            specialDns.Add(dnsDomain);
                        } else {
                            dnsDomainOnly = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + dnsDomain);
                        }
                    }
                }

                if(dnsDomainOnly != string.Empty) {
                    // "dns.server.<address>.default" adds the address as a default DNS server and
                    // does not add a search domain.
                    if(dnsDomainOnly == "default" && dnsServer != string.Empty) {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsServer);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        dnsServers.Add(dnsServer);
                    } else if(dnsDomainOnly == "nxdomain" && dnsServer != string.Empty) {
                        // "dns.server.<address>.nxdomain" adds no search domain; the raw entry
                        // still reaches the rewriter through specialDns.
                        Log.Info("Skipping special DNS domain .nxdomain");
                    } else {
                        // Every other domain becomes a search domain; its server, if any, reaches
                        // the native proxy only through the rewriter's special list.
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dnsDomainOnly);
                        if(dnsServer != string.Empty) {
                            Log.Info("DNS Server " + dnsServer + " will be used for Domain: " + dnsDomainOnly);
                        } else {
                            Log.Info("DNS Domain " + dnsDomainOnly + " added");
                        }
                    }
                }
            }

            string defaultDnsServer = string.Join(",", dnsServers);
            string specialDnsServer = string.Join(",", specialDns);
            if(hasSpecialDns) {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, defaultDnsServer, specialDnsServer);
            }

            _proxyPacUpdateDisabled = false;
            // Applies any PAC URL that arrived while updates were disabled; an empty stored URL
            // changes nothing.
            ProxyPacUpdated(_currentPacUrl);

            // Disable if we have a pac URL from policy (vpn meta)
            // Also update settings and do not change this anymore
            // On rebuild we will still display "This device has been configured by your IT administrator"
            if(!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl)) {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                // The policy URL is turned into a PAC script, which is sent to the native proxy
                // only when it differs from the last one sent.
                string pacfile = new OsProxyConfig {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                }.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + pacfile);
                if(_enforcePacScript != pacfile) {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacfile);
                    _enforcePacScript = pacfile;
                }
            } else {
                // Clearing the cache means a later policy URL is sent even if it produces the same
                // script as before.
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Reconnect site if connection is lost
        /// </summary>
        /// <param name="site"></param>
        public void ReconnectSite(VpnProxySite site) {
            // dont reconnect if logout has been initiated
            if(!_keepConnecting) {
                return;
            }

            // A registered site is unregistered from the native proxy, given 500 ms, marked
            // unregistered with -1 and has its tunnel closed before the new connect thread starts.
            if(site.ProxySiteId != -1) {
                // unregister site before attempting to reconnect
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);

                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // ConnectSite retries in a loop, so it runs on a background thread that does not keep
            // the process alive. Redeploy waits while any site is still connecting.
            Interlocked.Increment(ref _connectingSites);
            new Thread(() => {
                ConnectSite(site);
                Interlocked.Decrement(ref _connectingSites);
            }) {
                IsBackground = true
            }.Start();

            // The short pause staggers the start of connect threads when Redeploy loops over many
            // sites.
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site) {
            // Catch double deploy + null-ref
            if(_vpnDeployment == null) {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            // Retries every 2 seconds on recoverable errors. The loop ends on success, on a
            // certificate, server name or CRL error, or when Logout clears _keepConnecting.
            while(_keepConnecting) {
                VpnErrorCode result = site.Connect(_p12, _ca);
                if(result == VpnErrorCode.None) {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // The site handle is passed with the control-packet callback and the device
                    // handle with the close callback; both are converted back with
                    // GCHandle.FromIntPtr in those callbacks.
                    GCHandle siteHandle = GCHandle.Alloc(site);
                    GCHandle thisHandle = GCHandle.Alloc(this);

                    // The id returned by the native proxy is what GetProxySiteByVpnId matches and
                    // what every route for this site is registered under.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                        site.Name ?? "",
                        site.Ip4 ?? "",
                        site.Ip6 ?? "",
                        site.Tunnel,
                        vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                        vpnCloseCallback, GCHandle.ToIntPtr(thisHandle)
                    );

                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock(_vpnProxySites) {
                        // Adding the site here is what lets Redeploy's wait loop continue and
                        // makes the site reachable by name for SendToServer and Logout.
                        _vpnProxySites[site.Name!] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");

                    foreach(var route in site.Routes) {
                        string[] ipAndMask = route.Split('/');
                        if((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                           (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null)) {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach(var route in site.ExcludedRoutes) {
                        string[] ipAndMask = route.Split('/');
                        if((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                           (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null)) {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    // Dynamic routes go through AddSiteRoute just like static routes and are
                    // filtered by address family in the same way.
                    foreach(var route in site.DynamicRoutes) {
                        string[] ipAndMask = route.Split('/');
                        if((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null)) {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    break;
                } else if(result == VpnErrorCode.BadClientCertificate ||
                          result == VpnErrorCode.BadServerCertificate ||
                          result == VpnErrorCode.BadCACertificate ||
                          result == VpnErrorCode.ServerNameError ||
                          result == VpnErrorCode.CrlMissing ||
                          result == VpnErrorCode.CrlCertRevoked) {
                    // Unrecoverable SLL error
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    break;
                } else {
                    Thread.Sleep(2000);
                }
            }
        }

        public void AddSiteRoute(long siteId, string routeIp4) {
            if(_proxyPtr != nint.Zero) {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Adding route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, but the route is registered as excluded for the gateway.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string routeIp4) {
            if(_proxyPtr != nint.Zero) {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route added through AddSiteRoute, passing the same address, prefix and gateway
        /// id to the native proxy.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string routeIp4) {
            if(_proxyPtr != nint.Zero) {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Removing route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Counterpart of AddSiteExcludedRoute, using the same split and the same gateway id.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string routeIp4) {
            if(_proxyPtr != nint.Zero) {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Removing Excluded route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Main loop of SdpProxy will block and keep proxy running, until stop has been called
        /// </summary>
        private void SdpProxyLoop() {
            // Runs on _sdpProxyThread; sdp_proxy_run blocks until the proxy stops, and a non-zero
            // result throws.
            _proxyRunning = true;
            if(_proxyPtr != nint.Zero) {
                if(SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0) {
                    throw new ApplicationException("SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// ProxyVpnDevice Constructor
        /// </summary>
        /// <param name="proxyAutoConfig">ProxyAutoConfig Instance</param>
        /// <param name="listenHost">SdpProxy Listen Host (default: localhost)</param>
        /// <param name="listenPort">SdpProxy Listen Port (default: 3128)</param>
        /// <param name="listenPacScriptPort">SdpProxy Pac Script Port (default: 3198)</param>
        /// <param name="maxListenPorts">Max ports to try (default: 10)</param>
        public ProxyVpnDevice(
            IProxyAutoConfig? proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10) {

            // The device handle is passed as the error callback's parameter.
            GCHandle thishandle = GCHandle.Alloc(this);

            // Initialize and setup sdp protocol library
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Both listeners receive a start port together with maxListenPorts as their range.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The log level is read once here, so later changes to Log.Level are not passed to the
            // native proxy.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int) Shared.Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thishandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            // Get current PAC script from OS to use for passthru
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig()!;

            // clear pac url setting if its a stale result of previous evsatix session
            if(_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
               _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_")) {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // Set and respect explicit proxy settings
            if(_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1) {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if(!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride)) {
                // ProxyOverride entries are separated by ';'; "<local>" is skipped and each other
                // entry is passed to the native proxy as a no-proxy pattern.
                foreach(string passthru in _currentOsProxyConfig.ProxyOverride.Split(';')) {
                    if(passthru != "<local>") {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + passthru);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, passthru);
                    }
                }
            }

            // Run main proxy loop in background thread
            Log.Info("Running Evsatix Sdp Proxy");
            // As a background thread, the proxy loop does not keep the process alive on its own.
            _sdpProxyThread = new Thread(SdpProxyLoop) {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        ~ProxyVpnDevice() {
            // Only when the loop is running: the native proxy is stopped, the loop thread is
            // joined, and then the native instance is freed.
            if(_proxyRunning && _proxyPtr != nint.Zero) {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }
    }
}
