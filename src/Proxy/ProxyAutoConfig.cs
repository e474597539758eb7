using System;
using System.Net.Http;
using Shared.Debug;

namespace Shared.Proxy {
    /// <summary>
    /// Reads and writes the OS proxy settings; the client hands in its OS's implementation
    /// </summary>
    public interface IProxyAutoConfig {
        OsProxyConfig? GetOsProxyConfig();
        void SetOsProxyConfig(OsProxyConfig config);
    }

    /// <summary>
    /// Used when no OS implementation is given: no settings, and writes are ignored
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig {
        public OsProxyConfig? GetOsProxyConfig() {
            return new OsProxyConfig();
        }

        public void SetOsProxyConfig(OsProxyConfig config) {
        }
    }

    /// <summary>
    /// OS proxy settings
    /// </summary>
    public class OsProxyConfig {
        public string AutoConfigUrl { get; set; } = "";
        public bool IsAutoConfigUrlEnabled { get; set; }
        public HttpProxyConfig HttpProxy { get; set; } = new();
        /// <summary>
        /// Number of explicit proxies set
        /// </summary>
        public int TotalProxies { get; set; }
        /// <summary>
        /// ';'-separated hosts that bypass the proxy
        /// </summary>
        public string ProxyOverride { get; set; } = "";

        /// <summary>
        /// PAC script downloaded from AutoConfigUrl when auto-config is on, else ""
        /// </summary>
        public string GetProxyAutoConfigScript() {
            if(!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl)) {
                return "";
            }
            try {
                using HttpClient client = new();
                return client.GetStringAsync(AutoConfigUrl).Result;
            } catch(Exception e) {
                Log.Warn($"Could not download PAC script from '{AutoConfigUrl}': {e.GetBaseException().Message}");
                return "";
            }
        }
    }

    /// <summary>
    /// Explicit HTTP proxy of the OS
    /// </summary>
    public class HttpProxyConfig {
        public bool IsEnabled { get; set; }
        public string Server { get; set; } = "";
        public int Port { get; set; }
    }
}
