using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Proxy {
    /// <summary>
    /// One site of a deployment: a TLS connection to the site's gateway, whose bytes reach the
    /// native proxy through the read end of an anonymous pipe (Tunnel). Control messages are one
    /// JSON object per line.
    /// </summary>
    public class VpnProxySite {
        private readonly VpnSite _site;
        private readonly ProxyVpnDevice _device;
        private TcpClient? _client;
        private SslStream? _ssl;
        private AnonymousPipeServerStream? _tunnelWriter;
        private Thread? _feeder;

        public VpnProxySite(VpnSite site, ProxyVpnDevice device) {
            _site = site;
            _device = device;
        }

        public string? Name {
            get => _site.Name;
        }

        public string? Ip4 {
            get => _site.Ip4;
        }

        public string? Ip6 {
            get => _site.Ip6;
        }

        public List<string> Routes {
            get => _site.Routes;
        }

        public List<string> ExcludedRoutes {
            get => _site.ExcludedRoutes;
        }

        public List<string> DynamicRoutes {
            get => _site.DynamicRoutes;
        }

        /// <summary>
        /// Gateway id in the native proxy, -1 while the site is not registered
        /// </summary>
        public long ProxySiteId { get; set; } = -1;

        /// <summary>
        /// Read end of the tunnel, handed to the native proxy, which owns it from then on
        /// </summary>
        public nint Tunnel { get; private set; }

        /// <summary>
        /// Connect to the site's gateway and report the outcome as the site's status
        /// </summary>
        /// <param name="p12">Base64 PKCS#12 client certificate</param>
        /// <param name="ca">PEM certificate of the CA that issued the gateway's certificate</param>
        /// <returns>None when connected, else why not</returns>
        public VpnErrorCode Connect(string p12, string ca) {
            VpnErrorCode result = Open(p12, ca);
            _device.SetSiteStatus(Name ?? "", "", "", "", result == VpnErrorCode.None ? VpnSiteStatus.Up : VpnSiteStatus.Down, result);
            return result;
        }

        private VpnErrorCode Open(string p12, string ca) {
            X509Certificate2 clientCertificate;
            X509Certificate2 caCertificate;
            try {
                clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
            } catch(Exception e) {
                Log.Warn($"Site '{Name}': client certificate does not load: {e.Message}");
                return VpnErrorCode.BadClientCertificate;
            }
            try {
                caCertificate = X509Certificate2.CreateFromPem(ca);
            } catch(Exception e) {
                Log.Warn($"Site '{Name}': CA certificate does not load: {e.Message}");
                return VpnErrorCode.BadCACertificate;
            }

            VpnErrorCode result = VpnErrorCode.ConnectionFailed;
            TcpClient client = new();
            try {
                client.Connect(_site.Host ?? "", _site.Port);
                SslStream ssl = new(client.GetStream(), false, (sender, certificate, chain, errors) => {
                    result = CheckGatewayCertificate(certificate, errors, caCertificate);
                    return result == VpnErrorCode.None;
                });
                ssl.AuthenticateAsClient(new SslClientAuthenticationOptions {
                    TargetHost = _site.Host,
                    ClientCertificates = new X509CertificateCollection { clientCertificate },
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                });

                _client = client;
                _ssl = ssl;
                _tunnelWriter = new AnonymousPipeServerStream(PipeDirection.Out);
                Tunnel = _tunnelWriter.ClientSafePipeHandle.DangerousGetHandle();
                // The native proxy closes the read end, so this side must not
                _tunnelWriter.ClientSafePipeHandle.SetHandleAsInvalid();
                AnonymousPipeServerStream tunnelWriter = _tunnelWriter;
                _feeder = new Thread(() => Feed(ssl, tunnelWriter)) {
                    IsBackground = true
                };
                _feeder.Start();
                return VpnErrorCode.None;
            } catch(Exception e) {
                Log.Warn($"Site '{Name}': connection to {_site.Host}:{_site.Port} failed: {e.Message}");
                client.Dispose();
                return result == VpnErrorCode.None ? VpnErrorCode.ConnectionFailed : result;
            }
        }

        /// <summary>
        /// The gateway's certificate must chain to the CA alone and name the site's host
        /// </summary>
        private static VpnErrorCode CheckGatewayCertificate(X509Certificate? certificate, SslPolicyErrors errors, X509Certificate2 ca) {
            if(certificate == null) {
                return VpnErrorCode.BadServerCertificate;
            }
            using X509Chain chain = new();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if(!chain.Build(new X509Certificate2(certificate))) {
                return VpnErrorCode.BadServerCertificate;
            }
            if((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) {
                return VpnErrorCode.ServerNameError;
            }
            return VpnErrorCode.None;
        }

        /// <summary>
        /// Copies the gateway's bytes into the tunnel until either side closes
        /// </summary>
        private void Feed(SslStream ssl, Stream tunnelWriter) {
            byte[] buffer = new byte[16384];
            try {
                int read;
                while((read = ssl.Read(buffer, 0, buffer.Length)) > 0) {
                    tunnelWriter.Write(buffer, 0, read);
                    tunnelWriter.Flush();
                }
            } catch(Exception e) {
                Log.Debug($"Site '{Name}' tunnel ended: {e.Message}");
            } finally {
                tunnelWriter.Dispose();
            }
        }

        /// <summary>
        /// Send a control message to the gateway
        /// </summary>
        /// <param name="msg">Control message, JSON</param>
        /// <returns>false when it could not be sent</returns>
        public bool SendTo(string msg) {
            try {
                _ssl!.Write(Encoding.UTF8.GetBytes(msg + "\n"));
                _ssl.Flush();
                return true;
            } catch(Exception e) {
                Log.Warn($"Site '{Name}': control message not sent: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// A control message from the gateway, handed to the device
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool fromProxy) {
            _device.SendTo(Name ?? "", Encoding.UTF8.GetString(packet, 0, len));
        }

        /// <summary>
        /// Tell the gateway that the session ends (TLS close_notify)
        /// </summary>
        public void Logout() {
            try {
                _ssl?.ShutdownAsync().Wait();
            } catch(Exception e) {
                Log.Debug($"Site '{Name}' logout: {e.Message}");
            }
        }

        /// <summary>
        /// Close the connection and the tunnel's write end
        /// </summary>
        /// <param name="wait">Wait until the tunnel is no longer fed</param>
        public void CloseTunnel(bool wait) {
            _ssl?.Dispose();
            _client?.Dispose();
            _tunnelWriter?.Dispose();
            if(wait) {
                _feeder?.Join();
            }
        }
    }
}
