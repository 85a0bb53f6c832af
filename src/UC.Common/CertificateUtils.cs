/*
 * Creates RSA key pairs and X.509 certificates with BouncyCastle, and adds, removes and finds
 * certificates in the system's stores. GenerateCaCertificate makes a self-signed CA and hands back
 * its private key, which GenerateSelfSignedCertificate then takes to sign server certificates.
 * Both build through CreateGenerator, which sets the serial number, names, validity and public
 * key. All randomness comes from one shared SecureRandom. Each store method opens and closes its
 * own X509Store.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace UC.Common.Utils
{
    public static class CertificateUtils
    {
        /// <summary>
        /// Shared by key generation, serial numbers, signing and the PKCS#12 save.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// The subject is also the issuer, the key has 2048 bits, and the certificate is valid for
        /// ten years from now in UTC; the returned certificate is parsed from DER and so carries no
        /// key, which comes back only through privateKey.
        /// </summary>
        public static X509Certificate2 GenerateCaCertificate(string subjectName, out AsymmetricKeyParameter privateKey)
        {
            var keyPair = GenerateKeyPair(2048);
            var generator = CreateGenerator(subjectName, subjectName, DateTime.UtcNow, DateTime.UtcNow.AddYears(10), keyPair.Public);
            // Marked critical, with the CA flag set and no path length limit.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));

            privateKey = keyPair.Private;
            var cert = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", privateKey, Random));
            return new X509Certificate2(cert.GetEncoded());
        }

        /// <summary>
        /// The certificate is signed with issuerPrivateKey under signatureAlgorithm, for example
        /// "SHA256WithRSA"; issuerName must be the signer's subject for a chain to build, and each
        /// host name becomes a DNS entry of the subject alternative name.
        /// </summary>
        public static X509Certificate2 GenerateSelfSignedCertificate(string[] hostNames, string subjectName, string issuerName, DateTime notBefore, DateTime notAfter, int keyStrength, string signatureAlgorithm, AsymmetricKeyParameter issuerPrivateKey)
        {
            // Mono exports a part of the private key that is shorter than its length (a leading zero byte) as a DER
            // integer that it can't read back, and the certificate loses its key on the way through PKCS#12: take a
            // key whose parts fill their lengths
            AsymmetricCipherKeyPair keyPair;
            RsaPrivateCrtKeyParameters key;
            // A part passes once it needs its full byte count; for 2048 bits the private exponent
            // needs at least 2041 bits (256 bytes) and DP, DQ and QInv at least 1017 bits (128
            // bytes), so a 2040-bit exponent, which fits in 255 bytes, makes the loop draw again.
            do
            {
                keyPair = GenerateKeyPair(keyStrength);
                key = (RsaPrivateCrtKeyParameters)keyPair.Private;
            }
            while (key.Exponent.BitLength <= keyStrength - 8 || new[] { key.DP, key.DQ, key.QInv }.Any(v => v.BitLength <= keyStrength / 2 - 8));
            var generator = CreateGenerator(subjectName, issuerName, notBefore, notAfter, keyPair.Public);
            // Non-critical, and limited to server authentication.
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(hostNames.Select(h => new GeneralName(GeneralName.DnsName, h)).ToArray()));
            var cert = generator.Generate(new Asn1SignatureFactory(signatureAlgorithm, issuerPrivateKey, Random));

            // the key goes in through PKCS#12: Mono can't set X509Certificate2.PrivateKey
            var store = new Pkcs12StoreBuilder().Build();
            // The entry's alias is the subject name, and its chain holds only this certificate and
            // not the issuer's.
            store.SetKeyEntry(subjectName, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(cert) });
            using (var pfx = new MemoryStream())
            {
                // The password is empty, and the load below must pass the same empty password;
                // Exportable lets AddCertificate read the key's parameters later.
                store.Save(pfx, new char[0], Random);
                return new X509Certificate2(pfx.ToArray(), string.Empty, X509KeyStorageFlags.Exportable);
            }
        }

        public static void AddCertificate(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            // The check for a "Mono.Runtime" type is what detects Mono; the key is only written
            // when the certificate carries one.
            if (cert.HasPrivateKey && Type.GetType("Mono.Runtime") != null)
            {
                // Mono's store keeps only the certificate; it reads the key back from the key container named
                // after the hash (by the signature's algorithm) of the certificate's signed part
                var tbs = DotNetUtilities.FromX509Certificate(cert).GetTbsCertificate();
                // A friendly name such as "sha256RSA" becomes "sha256" once "RSA" is taken out,
                // and that name picks the hash algorithm.
                var hash = HashAlgorithm.Create(cert.SignatureAlgorithm.FriendlyName.Replace("RSA", string.Empty)).ComputeHash(tbs);
                // The hash becomes uppercase hex with BitConverter's dashes removed, so bytes 0A
                // 1B give "0A1B".
                var cspParameters = new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", string.Empty) };
                // A machine store's key has to go to the machine key store, or it would be looked
                // up under the wrong scope.
                if (storeLocation == StoreLocation.LocalMachine)
                {
                    cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                }
                using (var key = new RSACryptoServiceProvider(cspParameters))
                {
                    // The certificate's key must be RSA and exportable, as
                    // GenerateSelfSignedCertificate makes it.
                    key.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
                    key.PersistKeyInCsp = true;
                }
            }
        }

        public static void RemoveCertificate(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
        }

        public static X509Certificate2[] FindCertificates(StoreName storeName, StoreLocation storeLocation, string subjectName)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                // FindBySubjectName also matches part of a subject name, and validOnly false keeps
                // expired and untrusted certificates in the result.
                return store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false).Cast<X509Certificate2>().ToArray();
            }
        }

        /// <summary>
        /// keyStrength is the modulus size in bits.
        /// </summary>
        private static AsymmetricCipherKeyPair GenerateKeyPair(int keyStrength)
        {
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(Random, keyStrength));
            return keyPairGenerator.GenerateKeyPair();
        }

        private static X509V3CertificateGenerator CreateGenerator(string subjectName, string issuerName, DateTime notBefore, DateTime notAfter, AsymmetricKeyParameter publicKey)
        {
            var generator = new X509V3CertificateGenerator();
            // The bounds are inclusive, so the serial is positive and fits in 63 bits.
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), Random));
            // The names are parsed as distinguished names such as "CN=host".
            generator.SetSubjectDN(new X509Name(subjectName));
            generator.SetIssuerDN(new X509Name(issuerName));
            generator.SetNotBefore(notBefore);
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            return generator;
        }
    }
}
