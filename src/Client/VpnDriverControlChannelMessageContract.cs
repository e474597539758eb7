using System.Text.Json.Nodes;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts {
    /// <summary>
    /// A control channel message for one site
    /// </summary>
    public class VpnDriverControlChannelMessageContract {
        /// <summary>
        /// Name of the site
        /// </summary>
        public string SiteId { get; set; } = "";
        public JsonNode? Message { get; set; }
    }
}
