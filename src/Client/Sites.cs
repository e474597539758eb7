using System.Collections.Generic;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types {
    /// <summary>
    /// Statuses of the deployed sites, by site name
    /// </summary>
    public class Sites {
        public Dictionary<string, SiteStatus> Statuses { get; set; } = new();
    }

    public class SiteStatus {
        public string? Host { get; set; }
        public string? Ip { get; set; }
        /// <summary>
        /// "connected" or "disconnected"
        /// </summary>
        public string? Status { get; set; }
        public VpnErrorCode VpnErrorCode { get; set; }
    }
}
