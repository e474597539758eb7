using System.Collections.Generic;
using Shared.Utility.Json;

namespace Shared.Vpn {
    /// <summary>
    /// Deployment from the controller: the sites to connect, DNS and proxy auto-config policy
    /// </summary>
    public class VpnDeployment {
        public List<VpnSite> Sites { get; set; } = new();
        public List<string>? DnsServers { get; set; }
        public List<string>? SearchDomains { get; set; }
        public string? ProxyAutoConfigUrl { get; set; }
        public bool ProxyAutoConfigUrlPersist { get; set; }

        /// <summary>
        /// Deployments are equal when their contents are, so one that parses equal to the
        /// current one is not redeployed
        /// </summary>
        public override bool Equals(object? obj) {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode() {
            return Serializer.ToJson(this).GetHashCode();
        }
    }

    /// <summary>
    /// One site of a deployment and its gateway
    /// </summary>
    public class VpnSite {
        public string? Name { get; set; }
        public string? Host { get; set; }
        public int Port { get; set; }
        public string? Ip4 { get; set; }
        public string? Ip6 { get; set; }
        /// <summary>
        /// Routes as "address/mask"
        /// </summary>
        public List<string> Routes { get; set; } = new();
        public List<string> ExcludedRoutes { get; set; } = new();
        public List<string> DynamicRoutes { get; set; } = new();
        public bool EntitlementBasedRouting { get; set; }
    }
}
