// Stand-in for System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder: the net48
// build looks for it in System.Core, where Mono has none (Mono keeps it in System). It holds only the
// members UtilSertificate calls; the extension is encoded with BouncyCastle.Cryptography.
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using GeneralName = Org.BouncyCastle.Asn1.X509.GeneralName;
using GeneralNames = Org.BouncyCastle.Asn1.X509.GeneralNames;

namespace NordeTo
{
    public class SubjectAlternativeNameBuilder
    {
        private readonly List<GeneralName> Names = new List<GeneralName>();

        public void AddDnsName(string dnsName)
        {
            Names.Add(new GeneralName(GeneralName.DnsName, dnsName));
        }

        public void AddIpAddress(IPAddress ipAddress)
        {
            Names.Add(new GeneralName(GeneralName.IPAddress, new DerOctetString(ipAddress.GetAddressBytes())));
        }

        public X509Extension Build(bool critical = false)
        {
            return new X509Extension("2.5.29.17", new GeneralNames(Names.ToArray()).GetEncoded(), critical);
        }
    }
}
