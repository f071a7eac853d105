/*
 * Creates and manages a local certificate pair for the server: a self-signed RSA root and a leaf
 * certificate for one host name that the root signs. InstallNewSertificate clears earlier copies
 * from the stores, generates both certificates, writes them to the settings directory and adds
 * them to the LocalMachine Root and My stores. GetCertAndKey later returns the leaf, preferring
 * the saved UnitServer.p12 file and otherwise exporting a matching certificate from the
 * LocalMachine My store into that file. Admin rights are needed for store writes, so both entry
 * points check Global.IsAdmin and call Global.RightsUp when it is false.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;

namespace NordeTo
{
    internal static class UtilSertificate
    {
        private static string certIds = "E=support@certs.example,O=certs.example,C=RU,L=Moscow";
        /// <summary>
        /// Subject of the root certificate; its CN is UnitServer, which is why GetCertAndKey and
        /// InstallNewSertificate use "UnitServer" as the issuer part of a "subject, issuer" name.
        /// </summary>
        private static string certPrimary = "CN=UnitServer," + certIds + ",OU=UnitServer: Primary Certificate";
        private static X509Certificate2 GenerateRootSertificate()
        {
            var subject = new X500DistinguishedName(certPrimary);

            var algorithm = new RSACryptoServiceProvider(4096);

            var certificateRequest = new CertificateRequest(subject, algorithm, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            // Marks the root as a CA with no path-length limit, as a critical extension, so it may
            // sign the leaf made in GenerateSertificate.
            certificateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            certificateRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(certificateRequest.PublicKey, false));


            // The root is valid from two days ago for 101 years, so the leaf's window (one day
            // ago, 100 years) lies inside it.
            var TmpRootSer = certificateRequest.CreateSelfSigned(
                notBefore: new DateTimeOffset(DateTime.UtcNow.AddDays(-2)),
                notAfter: new DateTimeOffset(DateTime.UtcNow.AddYears(101)));

            // A friendly name can be set only on Windows; Mono on Unix throws PlatformNotSupportedException.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                TmpRootSer.FriendlyName = "UnitServer";
            // Recreate X509Certificate2 instance to work around platform-differences in loading self-signed certs.
            return new X509Certificate2(TmpRootSer.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Builds the leaf certificate for Name, signed by RootSer, which must hold its private key
        /// for Create to sign.
        /// </summary>
        private static X509Certificate2 GenerateSertificate(X509Certificate2 RootSer, string Name)
        {
            var builder = new SubjectAlternativeNameBuilder();

            builder.AddDnsName(Name);
            // For localhost the leaf also covers both loopback addresses and this machine's name,
            // so those also match the certificate.
            if (Name.ToLower() == "localhost")
            {
                builder.AddIpAddress(IPAddress.Loopback);
                builder.AddIpAddress(IPAddress.IPv6Loopback);

                builder.AddDnsName(Environment.MachineName);
            }

            var subject = new X500DistinguishedName("CN=" + Name + "," + certIds + ",OU=UnitServer: Domain Address Certificate");

            var algorithm = new RSACryptoServiceProvider(4096);

            var certificateRequest = new CertificateRequest(subject, algorithm, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            // Leaf is not a CA; key usage and the standard client and server authentication OIDs
            // limit it to TLS use.
            certificateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            certificateRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(certificateRequest.PublicKey, false));
            certificateRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
            certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2"), new Oid("1.3.6.1.5.5.7.3.1") }, false));

            certificateRequest.CertificateExtensions.Add(builder.Build(critical: false));
            // Create returns a certificate without a private key, so the key from the algorithm is
            // attached by CopyWithPrivateKey before export.
            var server = certificateRequest.Create(
                RootSer,
                notBefore: new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
                notAfter: new DateTimeOffset(DateTime.UtcNow.AddYears(100)),
                serialNumber: BitConverter.GetBytes(2357567892562565235L));

            // Friendly names are set only on Windows, as for the root certificate.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                server.FriendlyName = "localhost";

            //То же что и mmc сертификат-Экспорт-ай да
            return new X509Certificate2(server.CopyWithPrivateKey(algorithm).Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Writes Cert under Name in the settings directory, overwriting any existing file.
        /// </summary>
        private static void SaveSertificate(X509Certificate2 Cert, X509ContentType TypeSert, string Name)
        {
            byte[] certBytes;
            string s = System.IO.Path.Combine(Global.GerPahtSettings(), Name);
            // SerializedCert is used here as a marker for PEM text: the raw DER bytes are
            // Base64-encoded with line breaks between BEGIN and END lines, instead of being
            // exported.
            if (TypeSert == X509ContentType.SerializedCert)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("-----BEGIN CERTIFICATE-----");
                builder.AppendLine(Convert.ToBase64String(Cert.RawData, Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END CERTIFICATE-----");
                System.IO.File.WriteAllText(s, builder.ToString());
            }
            else
            {
                // Other types are exported with an empty password, so a Pfx export needs the
                // private key to be exportable, which the generators ensure through their import
                // flags.
                certBytes = Cert.Export(TypeSert, "");
                FileStream fileOstream = new FileStream(s, FileMode.Create);
                fileOstream.Write(certBytes, 0, certBytes.Length);
                fileOstream.Flush();
                fileOstream.Close();
            }
        }

        public static void AddNameDomenInHosts(string Name)
        {
            var pathHost = System.Environment.GetEnvironmentVariable("WINDIR") + @"\System32\drivers\etc\hosts";

            try
            {

                string sHostsText = System.IO.File.ReadAllText(pathHost);
                string[] rows = sHostsText.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
                var nameFound = false;
                var lastLineBlank = true;
                foreach (var row in rows)
                {
                    var s = row.Trim();
                    // Overwritten on each row, so only the last row decides: text ending in a
                    // newline yields an empty last row, and no extra newline is written before the
                    // entry.
                    lastLineBlank = s == "";
                    // A substring test, so a row naming "Name2" also counts as a match for Name.
                    if (s.IndexOf(Name) != -1 && s.Length > 0 && s[0] != '#')
                    {
                        nameFound = true;
                    }
                }
                if (!nameFound)
                {
                    var sp = (lastLineBlank ? "" : System.Environment.NewLine) + "127.0.0.1  " + Name;
                    sHostsText = sHostsText + sp;
                    System.IO.File.WriteAllText(pathHost, sHostsText);
                }
            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// Regenerates the certificate pair for Name and returns "Name, UnitServer", the "subject,
        /// issuer" form GetCertAndKey reads; it returns the same text when generation fails or
        /// rights are missing.
        /// </summary>
        public static string InstallNewSertificate(string Name)
        {
            bool UnitManagerIsNull = false;
            if (Global.UnitManager == null)
            {
                Global.UnitManager = new UnitManager();
                Global.LoadSettings(false);
                UnitManagerIsNull = true;
            }

            // If settings were already loaded, current-user copies are removed in this process
            // before any elevation.
            if (!UnitManagerIsNull)
            {
                DeleteSerts(false);
            }


            if (!Global.IsAdmin())
            {
                Global.RightsUp("InstallNewSertificate " + Name);
            }
            // IsAdmin is checked again after RightsUp, and generation runs only in a process that
            // has admin rights.
            if (Global.IsAdmin())
            {
                try
                {
                    DeleteSerts(true);
                    DeleteSerts(false);

                    Global.WriteLine("Generate CA Certificate ....");
                    var RootSertificate = GenerateRootSertificate();
                    SaveSertificate(RootSertificate, X509ContentType.Cert, "UnitServer.crt");
                    SaveSertificate(RootSertificate, X509ContentType.SerializedCert, "UnitServer.pem");
                    // The root goes into the LocalMachine Root store so the leaf added next can
                    // chain to a trusted CA.
                    AddSerts(RootSertificate, true, true);

                    Global.WriteLine("Generate UnitServer Certificate ....");
                    var serverCertificate = GenerateSertificate(RootSertificate, Name);
                    SaveSertificate(serverCertificate, X509ContentType.Pfx, "UnitServer.p12");
                    AddSerts(serverCertificate, false, true);
                    if (Name == "kkmserver")
                    {
                        AddNameDomenInHosts(Name);
                    }
                }
                catch (System.Exception e)
                {
                    // Errors are only printed; files and stores may then be left partly updated.
                    Console.WriteLine(Global.GetInnerErrorMessage(e));
                }
            }
            return Name + ", UnitServer";
        }

        /// <summary>
        /// Always LocalMachine; the certificate lookup in GetCertAndKey uses this location.
        /// </summary>
        public static StoreLocation StoreLocation()
        {
            return StoreLocalMachine();
        }
        public static StoreName StoreNameMy()
        {
            return StoreName.My;
        }
        public static StoreLocation StoreLocalMachine()
        {
            return System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
        }
        /// <summary>
        /// Returns null when the file is missing; a file that exists but cannot be loaded throws to
        /// the caller.
        /// </summary>
        public static X509Certificate2 GetCertFromFile(string NameCert)
        {
            string s = System.IO.Path.Combine(Global.GerPahtSettings(), NameCert);
            X509Certificate2 x509Certificate = null;

            if (System.IO.File.Exists(s))
            {
                x509Certificate = new X509Certificate2(s, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            return x509Certificate;
        }
        /// <summary>
        /// Finds a certificate by "subject, issuer" name and/or subject distinguished name; with
        /// several matches the first one wins.
        /// </summary>
        public static X509Certificate2 GetCert(X509Store store, string NameCert = "", string DistinguishedName = "")
        {
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;


            if (NameCert != "")
            {
                // NameCert is "subject, issuer"; without a comma the whole value is the subject and
                // any issuer is taken, as GetCertAndKey reads the setting.
                int Comma = NameCert.IndexOf(",");
                certificates = certificates.Find(X509FindType.FindBySubjectName, (Comma == -1 ? NameCert : NameCert.Substring(0, Comma)).Trim(), false);
                if (Comma != -1) { certificates = certificates.Find(X509FindType.FindByIssuerName, NameCert.Substring(Comma + 1).Trim(), false); }
            }
            if (DistinguishedName != "")
            {
                certificates = certificates.Find(X509FindType.FindBySubjectDistinguishedName, DistinguishedName, false);
            }

            // Without a name or distinguished name no certificate is picked.
            if (certificates.Count > 0 && (NameCert != "" || DistinguishedName != "")) { return certificates[0]; }
            return null;
        }

        /// <summary>
        /// Returns the server certificate with its private key, or null. With DefaultNameSert and
        /// an empty setting it uses "localhost, UnitServer" and only tries the saved file.
        /// </summary>
        public static X509Certificate2 GetCertAndKey(bool DefaultNameSert = false)
        {
            bool UnitManagerIsNull = false;
            if (Global.UnitManager == null)
            {
                Global.UnitManager = new UnitManager();
                Global.LoadSettings(false);
                UnitManagerIsNull = true;
            }

            var OpenMy = new X509Store(UtilSertificate.StoreNameMy(), UtilSertificate.StoreLocation());


            string NameSert = Global.Settings.ServerSertificate;

            if (DefaultNameSert && NameSert == "")
            {
                NameSert = "localhost, UnitServer";
            }

            string subjectName = "";
            string issuerName = "";
            // Without a comma IndexOf gives -1, Substring throws, and the whole setting becomes
            // the subject with an empty issuer; "localhost, UnitServer" gives subject "localhost"
            // and issuer "UnitServer".
            try
            {
                subjectName = NameSert.Substring(0, NameSert.IndexOf(",")).Trim();
                issuerName = NameSert.Substring(NameSert.IndexOf(",") + 1).Trim();
            }
            catch
            {
                subjectName = NameSert;
            }

            // The saved file is used only when settings were loaded before this call, and only if
            // its subject and issuer simple names match and a chain builds without revocation
            // checks.
            if (!UnitManagerIsNull)
            {
                try
                {
                    var u = GetCertFromFile("UnitServer.p12");

                    if (u != null && u.GetNameInfo(X509NameType.SimpleName,false)==subjectName && u.GetNameInfo(X509NameType.SimpleName, true) == issuerName)
                    {
                        var chain = new X509Chain();
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        if (chain.Build(u))
                        {
                            return u;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            // For the default name nothing is exported from the store when the file check fails.
            if (DefaultNameSert) { return null; }

            if (!Global.IsAdmin())
            {
                Global.RightsUp("SaveP12FromX509Certificate");
            }
            if (Global.IsAdmin())
            {
                X509Certificate2 UnitServerCert = GetCert(OpenMy, NameSert);
                if (UnitServerCert == null)
                {
                    Global.Logers.AddError("HttpServer_GetCertAndKey", "Не удалось найти сертификат: " + NameSert, "<Нет>", "<Нет>");
                    return null;
                }


                try
                {
                    // A certificate without an RSA, DSA or ECDSA private key is rejected through
                    // the catch below, so it is logged and null is returned.
                    if (UnitServerCert.GetRSAPrivateKey() == null && UnitServerCert.GetDSAPrivateKey() == null && UnitServerCert.GetECDsaPrivateKey() == null)
                    {
                        throw new Exception("");
                    }
                }
                catch (Exception e)
                {
                    Global.Logers.AddError("HttpServer_GetCertAndKey", "Не удалось прочитать закрытый ключ: " + e.Message, "<Нет>", "<Нет>");
                    return null;
                }

                // Exporting to UnitServer.p12 lets later calls take the file path above.
                SaveSertificate(UnitServerCert, X509ContentType.Pfx, "UnitServer.p12");
            }


            // When this call created the UnitManager, null is returned even after a successful
            // export.
            if (!UnitManagerIsNull)
            {
                try
                {
                    var u = GetCertFromFile("UnitServer.p12");
                    return u;
                }
                catch (Exception e)
                {
                    Global.Logers.AddError("HttpServer_GetCertAndKey", "Не удалось получить сертификат из файла: " + e.Message, "<Нет>", "<Нет>");
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Removes from the Root store (first pass) and the My store (second pass) of the chosen
        /// location every certificate whose issuer OU matches one of the two OUs these generators
        /// write.
        /// </summary>
        public static void DeleteSerts(bool LocalMachine)
        {
            var storeLocation = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser;
            if (LocalMachine) { storeLocation = StoreLocalMachine(); }
            for (int i = 0; i < 2; i++)
            {
                var storeName = StoreNameMy();
                if (i == 0) { storeName = StoreName.Root; }

                var store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadWrite);
                var certificates = store.Certificates;
                // Indexes into the collection read once before the loop, so each removal does not
                // shift later entries.
                for (int j = 0; j < certificates.Count; j++)
                {
                    var t = Global.GetNameCert(certificates[j].Issuer, "OU=");
                    if (t == "UnitServer: Primary Certificate" || t == "UnitServer: Domain Address Certificate")
                    {
                        try
                        {
                            // A failed removal is skipped so the other certificates are still
                            // processed.
                            store.Remove(certificates[j]);
                        }
                        catch
                        {
                        }
                    }
                }
                store.Close();
            }

        }

        /// <summary>
        /// Adds Cert to the Root store when ca is true, otherwise to My, in LocalMachine or
        /// CurrentUser.
        /// </summary>
        public static void AddSerts(X509Certificate2 Cert, bool ca, bool LocalMachine)
        {
            var storeLocation = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser;
            if (LocalMachine) { storeLocation = StoreLocalMachine(); }
            var storeName = StoreNameMy();
            if (ca) { storeName = StoreName.Root; }

            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Cert);
            store.Close();
        }
    }
}
