/*
 * Tests the native OpenSSL shim through the project's socket, HTTP and SSL provider classes.
 * MakeCa and Issue build a CA and leaf certificates in memory, and StartServer runs a loopback TLS
 * server with a localhost certificate from that CA. The TLS test makes one good request, then
 * expects separate exceptions for an unknown CA and for a host name that does not match. The other
 * tests compare key-pair generation, PKCS#12 building and certificate info against what .NET
 * computes itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Provider;
using Shared.Http;
using Shared.Http.Header;
using Shared.Openssl;
using Shared.Openssl.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The native shim (stubs/shim/libshim.so) through the project's classes, against a TLS server
    /// on loopback with the test's own CA.
    /// </summary>
    public class ShimTests
    {
        internal static X509Certificate2 MakeCa(string name)
        {
            // Basic constraints mark the certificate as a CA with no path length limit, and key
            // usage allows certificate signing. Both extensions are critical.
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        /// <summary>
        /// Signs a certificate for the given key with the CA, using the CA's own validity window.
        /// extend can add extensions to the request before it is signed.
        /// </summary>
        internal static X509Certificate2 Issue(X509Certificate2 ca, string subject, RSA key, Action<CertificateRequest> extend = null)
        {
            var request = new CertificateRequest("CN=" + subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            extend?.Invoke(request);
            // A random 8-byte serial, so that certificates from the same CA do not share a serial.
            var serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            return request.Create(ca, ca.NotBefore, ca.NotAfter, serial);
        }

        /// <summary>HTTPS server for "localhost": answers each request with its path.</summary>
        private static TcpListener StartServer(X509Certificate2 ca)
        {
            var key = RSA.Create(2048);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            // The leaf carries localhost as a DNS subject alternative name. CopyWithPrivateKey
            // attaches the key, because SslStream needs the private key to serve the certificate.
            var cert = Issue(ca, "localhost", key, r => r.CertificateExtensions.Add(san.Build())).CopyWithPrivateKey(key);
            // Port 0 lets the OS pick a free port; callers read it from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop runs in the background until the listener is stopped, which makes
            // AcceptTcpClientAsync throw and ends the loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using var ssl = new SslStream(client.GetStream());
                        try
                        {
                            await ssl.AuthenticateAsServerAsync(cert);
                            var request = "";
                            var buffer = new byte[4096];
                            // Reads until the blank line that ends the headers; a request body is
                            // never read.
                            while (!request.Contains("\r\n\r\n"))
                            {
                                var n = await ssl.ReadAsync(buffer);
                                if (n <= 0) return;
                                request += Encoding.ASCII.GetString(buffer, 0, n);
                            }
                            // The request target is the second space-separated token of the
                            // request line. For example, GET /ping HTTP/1.1 gives the body "answer
                            // /ping".
                            var body = "answer " + request.Split(' ')[1];
                            await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                                $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
                            // Waits for the client to send more or close the connection before the
                            // stream is disposed.
                            await ssl.ReadAsync(buffer);
                        }
                        catch (Exception)
                        {
                            // failed handshakes are what some tests want
                        }
                    });
                }
            });
            return listener;
        }

        [Fact]
        public void TlsConnectChecksCaAndName()
        {
            var ca = MakeCa("Shim Test CA");
            var listener = StartServer(ca);
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            try
            {
                // Trusts only the test CA. The socket connects to the loopback address, while the
                // URI supplies localhost as the name to verify.
                var socket = new OpenSslSocket(new Uri($"https://localhost:{port}/"), ca.ExportCertificatePem(), null, 5, "test");
                socket.Connect("127.0.0.1");
                using (var http = new HttpConnection(socket, new HttpHostname($"localhost:{port}")))
                {
                    var response = http.Request(HttpMethod.Get, new HttpUri("/ping"), new HttpMimeType("text/plain"),
                        new byte[0], new HttpHeaderDictionary());
                    Assert.Equal("answer /ping", response.Body);
                }

                // Same server with a CA that did not issue its certificate, so the connect must
                // fail with CertificateInvalidException.
                var wrongCa = new OpenSslSocket(new Uri($"https://localhost:{port}/"), MakeCa("Other CA").ExportCertificatePem(), null, 5);
                Assert.Throws<CertificateInvalidException>(() => wrongCa.Connect("127.0.0.1"));

                // Right CA, but the URI host does not match the certificate's localhost name.
                var wrongName = new OpenSslSocket(new Uri($"https://wrong.name.test:{port}/"), ca.ExportCertificatePem(), null, 5);
                Assert.Throws<CertificateHostnameNotMatchedException>(() => wrongName.Connect("127.0.0.1"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void KeyPairAndPkcs12()
        {
            // OpenSslProvider is internal; it is reached as the public ISslProvider.
            var provider = (ISslProvider) Activator.CreateInstance(
                typeof(ISslProvider).Assembly.GetType("Shared.Client.Logic.Provider.OpenSslProvider"), true);
            // The generated public key must be PEM that .NET can import, with a size of 4096 bits.
            var pair = provider.GenerateKeyPair();
            var publicKey = RSA.Create();
            publicKey.ImportFromPem(pair.PublicKey);
            Assert.Equal(4096, publicKey.KeySize);

            // The CA certifies the generated public key. The provider then joins the pair and the
            // signed PEM into a base64 PKCS#12, which is opened with an empty password.
            var signed = Issue(MakeCa("Signing CA"), "client", publicKey);
            var p12 = provider.CreateCertificate(pair, signed.ExportCertificatePem());

            var loaded = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), "");
            Assert.True(loaded.HasPrivateKey);
            // The same thumbprint shows that the PKCS#12 holds the very certificate that was
            // signed, together with its private key.
            Assert.Equal(signed.Thumbprint, loaded.Thumbprint);
        }

        [Fact]
        public void CertificateInfo()
        {
            var ca = MakeCa("Info CA");
            var pem = ca.ExportCertificatePem();
            // Compared with .NET's hash strings, so the fingerprints must come back as uppercase
            // hex with no separators.
            Assert.Equal(ca.GetCertHashString(HashAlgorithmName.SHA256),
                TrustCertificateLoginHandler.RetrieveCertificateInfo(pem, CertificateInfoType.FingerprintSha256));
            Assert.Equal(ca.GetCertHashString(HashAlgorithmName.SHA512),
                TrustCertificateLoginHandler.RetrieveCertificateInfo(pem, CertificateInfoType.FingerprintSha512));
            Assert.Equal("CN=Info CA", TrustCertificateLoginHandler.RetrieveCertificateInfo(pem, CertificateInfoType.Subject));
        }
    }
}
