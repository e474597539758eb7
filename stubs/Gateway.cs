// Stand-in for the controller and the VPN gateway, for the tests and the example. It issues a CA,
// a server certificate for localhost and a client certificate, accepts TLS tunnels on a free
// loopback port from clients whose certificate comes from that CA, and writes every line it reads
// back on the same tunnel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs {
    public sealed class Gateway : IDisposable {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _ca;
        private readonly X509Certificate2 _server;
        private readonly List<TcpClient> _tunnels = new();

        /// <summary>
        /// CA certificate, PEM
        /// </summary>
        public string Ca { get; }
        /// <summary>
        /// Client certificate and key, base64 PKCS#12
        /// </summary>
        public string P12 { get; }
        public int Port { get; }

        public Gateway() {
            CertificateRequest request = new("CN=Gateway Stand-in CA", ECDsa.Create(), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            _ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(2));
            Ca = _ca.ExportCertificatePem();
            _server = Issue("CN=localhost", "localhost");
            P12 = Convert.ToBase64String(Issue("CN=client", null).Export(X509ContentType.Pkcs12));
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) {
                IsBackground = true
            }.Start();
        }

        private X509Certificate2 Issue(string subject, string? dnsName) {
            ECDsa key = ECDsa.Create();
            CertificateRequest request = new(subject, key, HashAlgorithmName.SHA256);
            if(dnsName != null) {
                SubjectAlternativeNameBuilder names = new();
                names.AddDnsName(dnsName);
                request.CertificateExtensions.Add(names.Build());
            }
            using X509Certificate2 certificate = request.Create(_ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), RandomNumberGenerator.GetBytes(8));
            return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
        }

        private void Accept() {
            try {
                while(true) {
                    TcpClient tunnel = _listener.AcceptTcpClient();
                    lock(_tunnels) {
                        _tunnels.Add(tunnel);
                    }
                    new Thread(() => Echo(tunnel)) {
                        IsBackground = true
                    }.Start();
                }
            } catch(SocketException) {
                // stopped listening
            }
        }

        private void Echo(TcpClient tunnel) {
            try {
                using SslStream ssl = new(tunnel.GetStream(), false, (sender, certificate, chain, errors) => certificate != null && IsFromCa(certificate));
                ssl.AuthenticateAsServer(new SslServerAuthenticationOptions {
                    ServerCertificate = _server,
                    ClientCertificateRequired = true
                });
                using StreamReader reader = new(ssl);
                string? line;
                while((line = reader.ReadLine()) != null) {
                    ssl.Write(Encoding.UTF8.GetBytes(line + "\n"));
                }
            } catch(Exception) {
                // the tunnel was dropped
            } finally {
                tunnel.Dispose();
            }
        }

        private bool IsFromCa(X509Certificate certificate) {
            using X509Chain chain = new();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(_ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(new X509Certificate2(certificate));
        }

        /// <summary>
        /// Close every tunnel and keep listening
        /// </summary>
        public void DropAll() {
            lock(_tunnels) {
                foreach(TcpClient tunnel in _tunnels) {
                    tunnel.Dispose();
                }
                _tunnels.Clear();
            }
        }

        public void Dispose() {
            _listener.Stop();
            DropAll();
        }
    }
}
