using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn {
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, JsonNode message);
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// A device that carries a client's traffic to the sites of a deployment
    /// </summary>
    public interface IVpnDevice {
        /// <summary>
        /// Raised when a site's status changes
        /// </summary>
        event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        /// <summary>
        /// Raised for each control channel message from a site
        /// </summary>
        event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        /// <summary>
        /// Raised when a control channel message could not be sent to a site
        /// </summary>
        event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        string Ip4 { get; }
        string Ip6 { get; }
        bool IsRedeploying { get; }

        void Connect();
        bool WritePacket(byte[] pkt, int len);
        void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
        void Deploy(string deploymentJson, string p12, string ca);
        void SendToServer(VpnDriverControlChannelMessageContract contract);
        void Restart();
        void Logout(bool undeploy = true);
    }
}
