using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;
using Stubs;
using Xunit;

// The device keeps some state in static fields
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shared.Tests {
    /// <summary>
    /// The OS proxy settings that a client hands in, recording what the device writes
    /// </summary>
    internal class RecordingProxyAutoConfig : IProxyAutoConfig {
        /// <summary>
        /// GetOsProxyConfig returns this object as it is, so a test sets it before building the
        /// device. The logout test checks that this very instance is written back.
        /// </summary>
        public OsProxyConfig Os { get; set; } = new();
        public List<OsProxyConfig> Written { get; } = new();

        public OsProxyConfig? GetOsProxyConfig() {
            return Os;
        }

        public void SetOsProxyConfig(OsProxyConfig config) {
            lock(Written) {
                Written.Add(config);
            }
        }
    }

    /// <summary>
    /// Site statuses as the device's events report them, "status code" by site
    /// </summary>
    internal class StatusWatch {
        private readonly List<string> _events = new();
        /// <summary>
        /// Replaced whole on each event, so the indexer shows only the latest report, and a site
        /// missing from that report reads as null.
        /// </summary>
        private Dictionary<string, string> _last = new();

        public StatusWatch(IVpnDevice device) {
            device.OnSiteStatusChanged += (sites, ip4, ip6) => {
                lock(_events) {
                    // Each value becomes "status code", for example "connected None" or
                    // "disconnected ConnectionFailed", which is the form WaitFor conditions
                    // compare against.
                    _last = sites.Statuses.ToDictionary(pair => pair.Key, pair => $"{pair.Value.Status} {pair.Value.VpnErrorCode}");
                    // Events keeps one line per report, with sites sorted by name, for example
                    // "hq: connected None, lab: connected None". A test can therefore find a past
                    // state after it has been replaced.
                    _events.Add(string.Join(", ", _last.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}: {pair.Value}")));
                    Reported = sites;
                }
            };
        }

        public Sites? Reported { get; private set; }

        public string? this[string site] {
            get {
                lock(_events) {
                    return _last.GetValueOrDefault(site);
                }
            }
        }

        public List<string> Events {
            get {
                lock(_events) {
                    // Returns a copy, so a caller can enumerate it while new events keep arriving.
                    return _events.ToList();
                }
            }
        }
    }

    public sealed class ProxyVpnDeviceTests : IDisposable {
        /// <summary>
        /// Kept so that Dispose can restore the real console.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new();
        private readonly RecordingProxyAutoConfig _os = new();
        private readonly Gateway _gateway = new();

        public ProxyVpnDeviceTests() {
            // Debug, so that Debug-level lines such as the native proxy's run line are captured.
            Log.Level = LogLevel.Debug;
            Console.SetOut(_log);
        }

        public void Dispose() {
            _gateway.Dispose();
            Console.SetOut(_console);
            Log.Level = LogLevel.Info;
        }

        private string Logged {
            get {
                // Locks the writer that Console.Out returns after SetOut, the same object that log
                // writes go through, while taking a snapshot of the text.
                lock(Console.Out) {
                    return _log.ToString();
                }
            }
        }

        private int CountLogged(string pattern) {
            // Counts non-overlapping regex matches over the whole log, so dots and parentheses in
            // a pattern act as regex syntax.
            return Regex.Matches(Logged, pattern).Count;
        }

        /// <summary>
        /// Polls every 50 ms and fails the test after 20 s with a message naming what it waited
        /// for.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what) {
            Stopwatch waited = Stopwatch.StartNew();
            while(!condition()) {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which is then released. Nothing listens
        /// there afterwards, so a site pointed at it fails to connect.
        /// </summary>
        private static int FreePort() {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Site(string name, string host = "localhost", int? port = null) {
            return $$"""{"name":"{{name}}","host":"{{host}}","port":{{port ?? _gateway.Port}},"ip4":"10.8.0.2","routes":["10.1.0.0/16"]}""";
        }

        private void Deploy(ProxyVpnDevice device, string sites, string policy = "") {
            // policy is spliced in right after the sites array, so it must start with a comma.
            device.Deploy($$"""{"sites":[{{sites}}]{{policy}}}""", _gateway.P12, _gateway.Ca);
        }

        [Fact]
        public void StartClearsAStalePacUrlAndPassesTheExplicitProxySettings() {
            _os.Os = new OsProxyConfig {
                AutoConfigUrl = "http://localhost:3198/sdp_proxy_pac_7",
                IsAutoConfigUrlEnabled = true,
                HttpProxy = new HttpProxyConfig { IsEnabled = true, Server = "proxy.corp", Port = 8080 },
                TotalProxies = 1,
                ProxyOverride = "*.corp;<local>;10.*"
            };
            // Building the device alone is expected to write the OS settings exactly once with the
            // stale PAC URL cleared, and to hand the explicit proxy and the bypass list to the
            // native proxy.
            new ProxyVpnDevice(_os);

            OsProxyConfig written = Assert.Single(_os.Written);
            Assert.Equal(("", false), (written.AutoConfigUrl, written.IsAutoConfigUrlEnabled));
            // Polled, because the run line can appear after the constructor returns.
            WaitFor(() => Logged.Contains("sdp_proxy_run proxy on localhost:3128"), "the proxy to run");
            Assert.Contains("sdp_proxy_set_default_proxy proxy.corp:8080", Logged);
            Assert.Contains("sdp_proxy_add_noproxy_regexp *.corp", Logged);
            Assert.Contains("sdp_proxy_add_noproxy_regexp 10.*", Logged);
            // "<local>" is expected not to become a no-proxy pattern, while "*.corp" and "10.*"
            // pass through as they are.
            Assert.DoesNotContain("sdp_proxy_add_noproxy_regexp <local>", Logged);
        }

        [Fact]
        public void NativeLogLinesFollowTheLevelAtConstructionAndNativeErrorsReachLogError() {
            Log.Level = LogLevel.Info;
            // Built while Level is Info, so its native logging is expected to keep that level even
            // after Level returns to Debug. The 300 ms sleep gives its run line time to show up if
            // it would.
            ProxyVpnDevice quiet = new(_os, "quiet.local");
            Log.Level = LogLevel.Debug;
            Thread.Sleep(300);
            Assert.DoesNotContain("sdp_proxy_run proxy on quiet.local", Logged);

            // Gateway 9 was never registered, so the native error is expected to come out as an
            // [Error] line.
            quiet.AddSiteRoute(9, "10.9.0.0/16");
            Assert.Matches(@"\[Error\] .*sdp_proxy_add_route 10.9.0.0/16 via 9: unknown gateway 9", Logged);

            new ProxyVpnDevice(_os, "loud.local");
            WaitFor(() => Regex.IsMatch(Logged, @"\[Debug\] .*sdp_proxy_run proxy on loud.local"), "the proxy's Debug line");
        }

        [Fact]
        public void DeployConnectsTheSitesAndSetsUpRoutesDnsAndPac() {
            // A local HTTP server that serves a fixed PAC script for the deploy to download. Its
            // loop ends when Stop makes GetContext throw.
            int pacPort = FreePort();
            using HttpListener pacServer = new();
            pacServer.Prefixes.Add($"http://localhost:{pacPort}/");
            pacServer.Start();
            Task.Run(() => {
                while(true) {
                    HttpListenerContext context = pacServer.GetContext();
                    context.Response.OutputStream.Write("function FindProxyForURL(url, host) { return 'DIRECT'; }"u8);
                    context.Response.Close();
                }
            });
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            // hq has IPv4 and IPv6 routes, an excluded route and a dynamic route, and lab lists an
            // IPv6 route first. The dns.server.<ip>.<suffix> search domains are expected to feed
            // the DNS rewriter and the DNS servers, as the assertions below show.
            string json = $$"""
                {"sites":[
                  {"name":"hq","host":"localhost","port":{{_gateway.Port}},"ip4":"10.8.0.2","ip6":"fd00::2","routes":["10.1.0.0/16","fd01::/64"],
                   "excludedRoutes":["10.1.9.0/24"],"dynamicRoutes":["10.2.0.0/16"],"entitlementBasedRouting":true},
                  {"name":"lab","host":"localhost","port":{{_gateway.Port}},"ip4":"10.9.0.2","routes":["fd03::/64","10.3.0.0/16"]}],
                 "dnsServers":["10.1.0.53","fd00::53"],
                 "searchDomains":["corp.example","dns.server.10.1.0.54.lab.example","dns.server.10.1.0.55.default","dns.server.10.1.0.56.nxdomain","dns.server.fd00::54.v6.example"],
                 "proxyAutoConfigUrl":"http://localhost:{{pacPort}}/policy.pac"}
                """;
            device.Deploy(json, _gateway.P12, _gateway.Ca);
            WaitFor(() => statuses["hq"] == "connected None" && statuses["lab"] == "connected None", "both sites to connect");
            // Waited for separately, since these routes can be logged after both sites report
            // connected.
            WaitFor(() => Logged.Contains("sdp_proxy_add_route 10.2.0.0/16 via") && Logged.Contains("sdp_proxy_add_route 10.3.0.0/16 via"), "the routes");

            Assert.Equal(("10.8.0.2", "fd00::2"), (device.Ip4, device.Ip6));
            string log = Logged;
            foreach(string call in new[] {
                "add_route 10.1.0.0/16 via", "add_route fd01::/64 via", "add_excluded_route 10.1.9.0/24 via",
                "add_dns_server 10.1.0.53", "add_dns_server 10.1.0.55", "add_dns_search_domain corp.example",
                "add_dns_search_domain lab.example", "add_dns_search_domain v6.example",
                "setup_dns_rewriter default 10.1.0.53,10.1.0.55 special dns.server.10.1.0.54.lab.example,dns.server.10.1.0.55.default,dns.server.10.1.0.56.nxdomain,dns.server.fd00::54.v6.example",
                "update_current_pac_script function FindProxyForURL" }) {
                Assert.Contains("sdp_proxy_" + call, log);
            }
            // lab's fd03::/64 route and the fd00::53 DNS server are expected to be left out, while
            // hq's fd01::/64 is routed.
            Assert.DoesNotContain("fd03::/64 via", log);
            Assert.DoesNotContain("sdp_proxy_add_dns_server fd00::53", log);
            Assert.DoesNotMatch("sdp_proxy_add_dns_search_domain (default|nxdomain)", log);
            OsProxyConfig applied = _os.Written.Last();
            // The OS is expected to point at the proxy's own PAC URL, not at the policy URL.
            Assert.Matches("^http://localhost:3198/sdp_proxy_pac_[0-9]+$", applied.AutoConfigUrl);
            Assert.True(applied.IsAutoConfigUrlEnabled);

            // These three deploys pass the same JSON, the same JSON on one line, and a null client
            // certificate. Only a bad-deployment warning is expected from them, with no further
            // "Deploying" line and no third gateway.
            device.Deploy(json, _gateway.P12, _gateway.Ca);
            device.Deploy(json.Replace("\n", " "), _gateway.P12, _gateway.Ca);
            device.Deploy(json, null!, _gateway.Ca);
            Assert.Contains("[Warn] Got bad deployment", Logged);
            Assert.Equal(1, CountLogged("Deploying 2 sites"));
            Assert.Equal(2, CountLogged("sdp_proxy_add_gateway"));
            device.Logout();
            pacServer.Stop();
        }

        [Fact]
        public void RoutesAreAddedToAndRemovedFromASiteGateway() {
            ProxyVpnDevice device = new(_os);
            Deploy(device, Site("hq"));
            // The first registered gateway gets id 1, which the route calls below use.
            Assert.Equal("hq", device.GetProxySiteByVpnId(1)?.Name);

            device.AddSiteRoute(1, "10.5.0.0/16");
            device.AddSiteExcludedRoute(1, "10.5.9.0/24");
            device.RemoveSiteRoute(1, "10.5.0.0/16");
            device.RemoveSiteExcludedRoute(1, "10.5.9.0/24");
            // "(.*\n)*" lets any lines sit between the add and the del, so this checks only their
            // order.
            Assert.Matches(@"sdp_proxy_add_route 10.5.0.0/16 via 1\n(.*\n)*.*sdp_proxy_del_route 10.5.0.0/16 via 1", Logged);
            Assert.Matches(@"sdp_proxy_add_excluded_route 10.5.9.0/24 via 1\n(.*\n)*.*sdp_proxy_del_excluded_route 10.5.9.0/24 via 1", Logged);
            Assert.DoesNotContain("[Error]", Logged);
            device.Logout();
        }

        [Fact]
        public void SiteStatusIsKeptAndRaisedOnlyWhileDeployed() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            // Before any deploy, a status is expected to be neither kept nor raised.
            device.SetSiteStatus("hq", "gw1", "gw.example", "192.0.2.1", VpnSiteStatus.Up, VpnErrorCode.None);
            Assert.Empty(statuses.Events);

            Deploy(device, Site("hq"));
            WaitFor(() => statuses["hq"] == "connected None", "the site to connect");
            // Once deployed, the report is expected to carry the gateway host and IP given here,
            // with Down shown as "disconnected".
            device.SetSiteStatus("hq", "gw1", "gw.example", "192.0.2.1", VpnSiteStatus.Down, VpnErrorCode.ConnectionFailed);
            SiteStatus status = statuses.Reported!.Statuses["hq"];
            Assert.Equal(("gw.example", "192.0.2.1", "disconnected", VpnErrorCode.ConnectionFailed), (status.Host, status.Ip, status.Status, status.VpnErrorCode));
            device.Logout();
        }

        [Fact]
        public void ControlMessagesReachTheGatewayMaskedInTheLogAndRepliesComeBack() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            List<string> errors = new();
            (string Site, JsonNode Message)? reply = null;
            device.OnControlChannelMessageReceived += (site, message) => reply = (site, message);
            device.OnControlChannelErrorReceived += site => errors.Add(site);
            Deploy(device, Site("hq"));

            // The gateway echoes every line it reads, so the reply is the same JSON.
            device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "hq", Message = JsonNode.Parse("""{"claimsToken":"secret-token","seq":1}""") });
            WaitFor(() => reply != null, "the gateway's reply");
            Assert.Equal("hq", reply!.Value.Site);
            Assert.Equal("""{"claimsToken":"secret-token","seq":1}""", reply.Value.Message.ToJsonString());
            // The logged copy of the message is expected to show claimsToken's value as "*".
            string sent = Regex.Match(Logged, "SendToServer / hq : (.*)").Groups[1].Value;
            Assert.Contains("\"claimsToken\":\"*\"", sent);
            Assert.DoesNotContain("secret-token", sent);
            Assert.Empty(errors);
            // lab is not deployed, so the error event is expected before SendToServer returns.
            device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "lab", Message = JsonNode.Parse("""{"seq":2}""") });
            Assert.Equal(new[] { "lab" }, errors);

            // Stopping the gateway is expected to mark hq as down with ConnectionFailed. After
            // that, sending to hq also raises the error event.
            _gateway.Dispose();
            WaitFor(() => statuses["hq"] == "disconnected ConnectionFailed", "the site to go down");
            device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "hq", Message = JsonNode.Parse("""{"seq":2}""") });
            Assert.Equal(new[] { "lab", "hq" }, errors);
            device.Logout();
        }

        [Fact]
        public void ALostSiteIsMarkedDownAndRegisteredAgain() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            Deploy(device, Site("hq"));

            // The tunnels close while the gateway keeps listening. Gateway 1 is expected to be
            // deleted, a "disconnected None" report to pass, and the site to register again as
            // gateway 2 and end up connected.
            _gateway.DropAll();
            WaitFor(() => Logged.Contains("sdp_proxy_add_route 10.1.0.0/16 via 2"), "the site to be registered again");
            Assert.Contains("sdp_proxy_del_gateway 1", Logged);
            Assert.Contains("hq: disconnected None", statuses.Events);
            Assert.Equal("connected None", statuses["hq"]);
            device.Logout();
        }

        [Fact]
        public void RestartConnectsAllSitesAgainAndKeepsTheirStatuses() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            Deploy(device, Site("hq") + "," + Site("lab"));
            WaitFor(() => Logged.Contains("sdp_proxy_add_gateway 2"), "both sites to register");
            // legacy is not a deployed site, yet its status is expected to survive the restarts.
            device.SetSiteStatus("legacy", "", "", "", VpnSiteStatus.Up, VpnErrorCode.None);

            // The second restart is expected to fold into the first. That gives one reset and
            // gateway ids 3 and 4 for hq and lab.
            device.Restart();
            device.Restart();
            Assert.True(device.IsRedeploying);
            WaitFor(() => !device.IsRedeploying && Logged.Contains("sdp_proxy_add_gateway 4"), "the sites to register again");
            Assert.Equal(1, CountLogged("sdp_proxy_reset"));
            Assert.Equal(("connected None", "connected None", "connected None"), (statuses["hq"], statuses["lab"], statuses["legacy"]));

            // A deploy waits until a running restart has finished
            device.Restart();
            Deploy(device, Site("hq"));
            // The count is 3: the initial deploy, the folded restarts and the third restart. The
            // hq-only deploy does not match "Deploying 2 sites".
            Assert.Equal(3, CountLogged("Deploying 2 sites"));
            Assert.False(device.IsRedeploying);
            device.Logout();
        }

        [Fact]
        public void LogoutClosesTheSitesAndRestoresTheOsSettingsOrLeavesThePolicyPac() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            Deploy(device, Site("hq"), ""","proxyAutoConfigUrl":"http://localhost:1/policy.pac" """);

            // The last raised event lists hq as disconnected, and the Sites object it carried is
            // expected to be empty by the time Logout returns. The 700 ms sleep checks that no
            // reconnect starts afterwards.
            device.Logout();
            Assert.Contains("sdp_proxy_del_gateway 1", Logged);
            Assert.Equal("hq: disconnected None", statuses.Events.Last());
            Assert.Empty(statuses.Reported!.Statuses);
            Assert.Same(_os.Os, _os.Written.Last());
            Thread.Sleep(700);
            Assert.DoesNotContain("Reconnecting", Logged);

            // With persist set, logout is expected to leave the policy PAC URL enabled in the OS
            // settings.
            Deploy(device, Site("hq"), ""","proxyAutoConfigUrl":"http://localhost:1/policy.pac","proxyAutoConfigUrlPersist":true""");
            device.Logout();
            OsProxyConfig left = _os.Written.Last();
            Assert.Equal(("http://localhost:1/policy.pac", true), (left.AutoConfigUrl, left.IsAutoConfigUrlEnabled));

            // A logout while the deploy waits for an unreachable gateway ends the deploy
            Task deploying = Task.Run(() => Deploy(device, Site("down", port: FreePort())));
            // Waits for the first failed try, so that the logout arrives while Deploy is retrying.
            WaitFor(() => Logged.Contains("Site 'down': connection to"), "the first try");
            device.Logout();
            WaitFor(() => deploying.IsCompleted, "Deploy to return");
            Assert.Null(deploying.Exception);
        }

        [Fact]
        public void CertificateErrorsEndASiteRetriesAndAnUnreachableGatewayIsRetried() {
            ProxyVpnDevice device = new(_os);
            StatusWatch statuses = new(device);
            string json = $$"""{"sites":[{{Site("hq")}}]}""";
            // Deploy returns once no site is still connecting
            Task deploying = Task.Run(() => device.Deploy(json, "bad", _gateway.Ca));
            WaitFor(() => deploying.IsCompleted, "Deploy to return");
            // "bad" is not valid base64, so Open fails before connecting.
            Assert.Equal("disconnected BadClientCertificate", statuses["hq"]);
            Assert.False(device.IsRedeploying);
            // A deployment that parses equal to the current one is not redeployed
            device.Deploy(json.Replace("]}", "],\"dnsServers\":[]}"), _gateway.P12, "bad");
            // The CA "bad" is not PEM, so CreateFromPem throws and hq reports BadCACertificate.
            Assert.Equal("disconnected BadCACertificate", statuses["hq"]);

            Deploy(device, Site("hq") + "," + Site("ip", "127.0.0.1") + "," + Site("down", port: FreePort()));
            WaitFor(() => statuses["ip"] == "disconnected ServerNameError", "the server name error");
            WaitFor(() => CountLogged("Site 'down': connection to") == 2, "the unreachable gateway's retry");
            // Parses the yyyy-MM-dd HH:mm:ss.fff prefix that Log writes, and expects more than 1.9
            // s between the two tries.
            DateTime[] tries = Regex.Matches(Logged, @"(\S+ \S+) \[Warn\] Site 'down': connection to").Select(match => DateTime.Parse(match.Groups[1].Value)).ToArray();
            Assert.True(tries[1] - tries[0] > TimeSpan.FromSeconds(1.9));
            Assert.Equal("disconnected ConnectionFailed", statuses["down"]);
            // Each certificate error and the name error is logged once, so those sites are not
            // retried.
            Assert.Equal((1, 1, 1), (CountLogged("client certificate does not load"), CountLogged("CA certificate does not load"), CountLogged("Site 'ip': connection to")));
            device.Logout();
        }
    }
}
