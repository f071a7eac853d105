// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono lacks
// (its constructor throws PlatformNotSupportedException). It holds only the members UtilSertificate
// calls; the certificate is built and signed (RSA, PKCS#1) with BouncyCastle.Cryptography.
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using X509Name = Org.BouncyCastle.Asn1.X509.X509Name;
using SubjectPublicKeyInfoFactory = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using X509V3CertificateGenerator = Org.BouncyCastle.X509.X509V3CertificateGenerator;

namespace NordeTo
{
    /// <summary>
    /// Builds X.509 certificates with BouncyCastle from the subject name, RSA key and hash name
    /// kept by the constructor; both create methods go through Sign, which copies every entry of
    /// CertificateExtensions into the certificate.
    /// </summary>
    public class CertificateRequest
    {
        private readonly X500DistinguishedName SubjectName;
        private readonly RSA Key;
        private readonly HashAlgorithmName HashAlgorithm;

        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();
        public PublicKey PublicKey { get; }

        /// <summary>
        /// The padding argument is ignored: Sign always signs with PKCS#1 v1.5 (the hash name plus
        /// WITHRSA), whereas .NET signs with PSS when RSASignaturePadding.Pss is passed.
        /// </summary>
        public CertificateRequest(X500DistinguishedName subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            SubjectName = subjectName;
            Key = key;
            HashAlgorithm = hashAlgorithm;
            RsaKeyParameters Public = DotNetUtilities.GetRsaPublicKey(key.ExportParameters(false));
            byte[] RsaPublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Public).PublicKeyData.GetOctets();
            PublicKey = new PublicKey(new Oid("1.2.840.113549.1.1.1"), new AsnEncodedData(new byte[] { 0x05, 0x00 }), new AsnEncodedData(RsaPublicKey));
        }

        /// <summary>
        /// Сертификат, подписанный своим же ключом; возвращается вместе с закрытым ключом
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            byte[] Serial = new byte[8];
            RandomNumberGenerator.Create().GetBytes(Serial);
            return Sign(SubjectName, Key, notBefore, notAfter, Serial).CopyWithPrivateKey(Key);
        }

        /// <summary>
        /// Сертификат, подписанный закрытым ключом issuerCertificate; без закрытого ключа
        /// </summary>
        public X509Certificate2 Create(X509Certificate2 issuerCertificate, DateTimeOffset notBefore, DateTimeOffset notAfter, byte[] serialNumber)
        {
            return Sign(issuerCertificate.SubjectName, issuerCertificate.GetRSAPrivateKey(), notBefore, notAfter, serialNumber);
        }

        private X509Certificate2 Sign(X500DistinguishedName Issuer, RSA IssuerKey, DateTimeOffset NotBefore, DateTimeOffset NotAfter, byte[] Serial)
        {
            X509V3CertificateGenerator Generator = new X509V3CertificateGenerator();
            Generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, Serial));
            Generator.SetIssuerDN(X509Name.GetInstance(Asn1Object.FromByteArray(Issuer.RawData)));
            Generator.SetSubjectDN(X509Name.GetInstance(Asn1Object.FromByteArray(SubjectName.RawData)));
            Generator.SetNotBefore(NotBefore.UtcDateTime);
            Generator.SetNotAfter(NotAfter.UtcDateTime);
            Generator.SetPublicKey(DotNetUtilities.GetRsaPublicKey(Key.ExportParameters(false)));
            foreach (X509Extension Extension in CertificateExtensions)
            {
                Generator.AddExtension(Extension.Oid.Value, Extension.Critical, Asn1Object.FromByteArray(Extension.RawData));
            }
            var Signer = new Asn1SignatureFactory(HashAlgorithm.Name + "WITHRSA", DotNetUtilities.GetRsaKeyPair(IssuerKey.ExportParameters(true)).Private);
            return new X509Certificate2(Generator.Generate(Signer).GetEncoded());
        }
    }
}
