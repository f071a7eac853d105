/*
 * Checks the InstallNewSertificate command end to end: it must make a self-signed root and a
 * "localhost" server certificate, write them to the settings folder, and put both in the
 * LocalMachine stores. The Installed fixture runs the command once for the whole class, and every
 * test reads the certificates it loaded. The HTTPS test then starts the server with that
 * certificate and talks to it over TLS. Its client trusts a certificate only when the chain ends
 * at the saved root. The settings test checks that the pair the command returns finds the same
 * certificate again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NordeTo;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The command "InstallNewSertificate localhost" as Main runs it (UtilSertificate.InstallNewSertificate), and the server over TLS with its certificate.
    /// </summary>
    public class CertificateTests : IClassFixture<CertificateTests.Installed>
    {
        /// <summary>Runs the command once (two 4096-bit keys take a while) and reads the saved files.</summary>
        public class Installed
        {
            /// <summary>
            /// Root is read from UnitServer.crt and has only the public part; Server is read from
            /// UnitServer.p12, so it carries the private key the HTTPS test relies on.
            /// </summary>
            public X509Certificate2 Root, Server;
            /// <summary>
            /// The string InstallNewSertificate returns;
            /// CertificateSettingsFindTheServerCertificate feeds it back as the ServerSertificate
            /// setting.
            /// </summary>
            public string Pair;

            /// <summary>
            /// xUnit builds this once for the class, so the slow key generation and the store
            /// installs happen once, before the first test.
            /// </summary>
            public Installed()
            {
                Global.UnitManager = null;
                Pair = UtilSertificate.InstallNewSertificate("localhost");
                Root = new X509Certificate2(SettingsFile("UnitServer.crt"));
                // The PKCS#12 file is opened with an empty password; any other password would make
                // this constructor throw and fail every test in the class.
                Server = new X509Certificate2(SettingsFile("UnitServer.p12"), "");
            }
        }

        /// <summary>
        /// Shared by all tests through the class fixture; no test changes it.
        /// </summary>
        readonly Installed Files;

        public CertificateTests(Installed Files)
        {
            this.Files = Files;
        }

        static string SettingsFile(string Name)
        {
            return Path.Combine(Global.GerPahtSettings(), Name);
        }

        /// <summary>
        /// True only when the chain builds and its last element is this exact root.
        /// AllowUnknownCertificateAuthority lets the build succeed even when the root is not
        /// trusted by the system, so the thumbprint check is what ties the chain to UnitServer.crt
        /// and not to some other trusted CA.
        /// </summary>
        static bool ChainsToRoot(X509Certificate2 Cert, X509Certificate2 Root)
        {
            X509Chain Chain = new X509Chain();
            // Revocation checking is off because a freshly made root publishes nothing that could
            // be checked.
            Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Adding the root as an extra store lets the chain reach it even if the store lookup
            // does not find it.
            Chain.ChainPolicy.ExtraStore.Add(Root);
            Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            return Chain.Build(Cert) && Chain.ChainElements[Chain.ChainElements.Count - 1].Certificate.Thumbprint == Root.Thumbprint;
        }

        static bool InStore(StoreName Name, string Thumbprint)
        {
            X509Store Store = new X509Store(Name, StoreLocation.LocalMachine);
            Store.Open(OpenFlags.ReadOnly);
            // Count must be exactly 1, so a second install that left a duplicate with the same
            // thumbprint would also fail.
            try { return Store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false).Count == 1; }
            finally { Store.Close(); }
        }

        [Fact]
        public void InstallNewSertificateMakesRootAndServerCertificate()
        {
            X509Certificate2 Root = Files.Root, Server = Files.Server;
            Assert.Equal("UnitServer", Root.GetNameInfo(X509NameType.SimpleName, false));
            Assert.Equal(Root.Subject, Root.Issuer);
            Assert.True(((X509BasicConstraintsExtension)Root.Extensions["2.5.29.19"]).CertificateAuthority);
            string Pem = File.ReadAllText(SettingsFile("UnitServer.pem"));
            // The .pem file must hold the same DER bytes as the .crt file. Only the header and
            // footer lines are removed, because Convert.FromBase64String skips the line breaks
            // between the base64 lines.
            Assert.Equal(Root.RawData, Convert.FromBase64String(Pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")));

            Assert.Equal("localhost", Server.GetNameInfo(X509NameType.SimpleName, false));
            Assert.Equal(Root.Subject, Server.Issuer);
            Assert.True(Server.HasPrivateKey);
            Assert.Equal(4096, Server.GetRSAPublicKey().KeySize);
            // Issuer-name equality alone does not prove the signature, so the chain is also built
            // against the saved root.
            Assert.True(ChainsToRoot(Server, Root));

            GeneralName[] Names = GeneralNames.GetInstance(Asn1Object.FromByteArray(Server.Extensions["2.5.29.17"].RawData)).GetNames();
            Assert.Contains(Names, N => N.TagNo == GeneralName.DnsName && ((IAsn1String)N.Name).GetString() == "localhost");
            Assert.Contains(Names, N => N.TagNo == GeneralName.IPAddress && new IPAddress(((Asn1OctetString)N.Name).GetOctets()).Equals(IPAddress.Loopback));
            Assert.Contains(Names, N => N.TagNo == GeneralName.IPAddress && new IPAddress(((Asn1OctetString)N.Name).GetOctets()).Equals(IPAddress.IPv6Loopback));

            // The root goes to the LocalMachine trusted roots and the server certificate to
            // LocalMachine personal certificates; reading these stores needs the same
            // machine-level access the install used.
            Assert.True(InStore(StoreName.Root, Root.Thumbprint));
            Assert.True(InStore(StoreName.My, Server.Thumbprint));
        }

        [Fact]
        public void HttpsServesWithTheSavedCertificateAndKey()
        {
            Global.UnitManager = new UnitManager();
            // The setting names the certificate as subject then issuer, which matches what the
            // fixture installed.
            Global.Settings = new Global.SettingsServer { Port = CoreTests.FreePort(), Https = true, ServerSertificate = "localhost, UnitServer" };
            Global.Settings.Devices.Add(new Global.DeviceSettings { NumDevice = 0 });
            Global.UnitManager.InitUnits(Global.Settings.Devices);
            new HttpServer().Start(Global.Settings.IP, Global.Settings.Port);

            // Presented is the certificate the server actually sent during the handshake, so the
            // thumbprint comparison proves it chose the installed one and not some other
            // "localhost" certificate.
            string Page = Request(Global.Settings.Port, "GET / HTTP/1.1\r\nHost: localhost\r\n\r\n", out X509Certificate2 Presented);
            Assert.Equal(Files.Server.Thumbprint, Presented.Thumbprint);
            Assert.StartsWith("HTTP/1.1 200", Page);
            Assert.Contains("Version:", Page);

            string Body = "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}";
            // Content-Length uses Body.Length in characters; this equals the UTF-8 byte count only
            // because the body is pure ASCII.
            string Answer = Request(Global.Settings.Port, "POST /Execute HTTP/1.1\r\nHost: localhost\r\nContent-Length: " + Body.Length + "\r\n\r\n" + Body, out Presented);
            Assert.Contains("\"Status\":0", Answer);
        }

        [Fact]
        public void CertificateSettingsFindTheServerCertificate()
        {
            // the pair the install returns, as the ServerSertificate setting, gives the new certificate
            Global.UnitManager = new UnitManager();
            // Files.Pair comes from the fixture, so this checks that the install's return value is
            // a working setting without hard-coding its format.
            Global.Settings = new Global.SettingsServer { ServerSertificate = Files.Pair };
            Assert.Equal(Files.Server.Thumbprint, UtilSertificate.GetCertAndKey()?.Thumbprint);

            // a setting without the issuer part names the certificate by its subject; an empty one names none
            X509Store My = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                Assert.Equal(Files.Server.Thumbprint, UtilSertificate.GetCert(My, "localhost")?.Thumbprint);
                // An empty name must find nothing, so a blank setting gives null rather than the
                // first certificate in the store.
                Assert.Null(UtilSertificate.GetCert(My, ""));
            }
            finally { My.Close(); }
        }

        /// <summary>One request over TLS as a client that trusts only UnitServer.crt (and the name localhost).</summary>
        string Request(int Port, string Text, out X509Certificate2 Presented)
        {
            // The validation lambda cannot assign the out parameter, so it stores the certificate
            // here and Presented is set after the handshake.
            X509Certificate2 Seen = null;
            // The 20-second receive timeout stops ReadToEnd from hanging for ever if the server
            // never closes the connection.
            using (TcpClient Client = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 20000 })
            using (SslStream Ssl = new SslStream(Client.GetStream(), false, (s, Cert, c, Errors) =>
            {
                // A copy is made from the certificate the callback receives, so the test can still
                // read it after the stream is disposed.
                Seen = new X509Certificate2(Cert);
                // Only a name mismatch is checked among the reported errors. An untrusted-root
                // error is ignored, and trust is then decided by ChainsToRoot against
                // UnitServer.crt alone.
                return (Errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && ChainsToRoot(Seen, Files.Root);
            }))
            {
                Ssl.AuthenticateAsClient("localhost");
                byte[] Bytes = Encoding.UTF8.GetBytes(Text);
                Ssl.Write(Bytes, 0, Bytes.Length);
                // ReadToEnd returns only when the server closes the TLS stream, so the whole
                // answer for this one request is read.
                string Answer = new StreamReader(Ssl, Encoding.UTF8).ReadToEnd();
                Presented = Seen;
                return Answer;
            }
        }
    }
}
