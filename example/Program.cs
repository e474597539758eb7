// A VPN client's use of the library: deploy one site, exchange a control message, log out.
// The controller and the gateway are the stand-in from stubs/Gateway.cs, and the native proxy
// the stand-in built from stubs/sdpproxy.c.
using System;
using System.Text.Json.Nodes;
using System.Threading;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Proxy;
using Stubs;

Log.Level = LogLevel.Warn;
using Gateway gateway = new();
ProxyVpnDevice device = new(new PrintingProxyAutoConfig());
using ManualResetEventSlim replied = new();
device.OnSiteStatusChanged += (sites, ip4, ip6) => {
    foreach(var (site, status) in sites.Statuses) {
        Console.WriteLine($"Site '{site}': {status.Status} (IPv4 {ip4})");
    }
};
device.OnControlChannelMessageReceived += (site, message) => {
    Console.WriteLine($"Reply from '{site}': {message.ToJsonString()}");
    replied.Set();
};
device.OnControlChannelErrorReceived += site => Console.WriteLine($"Control message to '{site}' not sent");

device.Deploy($$"""{"sites":[{"name":"office","host":"localhost","port":{{gateway.Port}},"ip4":"10.8.0.2","routes":["10.1.0.0/16"]}],"dnsServers":["10.1.0.53"]}""", gateway.P12, gateway.Ca);
device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "office", Message = JsonNode.Parse("""{"hello":"gateway"}""") });
if(!replied.Wait(TimeSpan.FromSeconds(10))) {
    Console.WriteLine("No reply from the gateway");
    return 1;
}
device.Logout();
return 0;

/// <summary>
/// The client's part: here it prints what the device writes to the OS proxy settings
/// </summary>
class PrintingProxyAutoConfig : IProxyAutoConfig {
    public OsProxyConfig? GetOsProxyConfig() {
        return new OsProxyConfig();
    }

    public void SetOsProxyConfig(OsProxyConfig config) {
        Console.WriteLine($"OS proxy auto-config URL: '{config.AutoConfigUrl}' enabled: {config.IsAutoConfigUrlEnabled}");
    }
}
