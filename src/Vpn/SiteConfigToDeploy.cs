using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn {
    public enum VpnSiteStatus {
        Up,
        Down
    }

    public enum VpnErrorCode {
        None,
        ConnectionFailed,
        BadClientCertificate,
        BadServerCertificate,
        BadCACertificate,
        ServerNameError,
        CrlMissing,
        CrlCertRevoked
    }

    /// <summary>
    /// Turns a VPN driver's site report into site statuses
    /// </summary>
    public static class SiteConfigToDeploy {
        /// <summary>
        /// Status of one site, "connected" when it is up and "disconnected" otherwise
        /// </summary>
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode) {
            return new Dictionary<string, SiteStatus> {
                [site] = new SiteStatus {
                    Host = gatewayHost,
                    Ip = gatewayIp,
                    Status = status == VpnSiteStatus.Up ? "connected" : "disconnected",
                    VpnErrorCode = vpnErrorCode
                }
            };
        }
    }
}
